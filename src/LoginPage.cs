/*
 * Builds the sign-in screen in code and runs two sign-in paths: online against the web service
 * (password or single sign-on) and offline against local users. The online paths get a session,
 * then CompleteOnlineLoginAsync saves it, resets the database connections and downloads the
 * databases. While the download runs, the page listens for sync messages that move its progress
 * bar; it then loads the user from the new data. Both paths end in OpenDashboardAsync, which signs
 * the user in and replaces the main page. State is shared through App's static members (Settings,
 * restfulSession, userSession, LoggedInUser), and the isBusy flag keeps one attempt at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using Core.AutomationIDs;
using Core.Data;
using Core.Helpers;
using Core.Lang;
using Core.Rest;
using Core.SimpleViews.Dashboard.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;

namespace Core
{
    /// <summary>
    /// Signs a user in: online with the web service (username and password, or single sign-on),
    /// offline against the users of the last downloaded core database. An online sign-in downloads
    /// the three databases before the dashboard is shown, the same way App shows it when a stored
    /// session is resumed.
    /// </summary>
    public class LoginPage : ContentPage
    {
        private readonly Image logoImage;
        private readonly Label versionLabel;
        /// <summary>
        /// Shows the current web service address; OnServerChangeClicked updates it after a new
        /// address is saved.
        /// </summary>
        private readonly Button serverChangeButton;
        private readonly Label serverLabel;
        private readonly Entry usernameEntry;
        private readonly Entry passwordEntry;
        /// <summary>
        /// Read only in SaveSession, where it decides whether DeviceSettings keeps a pointer to the
        /// new session.
        /// </summary>
        private readonly Switch rememberMeSwitch;
        private readonly Button loginButton;
        private readonly Button auth0Button;
        /// <summary>
        /// Shown and run by SetBusy while an attempt is in progress.
        /// </summary>
        private readonly ActivityIndicator loadingIndicator;
        /// <summary>
        /// This bar and the status label below it are revealed by ShowDownloadStatus and hidden
        /// again when SetBusy(false) runs.
        /// </summary>
        private readonly ProgressBar downloadProgress;
        private readonly Label downloadStatusLabel;

        /// <summary>
        /// Set by SetBusy; every click handler returns at once while it is true. A second tap, or
        /// the password Return key, therefore can't start another attempt.
        /// </summary>
        private bool isBusy;
        // Each database is announced three times (download started, download completed and
        // installed), so nine steps fill the progress bar.
        private const double DownloadSteps = 9;
        /// <summary>
        /// Reset at the start of each download and counted up by DownloadStep.
        /// </summary>
        private int downloadStepsDone;

        private bool _ssoAvailable;
        /// <summary>
        /// Shows the single sign-on button; App sets it once it knows whether the server's
        /// subdomain offers single sign-on.
        /// </summary>
        public bool SSOAvailable
        {
            get => _ssoAvailable;
            set
            {
                _ssoAvailable = value;
                // auth0Button is created in the constructor, so this setter works on any
                // constructed page.
                auth0Button.IsVisible = value;
            }
        }

        private string _imageSource;
        /// <summary>
        /// The logo: a bundled image name or the address of the server's logo
        /// (DeviceSettings.siteskin).
        /// </summary>
        public string ImageSource
        {
            get => _imageSource;
            set
            {
                _imageSource = value;
                // The string converts implicitly to an ImageSource: an absolute address loads from
                // the network, any other name as a bundled file.
                logoImage.Source = value;
            }
        }

        public LoginPage()
        {
            Title = "Login";
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            logoImage = new Image
            {
                HeightRequest = 120,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center
            };

            usernameEntry = new Entry
            {
                AutomationId = LoginPageIds.UsernameEntry,
                Placeholder = "Username",
                Keyboard = Keyboard.Plain,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false,
                ReturnType = ReturnType.Next
            };
            // Return in the username field moves on to the password instead of signing in.
            usernameEntry.Completed += (s, e) => passwordEntry.Focus();

            passwordEntry = new Entry
            {
                AutomationId = LoginPageIds.PasswordEntry,
                Placeholder = "Password",
                IsPassword = true,
                ReturnType = ReturnType.Go
            };
            // Return in the password field runs the same handler as the Login button, so the same
            // checks and busy guard apply.
            passwordEntry.Completed += OnLoginClicked;

            // On: the session is kept, so the next start opens the dashboard without signing in.
            rememberMeSwitch = new Switch
            {
                AutomationId = LoginPageIds.RememberMeSwitch,
                IsToggled = true,
                VerticalOptions = LayoutOptions.Center
            };
            var rememberMeRow = new HorizontalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    rememberMeSwitch,
                    new Label { Text = "Remember me", VerticalOptions = LayoutOptions.Center }
                }
            };

            loginButton = new Button
            {
                AutomationId = LoginPageIds.LoginButton,
                Text = "Login",
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 48
            };
            // Both this button and the password Return key lead to OnLoginClicked.
            loginButton.Clicked += OnLoginClicked;

            auth0Button = new Button
            {
                AutomationId = LoginPageIds.Auth0Button,
                Text = "Login with Single Sign-On",
                BackgroundColor = ZenColor.NavBarBackground,
                TextColor = Colors.White,
                CornerRadius = 10,
                HeightRequest = 48,
                IsVisible = false
            };
            // Stays hidden until SSOAvailable is set to true.
            auth0Button.Clicked += OnAuth0Clicked;

            loadingIndicator = new ActivityIndicator
            {
                AutomationId = LoginPageIds.LoadingIndicator,
                Color = ZenColor.SaveButtonBackground,
                IsRunning = false,
                IsVisible = false
            };

            downloadProgress = new ProgressBar
            {
                AutomationId = LoginPageIds.DownloadProgress,
                ProgressColor = ZenColor.SaveButtonBackground,
                Progress = 0,
                IsVisible = false
            };
            downloadStatusLabel = new Label
            {
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = false
            };

            serverChangeButton = new Button
            {
                AutomationId = LoginPageIds.ServerChangeButton,
                Text = "Change Server",
                BackgroundColor = Colors.Transparent,
                TextColor = ZenColor.SaveButtonBackground
            };
            serverChangeButton.Clicked += OnServerChangeClicked;
            // Empty when no device settings are loaded yet.
            serverLabel = new Label
            {
                Text = App.Settings?.webserviceurl,
                FontSize = 12,
                TextColor = Colors.Gray,
                HorizontalTextAlignment = TextAlignment.Center
            };

            versionLabel = new Label
            {
                AutomationId = LoginPageIds.VersionLabel,
                Text = "Version " + App.VersionNumber,
                FontSize = 12,
                TextColor = Colors.Gray,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // The progress widgets sit under the buttons. MaximumWidthRequest keeps the column at
            // 420 units or narrower on wide screens.
            var layout = new VerticalStackLayout
            {
                Padding = new Thickness(24, 40, 24, 24),
                Spacing = 14,
                MaximumWidthRequest = 420,
                Children =
                {
                    logoImage,
                    usernameEntry,
                    passwordEntry,
                    rememberMeRow,
                    loginButton,
                    auth0Button,
                    loadingIndicator,
                    downloadProgress,
                    downloadStatusLabel,
                    serverChangeButton,
                    serverLabel,
                    versionLabel
                }
            };

            // The column scrolls when it is taller than the screen.
            Content = new ScrollView
            {
                AutomationId = LoginPageIds.Root,
                Content = layout
            };

            // Assigned through the property so the logo image is loaded as well as stored.
            ImageSource = App.Settings?.siteskin;
        }

        /// <summary>
        /// Asks for the web service address and stores it, both for this run (RestManager) and
        /// for later starts (DeviceSettings).
        /// </summary>
        private async void OnServerChangeClicked(object sender, EventArgs e)
        {
            // This handler never sets the busy flag itself; it only refuses to run during a
            // sign-in.
            if (isBusy)
                return;

            // The prompt is pre-filled with the stored address, and -1 sets no length limit.
            // Cancel returns no text.
            var url = await DisplayPromptAsync("Server", "Enter the server address", "Save", "Cancel",
                "https://", -1, Keyboard.Url, App.Settings.webserviceurl ?? "");
            // Only an answer with text is saved; otherwise the stored address stays as it was.
            if (StringHelper.StringContainsText(url) == false)
                return;

            // All trailing slashes go, so "host/api//" is stored as "host/api".
            url = url.Trim().TrimEnd('/');
            App.Settings.webserviceurl = url;
            // Settings are persisted before RestManager is switched, so a later start uses the
            // same address as this run.
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            RestManager.ServiceUrl = url;
            serverLabel.Text = url;
        }

        private async void OnLoginClicked(object sender, EventArgs e)
        {
            if (isBusy)
                return;

            // The username is trimmed; the password is taken as typed, so its spaces count.
            var username = usernameEntry.Text?.Trim();
            var password = passwordEntry.Text ?? "";
            if (StringHelper.StringContainsText(username) == false || password.Length == 0)
            {
                await DisplayAlert("Login", "Please enter your username and password.", "Ok");
                return;
            }

            // Set before the first await and undone in finally, even after the dashboard has
            // replaced this page.
            SetBusy(true);
            try
            {
                // Without internet the local users decide straight away. The online path can still
                // fall back to them when the service can't be reached.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    await OfflineLoginAsync(username, password);
                else
                    await OnlineLoginAsync(username, password);
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the database download, is reported and its
                // message shown.
                await App.ReportException(ex, "Login Error");
                await DisplayAlert("Login Failed", ex.Message, "Ok");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task OnlineLoginAsync(string username, string password)
        {
            ZenSessionResponse response;
            try
            {
                response = await RestManager.mobileLogin(username, password);
            }
            catch (OfflineException)
            {
                // The service can't be reached, so the local users decide.
                await OfflineLoginAsync(username, password);
                return;
            }
            catch (ApiException ex)
            {
                // A refusal from the service is shown but not reported.
                await DisplayAlert("Login Failed", ex.Message, "Ok");
                return;
            }

            // No session means a refused login: the server's own error text is shown if it sent
            // one, otherwise a generic message.
            if (response?.Session == null)
            {
                await DisplayAlert("Login Failed", StringHelper.StringContainsText(response?.Error) ? response.Error : "Invalid username or password.", "Ok");
                return;
            }

            App.SSOEnabled = false;
            App.restfulSession = response.Session;
            // The password is kept so the session can be reconnected later without asking again.
            App.userPassForReconnectingSession = password;
            // A password login has no identity token or nonce to store.
            await CompleteOnlineLoginAsync(response.Session, null, null);
        }

        /// <summary>
        /// Signs in through the single sign-on service, then hands its identity token and nonce
        /// to the web service, which answers with a session as a password login does.
        /// </summary>
        private async void OnAuth0Clicked(object sender, EventArgs e)
        {
            if (isBusy)
                return;

            // Needs both a configured single sign-on client and internet; there is no offline
            // fallback for this path.
            if (App._auth0Client == null || Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await DisplayAlert("Single Sign-On", "Single sign-on is not available right now.", "Ok");
                return;
            }

            SetBusy(true);
            try
            {
                var result = await App._auth0Client.LoginAsync();
                // Stored on App before it is checked, so a failed result is kept too.
                App.auth0LoginResult = result;
                if (result == null || result.IsError)
                {
                    // Prefers the error description, then the error code, then a generic text.
                    await DisplayAlert("Login Failed", result?.ErrorDescription ?? result?.Error ?? "Single sign-on failed.", "Ok");
                    return;
                }

                // The nonce claim of the signed-in user, or an empty string when it has none.
                App.auth0nonce = result.User?.FindFirst("nonce")?.Value ?? "";
                var response = await RestManager.ssoMobileLogin(result.IdentityToken, App.auth0nonce);
                if (response?.Session == null)
                {
                    await DisplayAlert("Login Failed", StringHelper.StringContainsText(response?.Error) ? response.Error : "Single sign-on failed.", "Ok");
                    return;
                }

                // From here on, the session is marked as single sign-on, with its token and nonce
                // saved for resuming.
                App.SSOEnabled = true;
                App.restfulSession = response.Session;
                await CompleteOnlineLoginAsync(response.Session, result.IdentityToken, App.auth0nonce);
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "SSO Login Error");
                await DisplayAlert("Login Failed", ex.Message, "Ok");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Stores the session, downloads the company's databases into its folder, loads the user
        /// from the new core database and opens the dashboard.
        /// </summary>
        private async Task CompleteOnlineLoginAsync(ZenSession session, string authToken, string authNonce)
        {
            // Set before SaveSession, whose settings update persists the company id along with the
            // session pointer.
            App.Settings.lastcompanyid = session.companyId;
            SaveSession(session.userId, session.id, authToken, authNonce);
            // The core, reference and inventory connections point at the company's folder.
            BaseDataAccess.ResetAllConnections();

            // Download errors are not caught here; they reach the caller's catch. The session
            // saved above is left as it is.
            await DownloadDatabasesAsync();

            // Read from the core database that was just downloaded.
            var user = UserDataAccess.GetUser(session.userId);
            if (user == null)
            {
                // Undoes the session saved above, so the next start doesn't try to resume it.
                EndSession();
                await DisplayAlert("Login Failed", "Your user could not be loaded from the server's data.", "Ok");
                return;
            }

            await OpenDashboardAsync(user);
        }

        private async Task OfflineLoginAsync(string username, string password)
        {
            // Matches against the users of the core database already on the device.
            var user = OfflineManager.GetUserByLoginCredentials(username, password);
            if (user == null)
            {
                await DisplayAlert("Login Failed", "Invalid username or password.", "Ok");
                return;
            }

            App.SSOEnabled = false;
            // No server session exists offline; restfulSession stays null for this run.
            App.restfulSession = null;
            App.userPassForReconnectingSession = password;
            // Saved without a session id, token or nonce.
            SaveSession(user.userid, null, null, null);
            await OpenDashboardAsync(user);
        }

        /// <summary>
        /// With remember me on, DeviceSettings points at the new session so the next start
        /// resumes it; off, the session lasts for this run only.
        /// </summary>
        private void SaveSession(int userId, string sessionId, string authToken, string authNonce)
        {
            var userSession = new UserSession
            {
                UserId = userId,
                SessionId = sessionId,
                AuthToken = authToken,
                AuthNonce = authNonce,
                IsValid = true
            };
            // The row is saved before its id is used for the resume pointer below.
            UserSessionDataAccess.UpdateOrSaveSession(userSession);
            App.userSession = userSession;

            // -1 is also what EndSession writes: there is no session to resume.
            App.Settings.LastUserSessionId = rememberMeSwitch.IsToggled ? userSession.UserSessionId : -1;
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
        }

        private void EndSession()
        {
            // Clears the signed-in user and server session from App, ends the stored session if
            // there is one, and drops the resume pointer.
            App.LoggedInUser = null;
            App.restfulSession = null;
            App.userPassForReconnectingSession = null;
            App.userSession?.EndSession();
            App.Settings.LastUserSessionId = -1;
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
        }

        /// <summary>
        /// Resumes the way App does for a stored session: a user with a client id is refused,
        /// otherwise the user is signed in, the warehouse access checked, the terminology built
        /// and the dashboard made the main page.
        /// </summary>
        private async Task OpenDashboardAsync(User user)
        {
            // Refused before anything else is loaded; EndSession undoes the session SaveSession
            // stored.
            if (user.clientid > 0)
            {
                EndSession();
                await DisplayAlert("Login Failed", "This user can't sign in to the mobile app.", "Ok");
                return;
            }

            // Set before LoadItemMasters, which needs the user for its category rules.
            App.LoggedInUser = user;
            LoadItemMasters();

            // A user without access to any warehouse is signed out and a new login page shown.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet && await SyncManager.CheckValidWarehouse())
                return;

            // The orders, cycle counts and transfer orders to receive are kept offline from the
            // start, as a sync does: the dashboard counts deliveries from them and offline work
            // needs them.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    // A failure here is only reported; the sign-in still continues to the
                    // dashboard.
                    await OfflineManager.SaveOfflineTableData();
                }
                catch (Exception ex)
                {
                    _ = App.ReportException(ex, "Failed to save data offline");
                }
            }

            // Fills the terminology used by the dashboard's texts before the dashboard is created.
            Lexicon.Build();
            // Replacing MainPage drops this login page, so nothing on it runs after the dashboard
            // is shown.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Application.Current.MainPage = new NavigationPage(ServiceHelper.Services.GetRequiredService<DashboardPage>())
                {
                    BarBackgroundColor = Core.ZenColor.NavBarBackground,
                    BarTextColor = Core.ZenColor.NavBarText
                };
                // The status bar gets the navigation bar's colour, with light text on it.
                Application.Current.MainPage.Behaviors.Add(new StatusBarBehavior()
                {
                    StatusBarColor = Core.ZenColor.NavBarBackground,
                    StatusBarStyle = StatusBarStyle.LightContent
                });
            });
        }

        /// <summary>
        /// Fills the item master cache for the signed-in user, as a sync does; the databases were
        /// downloaded before the user was known, so category restrictions apply only now.
        /// </summary>
        private static void LoadItemMasters()
        {
            try
            {
                // The cache is cleared and refilled, and the lookup is rebuilt only after every
                // item has been added.
                App.ItemMasters.Clear();
                foreach (var itemMaster in ItemMasterDataAccess.GetItemMasters(false))
                    App.ItemMasters.Add(itemMaster);
                App.RebuildItemMasterLookup();
            }
            catch (Exception ex)
            {
                // No reference database yet (offline, never synced): the next sync fills it.
                _ = App.ReportException(ex, "Item Master Load Error");
            }
        }

        /// <summary>
        /// Downloads the reference, core and inventory databases; the sync messages move the
        /// progress bar. The sync flag keeps a background sync from running at the same time.
        /// </summary>
        private async Task DownloadDatabasesAsync()
        {
            // Each download starts from an empty bar, so a second attempt doesn't begin half full.
            downloadStepsDone = 0;
            // Shows the bar and label first; DownloadStep only updates them.
            ShowDownloadStatus("Downloading databases...");
            SubscribeToSyncMessages();
            // Cleared in finally, together with the unsubscribe, even when the download throws.
            SyncManager.IsSyncing = true;
            try
            {
                // Asks the service which databases to fetch, then downloads those.
                var dbs = await SyncManager.GetZenDatabasesAsync();
                await SyncManager.DownloadDatabases(dbs);
                // Saves App.Settings again once the download has finished.
                DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            }
            finally
            {
                SyncManager.IsSyncing = false;
                UnsubscribeFromSyncMessages();
            }
        }

        private void SubscribeToSyncMessages()
        {
            // Every SimpleMessage counts as one step and shows its text as the status.
            WeakReferenceMessenger.Default.Register<SimpleMessage>(this, (recipient, message) => DownloadStep(message.Message));

            // Success messages advance the bar. The failure messages below only change the status
            // text and leave the bar where it is.
            MessagingCenter.Subscribe<SyncMessager>(this, SyncMessager.DownloadReferenceSuccess, sender => DownloadStep("Reference database installed"));
            MessagingCenter.Subscribe<SyncMessager>(this, SyncMessager.DownloadInventorySuccess, sender => DownloadStep("Inventory database installed"));
            MessagingCenter.Subscribe<SyncMessager>(this, SyncMessager.DownloadCoreSuccess, sender => DownloadStep("Core database installed"));
            MessagingCenter.Subscribe<SyncMessager>(this, SyncMessager.DownloadInventoryFailure, sender => ShowDownloadStatus(ZenLocalization.ZenStrings.ErrorDownloadInventoryDatabase));
            MessagingCenter.Subscribe<SyncMessager>(this, SyncMessager.DownloadCoreFailure, sender => ShowDownloadStatus(ZenLocalization.ZenStrings.ErrorDownloadCoreDatabase));
            MessagingCenter.Subscribe<SyncMessager>(this, SyncMessager.DownloadDatabasesFailure, sender => ShowDownloadStatus(ZenLocalization.ZenStrings.ErrorDownloadRefernceDatabase));
        }

        private void UnsubscribeFromSyncMessages()
        {
            // Unregistered with the same recipient used in SubscribeToSyncMessages.
            WeakReferenceMessenger.Default.Unregister<SimpleMessage>(this);

            // Each Subscribe above has a matching Unsubscribe, message for message. One left out
            // would keep this page receiving during later syncs.
            MessagingCenter.Unsubscribe<SyncMessager>(this, SyncMessager.DownloadReferenceSuccess);
            MessagingCenter.Unsubscribe<SyncMessager>(this, SyncMessager.DownloadInventorySuccess);
            MessagingCenter.Unsubscribe<SyncMessager>(this, SyncMessager.DownloadCoreSuccess);
            MessagingCenter.Unsubscribe<SyncMessager>(this, SyncMessager.DownloadInventoryFailure);
            MessagingCenter.Unsubscribe<SyncMessager>(this, SyncMessager.DownloadCoreFailure);
            MessagingCenter.Unsubscribe<SyncMessager>(this, SyncMessager.DownloadDatabasesFailure);
        }

        private void DownloadStep(string status)
        {
            // Counted on the calling thread, which may not be the UI thread.
            downloadStepsDone++;
            // For example, 3 steps give 3 / 9 ≈ 0.33. Any steps beyond nine keep the bar full,
            // since 10 / 9 is capped at 1.0.
            var progress = Math.Min(1.0, downloadStepsDone / DownloadSteps);
            // Messages can come from background threads, so the controls are changed on the main
            // thread with the values computed above.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                downloadProgress.Progress = progress;
                downloadStatusLabel.Text = status;
            });
        }

        private void ShowDownloadStatus(string status)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Makes the download widgets visible, which DownloadStep never does.
                downloadProgress.IsVisible = true;
                downloadStatusLabel.IsVisible = true;
                downloadStatusLabel.Text = status;
            });
        }

        private void SetBusy(bool busy)
        {
            // The flag changes at once; the control updates are queued to the main thread.
            isBusy = busy;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                loadingIndicator.IsRunning = busy;
                loadingIndicator.IsVisible = busy;
                usernameEntry.IsEnabled = !busy;
                passwordEntry.IsEnabled = !busy;
                rememberMeSwitch.IsEnabled = !busy;
                loginButton.IsEnabled = !busy;
                auth0Button.IsEnabled = !busy;
                serverChangeButton.IsEnabled = !busy;
                // Only the end of an attempt hides the download widgets, so they stay visible
                // through the whole sign-in.
                if (!busy)
                {
                    downloadProgress.IsVisible = false;
                    downloadStatusLabel.IsVisible = false;
                }
            });
        }
    }
}
