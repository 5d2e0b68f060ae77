using CommunityToolkit.Mvvm.ComponentModel;

namespace Core.Classes
{
    /// <summary>
    /// Base of the page view models: change notification, a busy flag with its inverse for
    /// bindings, an error text, and the requests a view model makes of its page (show an alert,
    /// close the page, close the modal). The page subscribes to the three events.
    /// </summary>
    public abstract class ZenViewModel : ObservableObject
    {
        private bool _isBusy;
        private string _errorMessage;

        public event Action<AlertRequest> DisplayAlertRequested;
        public event Action RequestPageClose;
        public event Action RequestModalClose;

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(IsNotBusy));
                }
            }
        }

        public bool IsNotBusy => !IsBusy;

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// Asks the page to show the alert. With no page listening, the request completes at once
        /// with null (no answer), so an awaiting view model never hangs.
        /// </summary>
        protected void RaiseDisplayAlert(AlertRequest request)
        {
            if (request == null)
            {
                return;
            }

            var handler = DisplayAlertRequested;
            if (handler == null)
            {
                request.Completion.TrySetResult(null);
                return;
            }
            handler(request);
        }

        protected void RaisePageClose()
        {
            RequestPageClose?.Invoke();
        }

        protected void RaiseModalClose()
        {
            RequestModalClose?.Invoke();
        }
    }
}
