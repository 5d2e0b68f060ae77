/*
 * Shows a modal alert page: a faded backdrop behind a card holding an optional title, a body and
 * one or two buttons. DisplayZenAlert pushes the page, animates the card in and waits until the
 * page disappears, then returns the stored result. Accept sets the result to true; cancel and a
 * backdrop tap set it to false. Each of them calls ClosePopupElement, which animates the page out
 * and pops it. AddView and RemoveBody reshape the card's rows after construction, and AddView
 * keeps the button row last.
 */
namespace Core.Views.Elements
{
    internal class ZenAlert : ContentPage
    {
        BoxView backgroundBox;
        BoxView customSeparator;
        Grid view;
        Grid alertGrid;
        Button accept;
        Button cancel;
        bool isModal;
        public bool SetBackgroundFade { get; set; }

        bool result;
        public bool Result
        {
            get
            {
                return result;
            }
        }

        Grid buttonStack;
        Label title;
        Label body;

        bool noTitle;
        /// <summary>
        /// Set by the first of accept, cancel or backdrop tap, so later presses cannot change the
        /// result or start a second close.
        /// </summary>
        bool buttonsAlreadyPressed;
        bool isClosed;
        /// <summary>
        /// Cleared when a cancel button is added; SetAutomationIds reads it.
        /// </summary>
        bool onlyOk = true;

        /// <summary>
        /// A true disableBackground leaves the backdrop with no tap handler, so only the buttons
        /// close the alert.
        /// </summary>
        public ZenAlert(string Title, string Body, string buttonOk, string buttonCancel = "", bool isModal = true, bool disableBackground = false)
        {
            this.isModal = isModal;
            SetBackgroundFade = true;

            // Starts at opacity 0; DisplayZenAlert fades it in to show the 40% black overlay.
            backgroundBox = new BoxView
            {
                Color = Color.FromRgba(0, 0, 0, 0.4),
                Opacity = 0
            };
            BackgroundColor = Colors.Transparent;
            backgroundBox.BackgroundColor = Colors.Transparent;
            view = new Grid
            {
                RowDefinitions = { new RowDefinition() },
                ColumnDefinitions = { new ColumnDefinition() }
            };
            view.Add(backgroundBox, 0, 0);

            // Without a title the card has two rows (body as star, buttons 60 absolute). With a
            // title it has three (title 100 absolute, body star, buttons 60).
            noTitle = Core.Helpers.StringHelper.StringContainsText(Title) ? false : true;

            if (noTitle)
            {
                alertGrid = new Grid
                {
                    RowDefinitions = {
                    new RowDefinition
                    {
                        Height = new GridLength(120, GridUnitType.Star)
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(60, GridUnitType.Absolute)
                    }
                }
                };
            }
            else
            {
                alertGrid = new Grid
                {
                    RowDefinitions = {
                    new RowDefinition
                    {
                        Height = new GridLength(100, GridUnitType.Absolute)
                    },
                    new RowDefinition()
                    {
                        Height = new GridLength(90, GridUnitType.Star)
                    },
                    new RowDefinition
                    {
                        Height = new GridLength(60, GridUnitType.Absolute)
                    }
                }
                };
            }

            alertGrid.HorizontalOptions = LayoutOptions.Fill;
            alertGrid.VerticalOptions = LayoutOptions.Center;

            // Taps on the card itself run a handler that does nothing.
            TapGestureRecognizer TapWindowGestureHandler = new TapGestureRecognizer();
            TapWindowGestureHandler.Tapped += (s, e) =>
            {
                // Do nothing
            };
            alertGrid.GestureRecognizers.Add(TapWindowGestureHandler);

            alertGrid.SetAppThemeColor(BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);

            title = new Label()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = Title,
                FontSize = 25,
                FontAttributes = FontAttributes.Bold
            };
            title.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            title.SetAppThemeColor(BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);

            // Shares the title's cell and is aligned to its end, so it draws along the bottom of
            // the title row.
            customSeparator = new BoxView()
            {
                HeightRequest = 0.05,
                VerticalOptions = LayoutOptions.End
            };
            customSeparator.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListSeperatorDark, ZenColor.ListSeperator);

