using Core.SimpleViews.GeneralServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Core.SimpleViews.Navigation
{
    /// <summary>
    /// Navigates the main page's stack. Pages for a parameter-aware push are resolved from the
    /// service container, and alerts are shown on the top modal, or on the page on screen when no
    /// modal is open.
    /// </summary>
    public class NavigationService : INavigationService
    {
        private readonly IServiceProvider _services;

        public NavigationService(IServiceProvider services)
        {
            _services = services;
        }

        private static INavigation Navigation =>
            Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation
            ?? throw new InvalidOperationException("There is no page to navigate from.");

        private static Page AlertPage =>
            Navigation.ModalStack.LastOrDefault() ?? App.GetCurrentPage();

        public Task PushAsync(Page page, bool animated = true)
        {
            return MainThread.InvokeOnMainThreadAsync(() => Navigation.PushAsync(page, animated));
        }

        public Task PopAsync(bool animated = true)
        {
            return MainThread.InvokeOnMainThreadAsync(() => Navigation.PopAsync(animated));
        }

        public Task PushModalAsync(Page page, bool animated = true)
        {
            return MainThread.InvokeOnMainThreadAsync(() => Navigation.PushModalAsync(page, animated));
        }

        public Task PopModalAsync(bool animated = true)
        {
            return MainThread.InvokeOnMainThreadAsync(() => Navigation.PopModalAsync(animated));
        }

        /// <summary>
        /// The parameter goes to the page when it implements IAcceptParameter, otherwise to its view
        /// model (its BindingContext). It is handed over before the push, so the page's first load
        /// already sees it.
        /// </summary>
        public async Task PushAsync<TPage, TParam>(TParam param, bool animated = true)
            where TPage : Page
        {
            var page = _services.GetRequiredService<TPage>();

            if (page is IAcceptParameter<TParam> pageAccepts)
                await pageAccepts.ApplyParameterAsync(param);
            else if (page.BindingContext is IAcceptParameter<TParam> viewModelAccepts)
                await viewModelAccepts.ApplyParameterAsync(param);

            await PushAsync(page, animated);
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return MainThread.InvokeOnMainThreadAsync(() => AlertPage.DisplayAlert(title, message, cancel));
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return MainThread.InvokeOnMainThreadAsync(() => AlertPage.DisplayAlert(title, message, accept, cancel));
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return MainThread.InvokeOnMainThreadAsync(() => AlertPage.DisplayActionSheet(title, cancel, destruction, buttons));
        }

        public Task<string> DisplayPrompt(string title, string message, string accept = "OK", string cancel = "Cancel", string placeholder = null, int maxLength = -1, Microsoft.Maui.Keyboard keyboard = null, string initialValue = "")
        {
            return MainThread.InvokeOnMainThreadAsync(() => AlertPage.DisplayPromptAsync(title, message, accept, cancel, placeholder, maxLength, keyboard, initialValue));
        }
    }
}
