using Microsoft.Maui.Controls;

namespace Core.SimpleViews.Navigation
{
    /// <summary>
    /// Provides page navigation, popups, and parameter‐aware pushes.
    /// </summary>
    public interface INavigationService
    {
        // Basic page push/pop
        Task PushAsync(Page page, bool animated = true);
        Task PopAsync(bool animated = true);

        // Modal page push/pop
        Task PushModalAsync(Page page, bool animated = true);
        Task PopModalAsync(bool animated = true);

        // Parameter‐aware push: passes a single typed parameter into the page
        Task PushAsync<TPage, TParam>(TParam param, bool animated = true)
            where TPage : Page;
       
        // Alert / Confirmation dialogs
        Task DisplayAlert(string title, string message, string cancel);
        Task<bool> DisplayAlert(string title, string message, string accept, string cancel);

        Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons);

        /// <summary>
        /// The default maxLength of -1 means no length limit. The initial value of the text box is
        /// empty unless one is given.
        /// </summary>
        Task<string> DisplayPrompt(string title, string message, string accept = "OK", string cancel = "Cancel", string placeholder = null, int maxLength = -1, Microsoft.Maui.Keyboard keyboard = null, string initialValue = "");

    }
}