            body = new Label()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = Body,
                Padding = 25
            };
            body.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            body.SetAppThemeColor(BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);

            accept = new Button
            {
                HorizontalOptions = LayoutOptions.Fill,
                Text = buttonOk,
                TextColor = Colors.White,
                BackgroundColor = ZenColor.SaveButtonBackground,
                CornerRadius = 0
            };
            accept.Clicked += Accept_Clicked;

            cancel = new Button
            {
                HorizontalOptions = LayoutOptions.Fill,
                Text = buttonCancel,
                TextColor = Colors.White,
                BackgroundColor = ZenColor.CancelButtonBackground,
                CornerRadius = 0
            };
            cancel.Clicked += Cancel_Clicked;

            buttonStack = new Grid
            {
                RowDefinitions = { new RowDefinition() { Height = new GridLength(50, GridUnitType.Absolute) } },
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Padding = 5,
                ColumnSpacing = 5
            };
            if (!noTitle)
            {
                alertGrid.Add(title, 0, 0);
                alertGrid.Add(customSeparator, 0, 0);
            }
            // The body goes in row 0 without a title and in row 1 with one; the button row is the
            // last row in both cases.
            alertGrid.Add(body, 0, noTitle ? 0 : 1);
            // With cancel text, cancel goes in column 0 and accept in column 1; otherwise accept
            // is the only button.
            if (!string.IsNullOrEmpty(buttonCancel))
            {
                buttonStack.Add(cancel, 0, 0);
                buttonStack.Add(accept, 1, 0);
                onlyOk = false;
            }
            else
            {
                buttonStack.Add(accept);
            }
            alertGrid.Add(buttonStack, 0, noTitle ? 1 : 2);
            // The card starts at scale 0 and becomes visible only when DisplayZenAlert scales it
            // to 1.
            alertGrid.Scale = 0;
            view.Add(alertGrid, 0, 0);
            Content = view;

            if (!disableBackground)
            {
                var TapGestureHandler = new TapGestureRecognizer();
                // A backdrop tap counts as a cancel: the result is false.
                TapGestureHandler.Tapped += async (s, e) =>
                {
                    if (buttonsAlreadyPressed)
                    {
                        return;
                    }
                    buttonsAlreadyPressed = true;

                    SetBackgroundFade = true;
                    result = false;
                    await ClosePopupElement();
                };
                backgroundBox.GestureRecognizers.Add(TapGestureHandler);
            }
        }

        /// <summary>
        /// Removes the body's row definition (index 0 without a title, 1 with one) and the body
        /// label.
        /// </summary>
        public void RemoveBody()
        {
            alertGrid.RowDefinitions.RemoveAt(noTitle ? 0 : 1);
            alertGrid.Children.Remove(body);
        }
        /// <summary>
        /// Detaches the button row, rebuilds the row definitions and puts the new view in the
        /// second-to-last row and the buttons in the last. With a title the rows become 100
        /// absolute, height in gridUnitType, 60 absolute, with the view in row 1 and the buttons in
        /// row 2. Without a title they become height and 60, with the view in row 0 and the buttons
        /// in row 1. The returned Id works with GetElementById.
        /// </summary>
        public Guid AddView(View viewItem, double height, GridUnitType gridUnitType)
        {
            var lastView = RemoveLastView();

            alertGrid.RowDefinitions = new RowDefinitionCollection() { new RowDefinition(), new RowDefinition() };
            if (!noTitle)
            {
                alertGrid.RowDefinitions[0].Height = new GridLength(100, GridUnitType.Absolute);
                alertGrid.RowDefinitions[1].Height = new GridLength(height, gridUnitType);

                alertGrid.RowDefinitions.Add(new RowDefinition()
                {
                    Height = new GridLength(60, GridUnitType.Absolute)
                });
            }
            else
            {
                alertGrid.RowDefinitions[0].Height = new GridLength(height, gridUnitType);
                alertGrid.RowDefinitions[1].Height = new GridLength(60, GridUnitType.Absolute);
            }
            viewItem.Margin = 25;

            alertGrid.Add(viewItem, 0, alertGrid.RowDefinitions.Count - 2);
            alertGrid.Add(lastView, 0, alertGrid.RowDefinitions.Count - 1);
            view.Children.Remove(alertGrid);
            view.Add(alertGrid, 0, 0);
            Content = view;

            return viewItem.Id;
        }

        /// <summary>
        /// Takes the child with the highest index, which is the most recently added one. After
        /// construction and after each AddView, that is the button row.
        /// </summary>
        View RemoveLastView()
        {
            IView removedItem = null!;
            removedItem = alertGrid.Children[alertGrid.Children.Count - 1];
            alertGrid.Children.Remove(removedItem);

            return (View)removedItem;
        }

        /// <summary>
        /// Searches only the card's direct children; Find returns null when no Id matches.
        /// </summary>
        public View GetElementById(Guid id)
        {
            return alertGrid.Children.ToList().ConvertAll(c => (View)c).Find(v => v.Id == id);
        }

        public async Task<bool> DisplayZenAlert()
        {
            // Set once by the Disappearing handler below; WaitOne then blocks until the page has
            // left the screen.
            EventWaitHandle waitEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            // Attached before the page is shown, so a close during the open animations still ends
            // the wait.
            Disappearing += (s, e) => waitEvent.Set();

            await App.Current!.MainPage.Navigation.PushModalAsync(this);
            // Scale and fade run in sequence if either is not at 1. The checks below repeat any
            // animation that did not reach 1; for example, a fade interrupted at 0.5 is run again
            // over 250 ms. Animation exceptions are caught, so the wait is still reached.
            if (backgroundBox.Opacity != 1 || alertGrid.Scale != 1)
            {
                try
                {
                    await alertGrid.ScaleTo(1, 250, Easing.Linear);
                    await backgroundBox.FadeTo(1, 50, Easing.Linear);
                }
                catch (Exception e)
                {
                }
            }

            if (backgroundBox.Opacity != 1)
            {
                try
                {
                    await backgroundBox.FadeTo(1, 250, Easing.Linear);
                }
                catch (Exception e)
                {
                }
            }

            if (alertGrid.Scale != 1)
            {
                try
                {
                    await alertGrid.ScaleTo(1, 250, Easing.Linear);
                }
                catch (Exception e)
                {
                }
            }

            // Should wait until popup has been disposed before returning answer
            await Task.Run(() => waitEvent.WaitOne());

            // Still false unless accept was pressed, because the backdrop tap and cancel both
            // store false.
            return result;
        }

        /// <summary>
        /// Stores true, then closes the alert; the guard ignores presses after the first.
        /// </summary>
        async void Accept_Clicked(object sender, EventArgs e)
        {
            if (buttonsAlreadyPressed)
            {
                return;
            }
            buttonsAlreadyPressed = true;

            SetBackgroundFade = true;
            result = true;
            await ClosePopupElement();
        }
        /// <summary>
        /// Same path as accept, but stores false.
        /// </summary>
        async void Cancel_Clicked(object sender, EventArgs e)
        {
            if (buttonsAlreadyPressed)
            {
                return;
            }
            buttonsAlreadyPressed = true;

            SetBackgroundFade = true;
            result = false;
            await ClosePopupElement();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// The card gets horizontal margins of 5% of the width in portrait and 7% in landscape, and
        /// vertical margins of 25% of the height. For example, 400 by 800 gives 20 horizontal and
        /// 200 vertical.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (height > width) // Portrait layout
            {
                alertGrid.Margin = new Thickness(width * 0.05, height * 0.25);
            }
            else // Landscape layout
            {
                alertGrid.Margin = new Thickness(width * 0.07, height * 0.25);
            }
        }

        /// <summary>
        /// isClosed is set before the attachment check, so later calls return at once even when the
        /// page was never shown. A detached page returns without popping. Otherwise the backdrop
        /// fades over 250 ms, the card shrinks over 150 ms, and the page pops modally or
        /// non-modally to match the constructor's isModal. Popping raises Disappearing, which
        /// releases the wait in DisplayZenAlert.
        /// </summary>
        public async Task ClosePopupElement()
        {
            if (isClosed)
            {
                return;
            }
            isClosed = true;
            if (Handler == null || Window == null)
            {
                return;
            }
            try
            {
                await backgroundBox.FadeTo(0, 250, Easing.Linear);
                await alertGrid.ScaleTo(0, 150, Easing.Linear);
            }
            catch (Exception e)
            {

            }
            if (!isModal)
            {
                await Navigation.PopAsync();
            }
            else
            {
                await Navigation.PopModalAsync();
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// The cancel id is applied only when a cancel button was added to the card.
        /// </summary>
        public void SetAutomationIds(string modalId, string acceptId, string cancelId)
        {
            accept.AutomationId = acceptId;
            if (!onlyOk)
            {
                cancel.AutomationId = cancelId;
            }
            AutomationId = modalId;
        }
    }
}
