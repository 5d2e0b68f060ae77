/*
 * Runs a MAUI app without a real device and drives it like a user through text commands.
 * StartAsync installs Stubs.Device.Phone, builds the app and its window on the main thread, and
 * waits for idle. After that, each ExecuteAsync call parses one command, runs it through
 * Main.RunAsync, waits until the main thread is quiet, and returns the screen drawn by Render.
 * Render numbers every control it prints in the targets map, and Find resolves a later "[n]"
 * against that map, so numbers refer only to the screen last shown. Alerts reach the phone through
 * an AlertSubscription proxy placed in the window's alert manager; they collect in alerts until
 * Answer settles the newest one.
 */
using System.Collections;
using Microsoft.Maui.Controls.Internals;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Stubs.Device;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace PhoneHost
{
    /// <summary>
    /// Plays the phone for the app: installs the device stand-ins, builds the app with
    /// <c>MauiProgram.CreateMauiApp()</c>, opens its window, shows the current screen as text and
    /// carries out what a user does on it (tap, type, toggle, scan, go back, answer an alert, go offline).
    /// Everything that touches the app runs on the phone's main thread.
    /// </summary>
    public sealed class Phone
    {
        /// <summary>
        /// Open alerts in arrival order. Answer only ever settles the last one, and Render lists
        /// all of them below the page.
        /// </summary>
        readonly List<OpenAlert> alerts = new();
        /// <summary>
        /// Maps the numbers printed by the last Render to elements or RowTargets. Keys run from 1
        /// to Count without gaps, because entries are only added at Count + 1 and Render clears the
        /// map first. A null value briefly reserves a list row's number.
        /// </summary>
        readonly Dictionary<int, object> targets = new();
        /// <summary>
        /// The entry that Scan types into. Tap, type, focus and scan all set it, and nothing clears
        /// it, so Scan checks that it is still on screen before using it.
        /// </summary>
        Entry focused;

        /// <summary>
        /// Instances come only from StartAsync, so MauiApp and Window are set before any command
        /// runs.
        /// </summary>
        Phone() { }

        public MauiApp MauiApp { get; private set; }
        public Window Window { get; private set; }
        /// <summary>
        /// Every read or change of the app's views goes through Main.RunAsync.
        /// </summary>
        public static PhoneMainThread Main => Stubs.Device.Phone.MainThread;
        public IReadOnlyList<OpenAlert> Alerts => alerts;

        public static async Task<Phone> StartAsync(string dataFolder)
        {
            // Install comes first: Main, used on the next line, is read from Stubs.Device.Phone.
            Stubs.Device.Phone.Install(dataFolder);
            var phone = new Phone();
            await Main.RunAsync(() =>
            {
                phone.MauiApp = Core.MauiProgram.CreateMauiApp();
                var app = phone.MauiApp.Services.GetRequiredService<IApplication>();
                // Wrapping the app's services in PhoneServices makes IAnimationManager resolve to
                // the phone's own manager, while every other service still comes from the app.
                var context = new MauiContext(new PhoneServices(phone.MauiApp.Services));
                phone.Window = (Window)app.CreateWindow(new ActivationState(context));
                // The phone's window: it animates views and tells the app it has started.
                phone.Window.Handler = new WindowHandler(context);
                ((Application)app).Handler = new WindowHandler(context);
                ((IWindow)phone.Window).Created();
                ((IWindow)phone.Window).Activated();
                // Needs Window to exist, because SubscribeToAlerts reads the window's alert
                // manager.
                phone.SubscribeToAlerts();
                // Elements added later, such as pushed pages, are also marked platform-enabled, so
                // they can show alerts too.
                phone.Window.DescendantAdded += (_, e) => EnablePlatform(e.Element);
                phone.EnablePages();
            });
            // Lets the work queued during startup settle before the first command.
            await phone.IdleAsync();
            return phone;
        }

        /// <summary>The page on top: the last modal page, else the current page of the navigation.</summary>
        public Page CurrentPage
        {
            get
            {
                // Returns null while the window has no page.
                var root = Window.Page;
                var modal = root?.Navigation.ModalStack.LastOrDefault();
                var page = modal ?? root;
                // Descends through nested navigation pages. For example, a root NavigationPage
                // with no modals and a pushed details page resolves to the details page, and a
                // modal pushed on that inner navigation page wins over its current page.
                while (page is NavigationPage nav)
                    page = nav.Navigation.ModalStack.LastOrDefault() ?? nav.CurrentPage;
                return page;
            }
        }

        /// <summary>Waits until the main thread has had nothing to do for a while.</summary>
        public async Task IdleAsync(int quietMilliseconds = 400, int timeoutMilliseconds = 30000)
        {
            // Polls every 25 ms. Any busy observation restarts the quiet period, so even an idle
            // thread waits at least quietMilliseconds (400 ms by default). At the deadline it
            // simply returns, with no sign that the thread never went quiet.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            var quietSince = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(25);
                if (Main.IsBusy)
                    quietSince = DateTime.UtcNow;
                else if ((DateTime.UtcNow - quietSince).TotalMilliseconds >= quietMilliseconds)
                    return;
            }
        }

        /// <summary>
        /// Returns the command's message, if any, on one line and then the rendered screen.
        /// </summary>
        public async Task<string> ExecuteAsync(string command)
        {
            string message;
            try
            {
                // A failure in the command becomes a "! Type: message" line, and the screen is
                // still rendered after it.
                message = await Main.RunAsync(() => RunCommand(command.Trim()));
            }
            catch (Exception e)
            {
                message = $"! {e.GetType().Name}: {e.Message}";
            }
            // After a "wait" command only a 50 ms quiet period is required; every other command
            // waits for 400 ms of quiet.
            await IdleAsync(command.StartsWith("wait") ? 50 : 400);
            // Render also runs on the main thread because it walks the live visual tree.
            var screen = await Main.RunAsync(() => Task.FromResult(Render()));
            return string.IsNullOrEmpty(message) ? screen : message + Environment.NewLine + screen;
        }

        Task<string> RunCommand(string command)
        {
            // Runs before every command because pages may have been pushed since the last one and
            // the alert subscription may have been dropped.
            EnablePages();
            // Splits into at most two parts, so the rest keeps its spaces: "type [4] hello world"
            // gives the verb "type" and the rest "[4] hello world".
            var parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (verb)
            {
                case "show": return Task.FromResult("");
                case "help": return Task.FromResult(Help);
                case "tap": return Tap(rest);
                case "type": return Type(rest);
                case "toggle": return Toggle(rest);
                case "pick": return Pick(rest);
                case "focus": return FocusOn(rest);
                case "scan": return Scan(rest);
                case "camera": return Camera(rest);
                case "back": return Back();
                case "answer": return Answer(rest);
                case "pull": return Pull(rest);
                case "more": return More(rest);
                // Render adds "[offline]" to the header whenever NetworkAccess is not Internet.
                case "offline": Stubs.Device.Phone.Connectivity.SetOnline(false); return Task.FromResult("(offline)");
                case "online": Stubs.Device.Phone.Connectivity.SetOnline(true); return Task.FromResult("(online)");
                case "wait": return WaitFor(rest);
                default: return Task.FromResult($"? unknown command '{verb}' (help lists them)");
            }
        }

        /// <summary>
        /// Shown by the help command; a target is resolved by Find.
        /// </summary>
        const string Help = @"commands (a target is a [number] from the screen, an AutomationId, or the text it shows):
  show | tap T | type T text | toggle T | pick T option | focus T | scan code (a scanner's keystrokes into the focused entry)
  camera code [format] (the camera reads a barcode) | back | answer choice-or-text | pull T (pull to refresh)
  more T (scroll a list to its end) | offline | online | wait ms | quit";

        // ---------------------------------------------------------------- commands

        async Task<string> Tap(string target)
        {
            // ToolbarItem is matched before MenuItem because it derives from MenuItem. Button
            // checks IsEnabled but ImageButton does not. Tapping an Entry only moves focus to it.
            var element = Find(target);
            switch (element)
            {
                case ToolbarItem item:
                    ((IMenuItemController)item).Activate();
                    return "";
                case MenuItem menu:
                    ((IMenuItemController)menu).Activate();
                    return "";
                case RowTarget row:
                    return await TapRow(row);
                case Button button:
                    if (!button.IsEnabled) return $"! '{target}' is disabled";
                    ((IButton)button).Clicked();
                    return "";
                case ImageButton imageButton:
                    ((IButton)imageButton).Clicked();
                    return "";
                case Entry entry:
                    focused = entry;
                    return "";
                case SwipeItemView swipeItem:
                    ((Microsoft.Maui.ISwipeItem)swipeItem).OnInvoked();
                    return "";
                // Fires every tap recognizer on the view, in order.
                case View view when TapGestures(view).Any():
                    foreach (var gesture in TapGestures(view))
                        SendTapped(gesture, view);
                    return "";
                // Any other element, such as a label inside a tappable frame, passes the tap to
                // its nearest tappable ancestor. It taps again by that ancestor's number, which
                // Number assigns if the ancestor has none yet.
                case Element inner when TappableAncestor(inner) is View ancestor:
                    return await Tap(Number(ancestor).ToString());
                case null:
                    return $"! nothing to tap called '{target}'";
                default:
                    return $"! '{target}' can't be tapped";
            }
        }

        /// <summary>
        /// Rows of a list that allows selection are selected. A ListView is also told, by
        /// reflection, that the row was tapped, with the row index and the ViewCell that BuildRow
        /// gave the row's view as its parent; if that method is absent, only SelectedItem changes.
        /// </summary>
        Task<string> TapRow(RowTarget row)
        {
            switch (row.List)
            {
                case SelectableItemsView selectable when selectable.SelectionMode != SelectionMode.None:
                    selectable.SelectedItem = row.Item;
                    return Task.FromResult("");
                case ListView listView:
                    listView.SelectedItem = row.Item;
                    typeof(ListView).GetMethod("NotifyRowTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, new[] { typeof(int), typeof(Cell) })
                        ?.Invoke(listView, new object[] { row.Index, row.View?.Parent as Cell });
                    return Task.FromResult("");
            }
            // A finger on the row lands on its outermost tappable part.
            var tappable = row.View == null ? null : Descendants(row.View).Prepend(row.View).OfType<View>().FirstOrDefault(v => TapGestures(v).Any());
            var gestures = tappable == null ? new List<TapGestureRecognizer>() : TapGestures(tappable).ToList();
            foreach (var gesture in gestures)
                SendTapped(gesture, tappable);
            return Task.FromResult(gestures.Any() ? "" : "! the row does nothing when tapped");
        }

        Task<string> Type(string args)
        {
            // Entry gets focus, its text and a Completed event, and SearchBar gets its search
            // action. Editor only takes the text. A DatePicker matches only when the text parses
            // as a DateTime; anything else falls through to the error message.
            var (target, text) = SplitTarget(args);
            switch (Find(target))
            {
                case Entry entry:
                    focused = entry;
                    entry.Text = text;
                    ((IEntryController)entry).SendCompleted();
                    return Task.FromResult("");
                case SearchBar searchBar:
                    searchBar.Text = text;
                    ((ISearchBarController)searchBar).OnSearchButtonPressed();
                    return Task.FromResult("");
                case Editor editor:
                    editor.Text = text;
                    return Task.FromResult("");
                case DatePicker datePicker when DateTime.TryParse(text, out var date):
                    datePicker.Date = date;
                    return Task.FromResult("");
                default:
                    return Task.FromResult($"! nothing to type into called '{target}'");
            }
        }

        Task<string> Toggle(string target)
        {
            switch (Find(target))
            {
                case Switch toggle: toggle.IsToggled = !toggle.IsToggled; return Task.FromResult("");
                case CheckBox check: check.IsChecked = !check.IsChecked; return Task.FromResult("");
                case ToolbarItem item: ((IMenuItemController)item).Activate(); return Task.FromResult("");
                default: return Task.FromResult($"! nothing to toggle called '{target}'");
            }
        }

        Task<string> Pick(string args)
        {
            var (target, option) = SplitTarget(args);
            // An exact match, ignoring case, wins; otherwise the first option containing the text
            // is used. For example, with options Small, Medium and Large, "med" has no exact match
            // and picks index 1.
            if (Find(target) is not Picker picker)
                return Task.FromResult($"! no picker called '{target}'");
            var items = PickerItems(picker);
            var index = items.FindIndex(i => string.Equals(i, option, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                index = items.FindIndex(i => i.Contains(option, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return Task.FromResult($"! '{option}' is not among: {string.Join(", ", items)}");
            picker.SelectedIndex = index;
            return Task.FromResult("");
        }

        Task<string> FocusOn(string target)
        {
            if (Find(target) is not Entry entry)
                return Task.FromResult($"! no entry called '{target}'");
            focused = entry;
            return Task.FromResult("");
        }

        /// <summary>A hardware scanner types the code into the focused entry and presses enter.</summary>
        Task<string> Scan(string code)
        {
            // Only visible entries on the current page count. The remembered focused entry wins if
            // it is among them, then one that IsFocused, then the first.
            var entries = Descendants(CurrentPage).OfType<Entry>().Where(IsShown).ToList();
            var entry = entries.Contains(focused) ? focused : entries.FirstOrDefault(e => e.IsFocused) ?? entries.FirstOrDefault();
            if (entry == null)
                return Task.FromResult("! no entry on the screen takes a scan");
            focused = entry;
            entry.Text = code;
            ((IEntryController)entry).SendCompleted();
            return Task.FromResult("");
        }

        /// <summary>The camera reads a barcode: the camera view on the screen raises its detection event.</summary>
        Task<string> Camera(string args)
        {
            // "camera 12345 qrcode" reads code "12345" with the format parsed ignoring case. A
            // missing or unknown format becomes Code128. Only the first camera view on the page
            // receives the code.
            var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return Task.FromResult("! camera needs a code");
            var format = parts.Length > 1 && Enum.TryParse<BarcodeFormat>(parts[1], true, out var f) ? f : BarcodeFormat.Code128;
            var reader = Descendants(CurrentPage).OfType<CameraBarcodeReaderView>().FirstOrDefault();
            if (reader == null)
                return Task.FromResult("! no camera view on the screen");
            return Task.FromResult(reader.RaiseBarcodesDetected(parts[0], format) ? "" : "! the camera is not detecting");
        }

        async Task<string> Back()
        {
            // The page gets the first chance to handle back; true means it did. Otherwise a modal
            // page is popped before the navigation stack is, and a lone root page leaves nothing
            // to go back to.
            if (CurrentPage.SendBackButtonPressed())
                return "";
            if (Window.Page.Navigation.ModalStack.Count > 0)
                await Window.Page.Navigation.PopModalAsync();
            else if (Window.Page.Navigation.NavigationStack.Count > 1)
                await Window.Page.Navigation.PopAsync();
            else
                return "! nothing to go back to";
            return "";
        }

        Task<string> Answer(string choice)
        {
            // A rejected answer leaves the alert open, so the user can try again.
            var alert = alerts.LastOrDefault();
            if (alert == null)
                return Task.FromResult("! no alert is open");
            var error = alert.Answer(choice);
            if (error == null)
                alerts.Remove(alert);
            return Task.FromResult(error ?? "");
        }

        Task<string> Pull(string target)
        {
            // With no target, the first visible RefreshView on the page is used; a named target
            // must itself be a RefreshView.
            var refresh = string.IsNullOrEmpty(target) ? Descendants(CurrentPage).OfType<RefreshView>().FirstOrDefault(IsShown) : Find(target) as RefreshView;
            if (refresh == null)
                return Task.FromResult("! nothing to pull to refresh");
            refresh.IsRefreshing = true;
            return Task.FromResult("");
        }

        Task<string> More(string target)
        {
            // If the target does not resolve to a list, including an empty target, the first
            // visible ItemsView is scrolled instead.
            var list = (Find(target) as ItemsView) ?? Descendants(CurrentPage).OfType<ItemsView>().FirstOrDefault(IsShown);
            if (list == null)
                return Task.FromResult("! no list to scroll");
            // Raises the threshold notification by reflection where the method exists. Otherwise
            // only the threshold command is run, and only if it can execute.
            var send = typeof(ItemsView).GetMethod("SendRemainingItemsThresholdReached", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (send != null)
                send.Invoke(list, null);
            else if (list.RemainingItemsThresholdReachedCommand?.CanExecute(list.RemainingItemsThresholdReachedCommandParameter) == true)
                list.RemainingItemsThresholdReachedCommand.Execute(list.RemainingItemsThresholdReachedCommandParameter);
            return Task.FromResult("");
        }

        async Task<string> WaitFor(string milliseconds)
        {
            // A missing or non-numeric value waits 1000 ms.
            await Task.Delay(int.TryParse(milliseconds, out var ms) ? ms : 1000);
            return "";
        }

        // ---------------------------------------------------------------- the screen as text

        public string Render()
        {
            // Numbering restarts at 1 on every render, so a number from an earlier screen may now
            // name something else.
            targets.Clear();
            var page = CurrentPage;
            var text = new StringBuilder();
            // TrimEnd drops the trailing space left when the phone is online.
            text.AppendLine($"=== {page?.Title ?? page?.GetType().Name} ({page?.GetType().Name}) {(Stubs.Device.Phone.Connectivity.NetworkAccess == NetworkAccess.Internet ? "" : "[offline]")}".TrimEnd());
            if (page != null)
            {
                // Toolbar items are numbered first, so they always get the lowest numbers.
                var toolbar = ToolbarItems(page).ToList();
                if (toolbar.Count > 0)
                    text.AppendLine("toolbar: " + string.Join("  ", toolbar.Select(t => $"[{Number(t)}] {t.Text ?? t.AutomationId}")));
                // Only a ContentPage's body is drawn; other page types show just the header and
                // toolbar.
                if (page is ContentPage content && content.Content != null)
                    RenderElement(content.Content, text, 0);
            }
            foreach (var alert in alerts)
                text.AppendLine(alert.Describe());
            return text.ToString().TrimEnd();
        }

        void RenderElement(Element element, StringBuilder text, int depth)
        {
            // An invisible element hides its whole subtree. Each control case returns after its
            // line, so its children are not drawn; RefreshView and the tappable backdrop break
            // instead and draw their children beneath them.
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            var indent = new string(' ', depth * 2);
            if (element is Layout { Opacity: > 0 and < 1 })
                text.AppendLine(indent + "(dimmed)");
            switch (element)
            {
                case Label label:
                    var labelText = LabelText(label);
                    // A label gets a number only when it has tap gestures. A tappable label
                    // holding only icon glyphs shows its AutomationId, or "icon".
                    if (Readable(labelText))
                        text.AppendLine(indent + (TapGestures(label).Any() ? $"[{Number(label)}] " : "") + labelText);
                    else if (TapGestures(label).Any())
                        text.AppendLine($"{indent}[{Number(label)}] ({label.AutomationId ?? "icon"})");
                    return;
                case Button button:
                    text.AppendLine($"{indent}[{Number(button)}] ({(Readable(button.Text) ? button.Text.Trim() : button.AutomationId)}){(button.IsEnabled ? "" : " disabled")}");
                    return;
                case ImageButton imageButton:
                    text.AppendLine($"{indent}[{Number(imageButton)}] ({imageButton.AutomationId ?? "image button"})");
                    return;
                case Entry entry:
                    // A password's text is masked only when it is non-empty, so an empty password
                    // still shows "".
                    text.AppendLine($"{indent}[{Number(entry)}] {entry.Placeholder ?? entry.AutomationId}: \"{(entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? "****" : entry.Text)}\"{(entry == focused ? " (focused)" : "")}");
                    return;
                case SearchBar searchBar:
                    text.AppendLine($"{indent}[{Number(searchBar)}] search {searchBar.Placeholder}: \"{searchBar.Text}\"");
                    return;
                case Editor editor:
                    text.AppendLine($"{indent}[{Number(editor)}] {editor.Placeholder ?? editor.AutomationId}: \"{editor.Text}\"");
                    return;
                case Switch toggle:
                    text.AppendLine($"{indent}[{Number(toggle)}] switch {toggle.AutomationId}: {(toggle.IsToggled ? "on" : "off")}");
                    return;
                case CheckBox check:
                    text.AppendLine($"{indent}[{Number(check)}] checkbox {check.AutomationId}: {(check.IsChecked ? "on" : "off")}");
                    return;
                case Picker picker:
                    // Shows the chosen option, or "(none)" when SelectedIndex is -1, followed by
                    // all options.
                    text.AppendLine($"{indent}[{Number(picker)}] picker {picker.Title ?? picker.AutomationId}: {(picker.SelectedIndex >= 0 ? PickerItems(picker)[picker.SelectedIndex] : "(none)")} of {string.Join(" | ", PickerItems(picker))}");
                    return;
                case DatePicker datePicker:
                    text.AppendLine($"{indent}[{Number(datePicker)}] date {datePicker.AutomationId}: {datePicker.Date:yyyy-MM-dd}");
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                        text.AppendLine(indent + "(busy)");
                    return;
                case ProgressBar progress:
                    text.AppendLine($"{indent}progress {progress.Progress:P0}");
                    return;
                case CameraBarcodeReaderView camera:
                    text.AppendLine($"{indent}(camera {(camera.IsDetecting ? "detecting" : "off")})");
                    return;
                case RefreshView refresh:
                    text.AppendLine($"{indent}[{Number(refresh)}] (pull to refresh{(refresh.IsRefreshing ? ": refreshing" : "")})");
                    // Continues to the children, which are drawn one level deeper.
                    break;
                case ItemsView items:
                    RenderList(items, items.ItemsSource, items.ItemTemplate, text, depth);
                    return;
                case ListView listView:
                    RenderList(listView, listView.ItemsSource, listView.ItemTemplate, text, depth);
                    return;
                case SwipeItemView swipeItem:
                    // A swiped row's action (swipe, then tap it).
                    var action = string.Join(" ", Descendants(swipeItem).OfType<Label>().Select(LabelText).Where(Readable).Select(t => t.Trim()));
                    text.AppendLine($"{indent}[{Number(swipeItem)}] <{action}>");
                    return;
                // Must come before the plain tappable case: a container with its own controls or
                // tappable parts is one target, and its parts are still drawn and numbered beneath
                // it.
                case View view when TapGestures(view).Any() && Descendants(view).Any(d => d is Button or InputView || (d is View inside && TapGestures(inside).Any())):
                    // A tappable backdrop (a popup's dimmed area, a card) with controls or tappable parts on it: both can be tapped.
                    text.AppendLine($"{indent}[{Number(view)}] ({view.AutomationId ?? "tap outside"})");
                    break;
                case View view when TapGestures(view).Any():
                    // A simple tappable view is summed up by the readable text of its visible
                    // labels, falling back to AutomationId and then the type name. Its children
                    // get no numbers of their own.
                    var inner = string.Join(" ", Descendants(view).OfType<Label>().Where(IsShown).Select(LabelText).Where(Readable).Select(t => t.Trim()));
                    text.AppendLine($"{indent}[{Number(view)}] ({(inner.Length > 0 ? inner : view.AutomationId ?? view.GetType().Name)})");
                    return;
            }
            foreach (var child in Children(element))
                RenderElement(child, text, depth + (element is Layout or ContentPage ? 0 : 1));
        }

        void RenderList(View list, IEnumerable source, DataTemplate template, StringBuilder text, int depth)
        {
            var indent = new string(' ', depth * 2);
            // A null ItemsSource shows as zero rows. A string EmptyView is printed under an empty
            // list.
            var items = source?.Cast<object>().ToList() ?? new List<object>();
            var listNumber = Number(list);
            text.AppendLine($"{indent}list [{listNumber}] {list.AutomationId} ({items.Count} rows)");
            if (items.Count == 0 && list is ItemsView { EmptyView: string empty })
                text.AppendLine($"{indent}  {empty}");
            for (var i = 0; i < items.Count; i++)
            {
                // Each row is built fresh from the template and bound to its item, so controls
                // numbered inside a row belong to this built copy.
                var view = BuildRow(template, items[i], list);
                // The row's number is reserved before its contents are rendered, so it precedes
                // the numbers of its controls. For example, list [5]: row 1 takes [6], a button in
                // it takes [7], and row 2 takes [8].
                var number = targets.Count + 1;
                targets[number] = null;
                var rowText = new StringBuilder();
                if (view != null)
                    RenderElement(view, rowText, 0);
                // Lines rendered for the row are joined with " | ". Without a template, the item's
                // ToString is shown.
                var content = view == null ? items[i]?.ToString() : string.Join(" | ", rowText.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                targets[number] = new RowTarget(list, items[i], i, view, content);
                text.AppendLine($"{indent}  [{number}] row {i + 1}: {content}");
            }
        }

        /// <summary>
        /// A DataTemplateSelector is resolved per item, and a null template gives no view. A
        /// ViewCell yields its View, and a TextCell becomes a Label of its Text and Detail. The
        /// content gets the item as BindingContext and the list as parent, so walks up the tree
        /// from a row reach the list.
        /// </summary>
        static View BuildRow(DataTemplate template, object item, BindableObject list)
        {
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, list);
            if (template == null)
                return null;
            var content = template.CreateContent();
            var view = content switch
            {
                View v => v,
                ViewCell cell => cell.View,
                TextCell cell => new Label { Text = cell.Text + (string.IsNullOrEmpty(cell.Detail) ? "" : " " + cell.Detail) },
                _ => null,
            };
            if (content is BindableObject bindable)
                bindable.BindingContext = item;
            if (content is Element element && list is Element parent)
                element.Parent = parent;
            return view;
        }

        int Number(object target)
        {
            // Matches by reference, so an element seen twice keeps one number. Reserved null slots
            // are skipped.
            var existing = targets.FirstOrDefault(t => t.Value != null && ReferenceEquals(t.Value, target));
            if (existing.Value != null)
                return existing.Key;
            // Count + 1 stays free because keys are only ever added consecutively between clears.
            targets[targets.Count + 1] = target;
            return targets.Count;
        }

        object Find(string target)
        {
            // "[3]" and "3" both work. A number absent from targets falls through to matching by
            // name and text.
            target = target.Trim().Trim('[', ']');
            if (int.TryParse(target, out var number) && targets.TryGetValue(number, out var numbered))
                return numbered;
            // Row matches are computed here but rank only fourth below: exact row text first, then
            // row text containing the target.
            var rows = targets.Values.OfType<RowTarget>().ToList();
            var rowMatch = rows.FirstOrDefault(r => string.Equals(r.Text, target, StringComparison.OrdinalIgnoreCase))
                ?? rows.FirstOrDefault(r => r.Text?.Contains(target, StringComparison.OrdinalIgnoreCase) == true);
            var page = CurrentPage;
            // Toolbar items come first, then visible descendants; elements that are not
            // VisualElements always count.
            var candidates = ToolbarItems(page).Cast<object>().Concat(Descendants(page).Where(e => e is not VisualElement v || IsShown(v))).ToList();
            // Priority: AutomationId, then exact text, then text containing the target for
            // anything but a label, then a row, and last a label containing it. For example,
            // "Save" with a label "Save changes?" and a button "Save draft" picks the button.
            return candidates.FirstOrDefault(c => c is Element e && string.Equals(e.AutomationId, target, StringComparison.OrdinalIgnoreCase))
                ?? candidates.FirstOrDefault(c => string.Equals(TextOf(c), target, StringComparison.OrdinalIgnoreCase))
                ?? candidates.FirstOrDefault(c => TextOf(c)?.Contains(target, StringComparison.OrdinalIgnoreCase) == true && c is not Label)
                ?? rowMatch
                ?? candidates.FirstOrDefault(c => TextOf(c)?.Contains(target, StringComparison.OrdinalIgnoreCase) == true);
        }

        /// <summary>
        /// The name a target answers to. Input controls go by placeholder or title, not by their
        /// current text.
        /// </summary>
        static string TextOf(object element) => element switch
        {
            ToolbarItem t => t.Text,
            Button b => b.Text,
            Entry e => e.Placeholder,
            SearchBar s => s.Placeholder,
            Editor e => e.Placeholder,
            Picker p => p.Title,
            Label l => LabelText(l),
            _ => null,
        };

        /// <summary>Text a person can read: not blank and not only icon-font glyphs (private use area).</summary>
        static bool Readable(string text) => !string.IsNullOrWhiteSpace(text) && text.Any(ch => !char.IsWhiteSpace(ch) && (ch < '\uE000' || ch > '\uF8FF'));

        /// <summary>
        /// Formatted text is the concatenation of its spans' text; otherwise the plain Text.
        /// </summary>
        static string LabelText(Label label) =>
            label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        /// <summary>
        /// An ItemDisplayBinding is honoured only as a property named by its Path on the item. When
        /// no such property exists, or its value is null, the item's ToString is used.
        /// </summary>
        static List<string> PickerItems(Picker picker)
        {
            if (picker.ItemsSource == null)
                return picker.Items.ToList();
            return picker.ItemsSource.Cast<object>().Select(i => picker.ItemDisplayBinding is Binding b && i != null
                ? i.GetType().GetProperty(b.Path)?.GetValue(i)?.ToString() ?? i.ToString()
                : i?.ToString()).ToList();
        }

        /// <summary>
        /// A quoted target may contain spaces: "\"First name\" Ada" gives ("First name", "Ada").
        /// Unquoted, the first space splits, so "4 hello world" gives ("4", "hello world"). With no
        /// closing quote, the input falls back to the space split.
        /// </summary>
        static (string target, string text) SplitTarget(string args)
        {
            args = args.Trim();
            if (args.StartsWith('"'))
            {
                var end = args.IndexOf('"', 1);
                if (end > 0)
                    return (args[1..end], args[(end + 1)..].Trim());
            }
            var space = args.IndexOf(' ');
            return space < 0 ? (args, "") : (args[..space], args[(space + 1)..]);
        }

        /// <summary>
        /// A null page has no toolbar items.
        /// </summary>
        static IEnumerable<ToolbarItem> ToolbarItems(Page page)
        {
            if (page == null)
                return Enumerable.Empty<ToolbarItem>();
            return page.ToolbarItems;
        }

        /// <summary>
        /// An element counts as shown only when it and every ancestor are visible.
        /// </summary>
        static bool IsShown(VisualElement element)
        {
            for (Element e = element; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsVisible)
                    return false;
            return true;
        }

        /// <summary>
        /// A ContentPage contributes its Content. Other elements give their visual children,
        /// dropping any that are not Elements.
        /// </summary>
        static IEnumerable<Element> Children(Element element) => element switch
        {
            ContentPage page => page.Content == null ? Enumerable.Empty<Element>() : new[] { page.Content },
            _ => ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>(),
        };

        /// <summary>
        /// Lazy pre-order, depth-first walk that excludes the root itself.
        /// </summary>
        static IEnumerable<Element> Descendants(Element root)
        {
            if (root == null)
                yield break;
            foreach (var child in Children(root))
            {
                yield return child;
                foreach (var grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        /// <summary>
        /// Starts at the parent and stops before the first Page, returning the nearest Button or
        /// view with tap gestures.
        /// </summary>
        static View TappableAncestor(Element element)
        {
            for (var e = element.Parent; e != null && e is not Page; e = e.Parent)
                if (e is Button || (e is View v && TapGestures(v).Any()))
                    return (View)e;
            return null;
        }

        /// <summary>
        /// Only TapGestureRecognizers count; other gesture types are ignored.
        /// </summary>
        static IEnumerable<TapGestureRecognizer> TapGestures(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>();

        /// <summary>
        /// Finds SendTapped by name. It passes the view, plus a null second argument when the
        /// method takes two. Without that method, the gesture's command runs if it can execute.
        /// </summary>
        static void SendTapped(TapGestureRecognizer gesture, View view)
        {
            var send = typeof(TapGestureRecognizer).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == "SendTapped");
            if (send != null)
                send.Invoke(gesture, send.GetParameters().Length == 1 ? new object[] { view } : new object[] { view, null });
            else if (gesture.Command?.CanExecute(gesture.CommandParameter) == true)
                gesture.Command.Execute(gesture.CommandParameter);
        }

        /// <summary>
        /// Restores the alert subscription, then marks the root page, both navigation stacks and
        /// the current page as platform-enabled.
        /// </summary>
        void EnablePages()
        {
            SubscribeToAlerts();
            EnablePlatform(Window.Page);
            foreach (var page in Window.Page.Navigation.NavigationStack.Concat(Window.Page.Navigation.ModalStack))
                EnablePlatform(page);
            EnablePlatform(CurrentPage);
        }

        /// <summary>Pages only show alerts once MAUI thinks a platform is behind them.</summary>
        static void EnablePlatform(Element element)
        {
            // Sets IsPlatformEnabled by reflection; if the property is absent, nothing happens.
            if (element is VisualElement visual)
                typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.SetValue(visual, true);
        }

        /// <summary>Receives the window's alerts; MAUI drops the subscription when the window's page changes,
        /// so it is put back before each command.</summary>
        void SubscribeToAlerts()
        {
            var manager = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window);
            var field = manager.GetType().GetField("_subscription", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field.GetValue(manager) is AlertSubscription)
                return;
            var subscription = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription");
            var proxy = DispatchProxy.Create(subscription, typeof(AlertSubscription));
            ((AlertSubscription)proxy).Phone = this;
            field.SetValue(manager, proxy);
        }

        /// <summary>
        /// Called by AlertSubscription for each alert, action sheet or prompt the app opens.
        /// </summary>
        internal void Open(OpenAlert alert) => alerts.Add(alert);

        /// <summary>
        /// Text holds the row's rendered content, which Find matches against; Index is zero-based,
        /// and View is null when the list has no template.
        /// </summary>
        sealed record RowTarget(View List, object Item, int Index, View View, string Text);
    }

    /// <summary>The app's services, plus the animation clock that the phone's screen drives.</summary>
    sealed class PhoneServices : IServiceProvider
    {
        /// <summary>
        /// Only IAnimationManager is answered here; every other type goes to the app. One manager
        /// and ticker exist per PhoneServices.
        /// </summary>
        readonly IServiceProvider app;
        readonly IAnimationManager animations = new AnimationManager(new Ticker());
        public PhoneServices(IServiceProvider app) => this.app = app;
        public object GetService(Type serviceType) => serviceType == typeof(IAnimationManager) ? animations : app.GetService(serviceType);
    }

    /// <summary>Stands for the phone's native window, so that views find the window's services.</summary>
    sealed class WindowHandler : IElementHandler
    {
        /// <summary>
        /// Holds only the context and the virtual view. It has no platform view, and property
        /// updates and commands do nothing. StartAsync uses it for both the window and the
        /// application.
        /// </summary>
        public WindowHandler(IMauiContext context) => MauiContext = context;
        public object PlatformView => null;
        public IElement VirtualView { get; private set; }
        public IMauiContext MauiContext { get; private set; }
        public void SetMauiContext(IMauiContext context) => MauiContext = context;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object args = null) { }
        public void DisconnectHandler() { }
    }

    /// <summary>Receives the app's alerts, action sheets and prompts for the phone to show.</summary>
    public class AlertSubscription : DispatchProxy
    {
        /// <summary>
        /// Set by SubscribeToAlerts right after the proxy is created.
        /// </summary>
        internal Phone Phone { get; set; }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            // Every call on the proxied interface arrives here. Only calls whose second argument
            // is alert, action sheet or prompt arguments are recorded, and every call returns
            // null.
            if (args?.Length > 1 && args[1] is AlertArguments or ActionSheetArguments or PromptArguments)
                Phone.Open(new OpenAlert(args[1]));
            return null;
        }
    }

    /// <summary>An alert, action sheet or prompt that waits for the user's answer.</summary>
    public sealed class OpenAlert
    {
        /// <summary>
        /// Holds one of AlertArguments, ActionSheetArguments or PromptArguments; their SetResult
        /// gives the app the user's answer.
        /// </summary>
        readonly object arguments;

        public OpenAlert(object arguments) => this.arguments = arguments;

        public string Title => arguments switch { AlertArguments a => a.Title, ActionSheetArguments s => s.Title, PromptArguments p => p.Title, _ => null };

        public string Message => arguments switch { AlertArguments a => a.Message, PromptArguments p => p.Message, _ => null };

        /// <summary>
        /// One line per alert for Render. An alert's accept button is shown only when it has one.
        /// </summary>
        public string Describe() => arguments switch
        {
            AlertArguments a => $"ALERT {a.Title}: {a.Message} {(a.Accept == null ? "" : $"[{a.Accept}] ")}[{a.Cancel}]",
            ActionSheetArguments s => $"CHOOSE {s.Title}: {string.Join(" ", (s.Buttons ?? Enumerable.Empty<string>()).Select(b => $"[{b}]"))}{(s.Destruction == null ? "" : $" [{s.Destruction}]")}{(s.Cancel == null ? "" : $" [{s.Cancel}]")}",
            PromptArguments p => $"PROMPT {p.Title}: {p.Message} (initial \"{p.InitialValue}\") [{p.Accept}] [{p.Cancel}]",
            _ => "",
        };

        /// <summary>Answers with a button's text; a prompt takes the text to enter, or its cancel button.</summary>
        public string Answer(string choice)
        {
            // Returns null when the answer is taken and an error line otherwise; Phone.Answer
            // removes the alert only on null. Choices are compared ignoring case.
            switch (arguments)
            {
                case AlertArguments a:
                    if (a.Accept != null && string.Equals(choice, a.Accept, StringComparison.OrdinalIgnoreCase))
                        a.SetResult(true);
                    else if (string.Equals(choice, a.Cancel, StringComparison.OrdinalIgnoreCase))
                        a.SetResult(false);
                    else
                        return $"! answer one of: {a.Accept} {a.Cancel}";
                    return null;
                case ActionSheetArguments s:
                    // Null buttons are dropped. The result is the button's own text, not the typed
                    // casing: "delete" answers "Delete".
                    var buttons = (s.Buttons ?? Enumerable.Empty<string>()).Append(s.Destruction).Append(s.Cancel).Where(b => b != null).ToList();
                    var button = buttons.FirstOrDefault(b => string.Equals(b, choice, StringComparison.OrdinalIgnoreCase));
                    if (button == null)
                        return $"! answer one of: {string.Join(", ", buttons)}";
                    s.SetResult(button);
                    return null;
                case PromptArguments p:
                    // Any text except the cancel button's is entered as typed, so a prompt always
                    // closes. For example, "cancel" against Cancel yields null.
                    p.SetResult(string.Equals(choice, p.Cancel, StringComparison.OrdinalIgnoreCase) ? null : choice);
                    return null;
            }
            // Unknown argument types leave the alert open.
            return "! nothing to answer";
        }
    }
}
