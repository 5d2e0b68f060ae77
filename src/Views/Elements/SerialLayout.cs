namespace Core.Views.Elements
{
    /// <summary>
    /// The body of a serial-number popup: a scan field, a result line, the list of serials
    /// taken and a close button. A serial typed, scanned with a hardware scanner or read by the
    /// camera is submitted to AddSerial; each row's remove command calls RemoveSerial. A
    /// subclass decides which serials are accepted and fills the list.
    /// </summary>
    public abstract class SerialLayout : VerticalStackLayout
    {
        protected ZenSearchBar SerialScan;
        protected ListView SerialListView;
        protected Label ResultLabel;
        protected Button _CloseButton;

        protected string mAlreadyScanned = "Serial number already scanned";
        protected string mSerialNotFound = "Serial number not found";
        protected string mLimitReached = "(limit reached)";
        protected string mSerialNumber = "Serial Numbers";

        /// <summary>
        /// {0} the serial-number word, {1} the count taken, {2} the count wanted.
        /// </summary>
        protected string mResults = "{0}: {1}/{2}";

        public Button CloseButton => _CloseButton;

        protected SerialLayout()
        {
            Spacing = 10;
            Padding = new Thickness(10);

            SerialScan = new ZenSearchBar("Scan or enter serial number", true);
            SerialScan.Entry.Completed += (s, e) => AddSerial();

            ResultLabel = new Label
            {
                FontSize = 14,
                HorizontalTextAlignment = TextAlignment.Center
            };
            ResultLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            SerialListView = new ListView
            {
                RowHeight = 50,
                HeightRequest = 250,
                SelectionMode = ListViewSelectionMode.None
            };
            SerialListView.SetAppThemeColor(ListView.SeparatorColorProperty, ZenColor.ListSeperator, ZenColor.ListSeperatorDark);

            _CloseButton = new Button
            {
                Text = "Close",
                CornerRadius = 8,
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = ZenColor.ButtonText
            };

            Children.Add(SerialScan);
            Children.Add(ResultLabel);
            Children.Add(SerialListView);
            Children.Add(_CloseButton);
        }

        /// <summary>
        /// Takes the serial in SerialScan.Text.
        /// </summary>
        protected abstract void AddSerial();

        /// <summary>
        /// Gives back a serial taken earlier.
        /// </summary>
        protected abstract void RemoveSerial(string serialNo);
    }
}
