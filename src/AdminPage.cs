/*
 * Builds the settings screen in code: a scrolling vertical stack with an optional change-warehouse
 * button, three switches tied to flags of the app-wide App.Settings row, a quick-sync button and
 * an email-support button. Warehouse and sync clicks go to one SettingsToolBarMenu instance, which
 * receives this page as the third argument. Each switch toggle writes its flag into App.Settings
 * and saves the whole row at once through DeviceSettingsDataAccess. Email support builds a message
 * from App fields, adds the error log if there is one, and shows an alert when composing fails.
 */
using System;
using System.Collections.Generic;
using Core.AutomationIDs;
using Core.Data;
using Core.Views;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;

namespace Core
{
    /// <summary>
    /// The settings page: the device switches kept in DeviceSettings, and the change-warehouse,
    /// sync and email-support actions. The warehouse and sync actions are the shared toolbar's.
    /// </summary>
    public class AdminPage : ContentPage
    {
        /// <summary>
        /// One menu instance per page, shared by the warehouse and sync button handlers, which both
        /// pass this page to it.
        /// </summary>
        private readonly SettingsToolBarMenu settingsMenu = new SettingsToolBarMenu();

        /// <summary>
        /// callingPage is the page whose toolbar opened this one (null from the dashboard); the
        /// settings apply app-wide, so nothing here depends on it.
        /// </summary>
        public AdminPage(ContentPage callingPage)
        {
            Title = ZenLocalization.ZenStrings.Settings;
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            // Children are added in the order they appear on screen, top to bottom, 24 units in
            // from each edge and 16 apart.
            var layout = new VerticalStackLayout
            {
                Padding = new Thickness(24),
                Spacing = 16
            };

            // Only users with the Admin or Mobile role may change warehouse, as on the toolbar.
            List<Roles> roles = UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid);
            // When the check fails, the button is never created, so the switches move up to the
            // top of the stack.
            if (UserRoleManager.CheckChangeWarehouse(roles))
            {
                var changeWarehouseButton = CreateButton(SettingIds.ChangeWarehouseButton, "Change Warehouse");
                changeWarehouseButton.Clicked += (sender, e) => settingsMenu.Warehouse_Clicked(sender, e, this);
                layout.Add(changeWarehouseButton);
            }

            // Each flag is stored as an int. The switch starts on only when the stored value is
            // exactly 1, and any other value shows as off. Toggling writes back 1 or 0: turning
            // the scanner switch off, for example, sets enablebarcodeapplication to 0 and saves.
            layout.Add(CreateSwitchRow(SettingIds.CameraScannerSwitch, "Camera Barcode Scanner",
                App.Settings.enablebarcodeapplication == 1,
                on => App.Settings.enablebarcodeapplication = on ? 1 : 0));

            layout.Add(CreateSwitchRow(SettingIds.OneToOneSwitch, "One-to-One Scanning",
                App.Settings.enableonetoonescanning == 1,
                on => App.Settings.enableonetoonescanning = on ? 1 : 0));

            layout.Add(CreateSwitchRow(SettingIds.PartiallyAllocatedSwitch, "Partially Allocated Orders",
                App.Settings.enablepartialorders == 1,
                on => App.Settings.enablepartialorders = on ? 1 : 0));

            // Unlike the other button texts, this one comes from ZenLocalization.
            var syncButton = CreateButton(SettingIds.SyncButton, ZenLocalization.ZenStrings.QuickSync);
            syncButton.Clicked += (sender, e) => settingsMenu.SyncSetting_Clicked(sender, e, this);
            layout.Add(syncButton);

            var emailSupportButton = CreateButton(SettingIds.EmailSupportButton, "Email Support");
            emailSupportButton.Clicked += OnEmailSupportClicked;
            layout.Add(emailSupportButton);

            // The root AutomationId sits on the ScrollView, so the page as a whole can be located
            // by that ID.
            Content = new ScrollView
            {
                AutomationId = SettingIds.Root,
                Content = layout
            };
        }

        /// <summary>
        /// Gives every action button the same look; only the AutomationId and the text differ.
        /// </summary>
        private static Button CreateButton(string automationId, string text)
        {
            return new Button
            {
                AutomationId = automationId,
                Text = text,
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 48
            };
        }

        /// <summary>
        /// A labelled switch whose every toggle is saved to DeviceSettings at once.
        /// </summary>
        private static View CreateSwitchRow(string automationId, string text, bool isToggled, Action<bool> apply)
        {
            var toggle = new Switch
            {
                AutomationId = automationId,
                IsToggled = isToggled,
                VerticalOptions = LayoutOptions.Center
            };
            // apply runs first so App.Settings already holds the new value when the whole settings
            // object is saved; in the reverse order the previous value would be saved.
            toggle.Toggled += (sender, e) =>
            {
                apply(e.Value);
                DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            };

            var label = new Label
            {
                Text = text,
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center
            };

            // The label column (Star) takes whatever width is left once the switch column (Auto)
            // is sized to the switch, which keeps every switch at the right edge.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            row.Add(label, 0, 0);
            row.Add(toggle, 1, 0);
            return row;
        }

        /// <summary>
        /// Opens an email to support with the app's error log attached, when there is one.
        /// </summary>
        private async void OnEmailSupportClicked(object sender, EventArgs e)
        {
            // App.LoggedInUser may be null here, and then the user line ends blank. The body ends
            // with a blank line, so anything the user types starts below the details.
            var message = new EmailMessage
            {
                Subject = "Support request (version " + App.VersionNumber + ")",
                Body = "User: " + App.LoggedInUser?.userloginname + Environment.NewLine
                    + "Server: " + App.Settings.webserviceurl + Environment.NewLine
                    + "Version: " + App.VersionNumber + Environment.NewLine + Environment.NewLine
            };
            // The log is attached only when it exists, so the email can still be composed without
            // it.
            if (App.ErrorLogExists())
                message.Attachments.Add(new EmailAttachment(App.GetErrorLogPath()));

            // Any failure from composing, such as no email client, is reported through
            // App.ReportException and then shown as an alert, instead of escaping this async void
            // handler.
            try
            {
                await Email.Default.ComposeAsync(message);
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "Email Support Error");
                await DisplayAlert("Email Support", "Email is not available on this device.", "Ok");
            }
        }
    }
}
