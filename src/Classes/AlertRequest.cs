namespace Core.Classes
{
    /// <summary>
    /// An alert a view model asks its page to show. Accept null means a one-button notice whose
    /// Completion gets null; otherwise Completion gets true for Accept and false for Cancel.
    /// </summary>
    public class AlertRequest
    {
        public string Title { get; }
        public string Message { get; }
        public string Cancel { get; }
        public string Accept { get; }

        public TaskCompletionSource<bool?> Completion { get; } = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);

        public AlertRequest(string title, string message, string cancel, string accept = null)
        {
            Title = title;
            Message = message;
            Cancel = cancel;
            Accept = accept;
        }
    }
}
