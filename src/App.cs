/*
 * Starts the app by creating local tables, loading device settings and the last saved user
 * session, fixing up the web service URL and logo, and choosing the first page (login or
 * dashboard) before any network call is made. A background task then takes the subdomain from the
 * saved URL, sets the Sentry environment, and asks the server for that subdomain's SSO status.
 * When a domain comes back, the task builds the Auth0 client and passes the SSO flag and logo to
 * the login page on the main thread. Static fields hold the session, settings and SSO state that
 * the constructor and the connectivity handler both read and write. Each switch to online makes an
 * SSO relogin attempt for a logged-in user, replays offline data and syncs inventory, and errors
 * go to Sentry and to a local error log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Auth0.OidcClient;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Platform = Microsoft.Maui.ApplicationModel.Platform;
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Core;
using Core.Classes;
using Core.Data;
using Sentry;
using System.Net;
using Core.Rest;
using System.Collections.ObjectModel;
using Core.Lang;
using Core.Rest.Responses;
using Duende.IdentityModel.OidcClient;
using Core.Helpers;
using Core.SimpleViews.Dashboard.Views;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using ItemMaster = Core.Data.ItemMaster;

namespace Core
{
    /// <summary>
    /// Nearly all state here is static, so it can be reached as Core.App without holding the
    /// Application instance.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// The background startup check runs only while this is null. The connectivity handler sets
        /// it from a successful SSO mobile login.
        /// </summary>
        public static Core.Rest.ZenSession restfulSession = null;
        /// <summary>
        /// Loaded from Settings.LastUserSessionId in the constructor and left null if that lookup
        /// throws. A null or invalid session, or a stored user with clientid above zero, sends the
        /// app to the login page. Its AuthToken and AuthNonce feed the SSO relogin, and its
        /// SessionId is updated after a relogin succeeds.
        /// </summary>
        public static UserSession userSession = null;
        /// <summary>
        /// Always a base URL (the saved one or the secure default) with the fixed services path
        /// appended.
        /// </summary>
        public static string WebServiceURL;
        public static string subDomain;
        public static User LoggedInUser;
        /// <summary>
        /// Holds a fixed marker value while CheckCertValidationAsync fetches cycle counts, and is
        /// set back to null on every return path.
        /// </summary>
        public static string GainAccessToRest;
        /// <summary>
        /// Chooses between the two bundled logo images and between the two default base URLs.
        /// </summary>
        public static bool QuaralixMode = false;
        public static string VersionNumber;
        public static string userPassForReconnectingSession;
        public static string auth0nonce;
        /// <summary>
        /// SSO counts as available only when this and its Domain are both non-null. It is reset to
        /// null before each startup check.
        /// </summary>
        public static Core.Rest.SSOStatus status;
        /// <summary>
        /// Used as both the redirect and the post-logout URI of the Auth0 client, so SetSSOCallback
        /// must run before that client is built.
        /// </summary>
        public static string ssoCallback;
        /// <summary>
        /// The connectivity handler's relogin branch needs this to be true and status to be
        /// non-null. The shown code only ever sets it to true, after a successful SSO login.
        /// </summary>
        public static bool SSOEnabled = false;
        /// <summary>
        /// Records whether the subdomain supports SSO. CanUseSSO copies it while online but is
        /// forced to false offline, so the login page can fall back to normal login without losing
        /// this flag.
        /// </summary>
        public static bool subdomainSSOEnabled = false;
        public static bool CanUseSSO = false;
        // 14043 is a dev account company id on the live servers; 3983 is a dev account company id on qa7. I figured we wanted to make sure the logging function works on both domains.
        public static int[] companyIdsForLogging = new int[] { 14043, 3983 };
        public static TaskManager TaskManager { get; set; } = new TaskManager();
        public static DeviceSettings Settings { get; set; }
        /// <summary>
        /// The source for RebuildItemMasterLookup. Changes made here do not show in
        /// ItemMasterLookup until a rebuild runs.
        /// </summary>
        public static ObservableCollection<ItemMaster> ItemMasters { get; set; } = new();

        /// <summary>
        /// Rebuilt whenever a fetched status has a Domain. The login-page branch of the
        /// connectivity handler builds it without redirect URIs or scope.
        /// </summary>
        public static Auth0Client _auth0Client;
        public static LoginResult auth0LoginResult;

        // This is a temporary fix for the issue of 99% of our item master api calls
        // Being O(n) to find an item by id. This way may use more overall memory, but should turn
        // Those calls into O(1).
        private static Dictionary<int, ItemMaster> _itemMasterLookup = new();
        /// <summary>
        /// Returns whichever dictionary is current. A rebuild replaces the instance rather than
        /// changing it, so a caller holding an earlier reference keeps the old snapshot.
        /// </summary>
        public static IReadOnlyDictionary<int, ItemMaster> ItemMasterLookup => _itemMasterLookup;

        /// <summary>
        /// Grouping by imasterid before ToDictionary means duplicate ids cannot throw. For example,
        /// with two masters that both have id 7, the one that comes first in ItemMasters is kept.
        /// The new dictionary replaces the old one in a single assignment.
        /// </summary>
        public static void RebuildItemMasterLookup()
        {
            _itemMasterLookup = ItemMasters
                .GroupBy(i => i.imasterid)
                .ToDictionary(g => g.Key, g => g.First());
        }

        public static Android.Content.Context BaseContext;

        /// <summary>
        /// The order of steps matters. Tables exist before settings are read, the session is loaded
        /// before a page is chosen, and the URL is fixed up before the background task takes the
        /// subdomain from webserviceurl.
        /// </summary>
        public App()
        {
            Data.BaseDataAccess.CreateTables();
            Settings = DeviceSettingsDataAccess.GetDeviceSettings();
            try
            {
                // Any exception here, including a null Settings, leaves userSession null, and the
                // app then shows the login page.
                userSession = UserSessionDataAccess.GetUserSessionById(Settings.LastUserSessionId);
            }
            catch (Exception)
            {
                // ignore
            }

            // Clears any Auth0 login result on each app construction.
            Core.App.auth0LoginResult = null;
            // The default insecure and secure base URLs. QuaralixMode swaps both below, before
            // they are compared with the saved URL.
            var url = "http://app.stockhub.example";
            var secureUrl = "https://app.stockhub.example";

            // Adds CheckCert to the process-wide ServicePointManager callback, so TLS checks made
            // through ServicePointManager consult it.
            ServicePointManager.ServerCertificateValidationCallback += CheckCert;


            VersionNumber = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
            // Keeps the bundled logo in step with QuaralixMode. An empty skin gets the mode's
            // default, and the other mode's bundled image is swapped over. Any other value, such
            // as a server logo URL, is left as it is.
            if (Settings != null)
            {
                // For example, an empty skin with QuaralixMode false becomes "kabutowhite.png".
                // UpdateSettings below runs on every branch, including when nothing changed.
                if (StringHelper.StringContainsText(Settings.siteskin) == false)
                    Settings.siteskin = QuaralixMode ? "alloiconsmall.png" : "kabutowhite.png";
                else if (StringHelper.StringContainsText(Settings.siteskin) && QuaralixMode && Settings.siteskin == "kabutowhite.png")
                    Settings.siteskin = "alloiconsmall.png";
                else if (StringHelper.StringContainsText(Settings.siteskin) && !QuaralixMode && Settings.siteskin == "alloiconsmall.png")
                    Settings.siteskin = "kabutowhite.png";
                DeviceSettingsDataAccess.UpdateSettings(Settings);
            }
            if (QuaralixMode)
            {
                url = "http://app.orderflow.example";
                secureUrl = "https://app.orderflow.example";
            }

            // There are three cases. A saved non-empty URL is kept, except that an exact match of
            // the insecure default is upgraded to https and saved. Settings with an empty URL get
            // the secure default, which is saved. With no settings at all, the default is used for
            // this run without being saved.
            if (Core.App.Settings != null && Core.App.Settings.webserviceurl != null && Core.App.Settings.webserviceurl != "")
            {
                if (Core.App.Settings.webserviceurl.Equals(url))
                { // if the webservice url isn't https we are going to update it after the client updates for the new method of secure communication. they would have to log back in.
                    Core.App.Settings.webserviceurl = secureUrl;
                    DeviceSettingsDataAccess.UpdateSettings(Core.App.Settings);
                }
                WebServiceURL = Core.App.Settings.webserviceurl + "/services/pelviria.php";
            }
            else if (Core.App.Settings != null)
            {
                Core.App.Settings.webserviceurl = secureUrl;
                WebServiceURL = Core.App.Settings.webserviceurl + "/services/pelviria.php";
                DeviceSettingsDataAccess.UpdateSettings(Core.App.Settings);
            }
            else
            {
                WebServiceURL = secureUrl + "/services/pelviria.php";
            }
            // Starts with SSO hidden; the background task turns it on once the status is known.
            var loginPage = new LoginPage() { SSOAvailable = false };
            // Start the UI Immediately and go offline first. If we have a session let's check subdomain status first though so that we know if we have to go Single Sign-On only.
            if (userSession == null || userSession!.IsValid == false)
            {
                MainPage = new NavigationPage(loginPage)
                {
                    BarBackgroundColor = Core.ZenColor.NavBarBackground,
                    BarTextColor = Core.ZenColor.NavBarText
                };
            }
            else
            {
                // Resets the database connections before the stored user is read for the restored
                // session.
                BaseDataAccess.ResetAllConnections();
                var storedUser = UserDataAccess.GetUser(userSession.UserId);
                // A user with clientid above zero is not logged in automatically: the session is
                // dropped and the login page is shown. If no user is found, the comparison with
                // null is false, so the dashboard path runs with LoggedInUser set to null.
                if (storedUser?.clientid > 0)
                {
                    userSession = null;
                    MainPage = new NavigationPage(loginPage)
                    {
                        BarBackgroundColor = Core.ZenColor.NavBarBackground,
                        BarTextColor = Core.ZenColor.NavBarText
                    };
                }
                else
                {
                    LoggedInUser = storedUser;

                    // Runs the sync in the background without awaiting it. Its exceptions can
                    // surface only through the UnobservedTaskException handler below.
                    Task.Run(async () => { await SyncManager.ForceSync(false); });
                    Lexicon.Build();
                    MainPage = new NavigationPage(ServiceHelper.Services.GetRequiredService<DashboardPage>())
                    {
                        BarBackgroundColor = Core.ZenColor.NavBarBackground,
                        BarTextColor = Core.ZenColor.NavBarText
                    };
                    // The status bar styling is added only on the dashboard path.
                    MainPage.Behaviors.Add(new StatusBarBehavior()
                    {
                        StatusBarColor = Core.ZenColor.NavBarBackground,
                        StatusBarStyle = StatusBarStyle.LightContent
                    });
                }
            }

            // Let's check subdomain availability after loading UI
            Task.Run(async () =>
            {
                // The SSO check is skipped entirely once a REST session exists.
                if (Core.App.restfulSession == null)
                {
                    // Cleared first so that a stale status cannot make SSO look available if the
                    // request below fails.
                    Core.App.status = null;
                    try
                    {
                        // A URL without enough '.' or '/' parts throws here. The outer catch then
                        // leaves status null, so SSO ends up disabled.
                        Core.App.subDomain = Core.App.Settings.webserviceurl.Split('.')[0].Split('/')[2];
                        SentryScopeConfiguration();
                        // The shared "app" host returns early without any SSO request. Because
                        // status was just cleared, SSO becomes false and the mode's bundled logo
                        // is restored.
                        if (Core.App.subDomain == "app")
                        {
                            Core.App.subdomainSSOEnabled = Core.App.status != null && Core.App.status.Domain != null;
                            Core.App.Settings.siteskin = Core.App.QuaralixMode ? "alloiconsmall.png" : "kabutowhite.png";
                            DeviceSettingsDataAccess.UpdateSettings(Core.App.Settings);
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                loginPage.SSOAvailable = Core.App.subdomainSSOEnabled;
                                loginPage.ImageSource = Core.App.Settings.siteskin;
                            });
                            return;
                        }
                        SetSSOCallback(Core.App.subDomain);
                        try
                        {
                            // A failure here is reported and the task carries on with status still
                            // null.
                            Core.App.status = await RestManager.GetSSOStatusForSubdomain();
                        }
                        catch (Exception ex)
                        {
                            await ReportException(ex);
                        }
                        if (Core.App.status != null && Core.App.status.Domain != null)
                        {
                            Core.App._auth0Client = new Auth0Client(new Auth0ClientOptions
                            {
                                Domain = Core.App.status.Domain,
                                ClientId = Core.App.status.ClientId,
                                RedirectUri = Core.App.ssoCallback,
                                PostLogoutRedirectUri = Core.App.ssoCallback,
                                Scope = "openid profile email"
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                    // These flags are set after the try, so they stay consistent (false) whatever
                    // failed above.
                    Core.App.subdomainSSOEnabled = Core.App.status != null && Core.App.status.Domain != null;
                    Core.App.CanUseSSO = Core.App.subdomainSSOEnabled;

                    // The server logo is used unless it ends in "SVG" in any letter case. For
                    // example, "/img/logo.png" becomes the settings URL plus that path, while
                    // "/img/logo.svg" falls back to the bundled image.
                    if (Core.App.CanUseSSO && Core.App.status != null && Core.App.status.SiteSkin.AppLogo != null)
                    {
                        if (Core.App.status.SiteSkin.AppLogo.Substring(Core.App.status.SiteSkin.AppLogo.Length - 3).Equals("SVG", StringComparison.OrdinalIgnoreCase) == false)
                        {
                            Core.App.Settings.siteskin = Core.App.Settings.webserviceurl + Core.App.status.SiteSkin.AppLogo;
                            DeviceSettingsDataAccess.UpdateSettings(Core.App.Settings);
                        }
                        else
                        {
                            Core.App.Settings.siteskin = Core.App.QuaralixMode ? "alloiconsmall.png" : "kabutowhite.png";
                            DeviceSettingsDataAccess.UpdateSettings(Core.App.Settings);
                        }
                    }
                    // Login page properties are changed on the main thread because this code runs
                    // on a pool thread.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        loginPage.SSOAvailable = Core.App.subdomainSSOEnabled;
                        loginPage.ImageSource = Core.App.Settings.siteskin;
                    });
                }
            });

            AppDomain.CurrentDomain.UnhandledException += async (sender, e) =>
            {
                // Sends any unhandled exception object to Sentry.
                SentrySdk.CaptureException((Exception)e.ExceptionObject);
            };

            TaskScheduler.UnobservedTaskException += async (sender, e) =>
            {
                SentrySdk.CaptureException(e.Exception);
                // Marks the faulted task's exception as observed once it has been captured.
                e.SetObserved();
            };
        }


        /// <summary>
        /// Maps the subdomain to a Sentry environment, comparing in lower case. "qa7", "test" and
        /// "auth0qa" map to qa, "10" maps to dev, and anything else maps to production, so "QA7"
        /// also maps to qa. subDomain must not be null.
        /// </summary>
        public static void SentryScopeConfiguration()
        {
            if (new[] { "qa7", "test", "auth0qa" }.Contains(subDomain.ToLower()))
            {
                SentrySdk.ConfigureScope(scope => { scope.Environment = "qa"; });
            }
            else if (subDomain.ToLower() == "10")
            {
                SentrySdk.ConfigureScope(scope => scope.Environment = "dev");
            }
            else
            {
                SentrySdk.ConfigureScope(scope => scope.Environment = "production");
            }
        }

        /// <summary>
        /// "auth0qa", "10" and "qa7" get the QA tenant callback, and everything else gets the
        /// production one. Unlike SentryScopeConfiguration this match is case-sensitive, so "QA7"
        /// gets the production callback.
        /// </summary>
        public static void SetSSOCallback(string subdomain)
        {
            if (subdomain == "auth0qa" || subdomain == "10" || subdomain == "qa7")
                ssoCallback = "com.pelviria.pelviriadroid://qa-tenant.auth.example/android/com.pelviria.pelviriadroid/callback";
            else
                ssoCallback = "com.pelviria.pelviriadroid://prod-tenant.auth.example/android/com.pelviria.pelviriadroid/callback";
        }


        private async void Setup()
        {
            // We need this to determine if subdomain is allowed to use SSO.
            Core.App.status = await RestManager.GetSSOStatusForSubdomain();
        }

        /// <summary>
        /// Rejects any certificate that has policy errors. Otherwise it waits synchronously for
        /// CheckCertValidationAsync and returns its answer.
        /// </summary>
        private bool CheckCert(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
                return false;
            return CheckCertValidationAsync(sender, certificate, chain, sslPolicyErrors).Result;
        }

        /// <summary>
        /// Accepts the certificate only when the device is online and GetCycleCountsAsync returns a
        /// non-null list. An exception from that call is reported and treated as a rejection.
        /// </summary>
        private async Task<bool> CheckCertValidationAsync(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Core.App.GainAccessToRest = "-12345";
            if (Microsoft.Maui.Networking.Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                List<CycleCount> cycles = null;
                try
                {
                    cycles = await RestManager.GetCycleCountsAsync(true);
                }
                catch (Exception ex)
                {
                    await ReportException(ex);
                }
                Core.App.GainAccessToRest = null;
                if (cycles == null)
                    return false;
                else
                    return true;
            }
            else
            {
                Core.App.GainAccessToRest = null;
                return false;
            }
        }

        /// <summary>
        /// Unwraps navigation, then tabbed, then flyout pages, in that fixed order. For example, a
        /// NavigationPage holding a TabbedPage whose current page is another NavigationPage returns
        /// that inner NavigationPage. It returns null when there is no window.
        /// </summary>
        public static Page GetCurrentPage()
        {
            Page currentPage = Application.Current?.Windows.FirstOrDefault()?.Page;

            while (currentPage is NavigationPage navigationPage)
                currentPage = navigationPage.CurrentPage;
            while (currentPage is TabbedPage tabbedPage)
                currentPage = tabbedPage.CurrentPage;
            while (currentPage is FlyoutPage flyoutPage)
                currentPage = flyoutPage.Detail;

            return currentPage;
        }

        /// <summary>
        /// A null exception returns at once. Otherwise the exception goes to Sentry at the given
        /// level, with a title tag only when a title is given and the elapsed time only when it is
        /// above zero, and then one line is appended to the error log.
        /// </summary>
        public static async Task ReportException(Exception ex, string title = "", double timeElapsedInSeconds = 0, SentryLevel sentryLevel = SentryLevel.Info)
        {
            if (ex == null)
                return;

            SentrySdk.CaptureException(ex, scope =>
            {
                scope.Level = sentryLevel;
                if (!string.IsNullOrEmpty(title))
                    scope.SetTag("title", title);
                if (timeElapsedInSeconds > 0)
                    scope.SetExtra("timeElapsedInSeconds", timeElapsedInSeconds);
            });

            // One line per exception; the log is what the settings page attaches to a support email.
            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} [{sentryLevel}] {title}: {ex.GetType().FullName}: {ex.Message}".Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
            try
            {
                // Serializes appends so that concurrent reports cannot interleave their lines in
                // the file.
                await errorLogLock.WaitAsync();
                try
                {
                    await File.AppendAllTextAsync(GetErrorLogPath(), line);
                }
                finally
                {
                    errorLogLock.Release();
                }
            }
            catch (Exception)
            {
                // A log that can't be written must not turn one error into another.
            }
        }

        /// <summary>
        /// A single permit, so only one append runs at a time.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim errorLogLock = new System.Threading.SemaphoreSlim(1, 1);

        public static string GetErrorLogPath()
        {
            // The log sits in the LocalApplicationData folder under a fixed file name, so
            // GetErrorLogPath and ErrorLogExists always refer to the same file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "error_log.txt");
        }

        public static bool ErrorLogExists()
        {
            return File.Exists(GetErrorLogPath());
        }


        protected override void OnStart()
        {
            // Reuses OnResume so the connectivity subscription is also made at start. OnSleep
            // removes it, so each sleep and resume pair leaves exactly one subscription.
            OnResume();
        }
        protected override void OnSleep()
        {
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }
        protected override void OnResume()
        {
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

        /// <summary>
        /// The branch taken depends on whether the device is online, whether LoggedInUser is set,
        /// and, when no user is logged in, whether a LoginPage is on top. A logged-out user on any
        /// other page gets no action.
        /// </summary>
        private async void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            Exception exception = null;
            // The page on top of the main navigation stack. Only the two logged-out branches look
            // at it.
            var page = Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.NavigationStack.Last();

            if (e.NetworkAccess == NetworkAccess.Internet && LoggedInUser != null)
            {
                // Relogs an existing SSO user with the stored token and nonce, using empty strings
                // when they are null.
                if (status != null && SSOEnabled == true)
                {// someone is already logged in and we're online, let's log them in automatically
                    try
                    {
                        var resp = await RestManager.ssoMobileLogin(userSession.AuthToken ?? "", userSession.AuthNonce ?? "");
                        // Only a response with a Session changes state; any other response leaves
                        // the session as it was.
                        if (resp?.Session != null)
                        {// we're good, there is a session
                            SSOEnabled = true;
                            restfulSession = resp.Session;
                            userSession.SessionId = resp.Session.id;
                            UserSessionDataAccess.UpdateOrSaveSession(userSession);
                        }
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                        await ReportException(exception);
                    }
                    exception = null;
                }
                else
                {// we're online and not logged in
                    try
                    {// if connected, let's see if the subdomain has sso only
                        // Re-fetches the status on every switch to online, since the subdomain may
                        // have gained or lost SSO.
                        Core.App.status = await RestManager.GetSSOStatusForSubdomain();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                        await ReportException(exception);
                    }
                    exception = null;

                    if (Core.App.status != null && Core.App.status.Domain != null)
                    {// if we're connected, Auth0 client will always be null, so for now just attempt to set it up anytime we're connected
                        Core.App._auth0Client = new Auth0Client(new Auth0ClientOptions
                        {
                            Domain = Core.App.status.Domain,
                            ClientId = Core.App.status.ClientId,
                            RedirectUri = Core.App.ssoCallback,
                            PostLogoutRedirectUri = Core.App.ssoCallback,
                            Scope = "openid profile email"
                        });
                    }
                    Core.App.subdomainSSOEnabled = Core.App.status != null && Core.App.status.Domain != null;
                    Core.App.CanUseSSO = Core.App.subdomainSSOEnabled;

                    // Applies the same logo rule as at startup: the server image unless it ends in
                    // "SVG", else the bundled one.
                    if (Core.App.CanUseSSO && Core.App.status != null && Core.App.status.SiteSkin.AppLogo != null)
                    {
                        if (Core.App.status.SiteSkin.AppLogo.Substring(Core.App.status.SiteSkin.AppLogo.Length - 3).Equals("SVG", StringComparison.OrdinalIgnoreCase) == false)
                        {
                            Core.App.Settings.siteskin = Core.App.Settings.webserviceurl + Core.App.status.SiteSkin.AppLogo;
                            DeviceSettingsDataAccess.UpdateSettings(Core.App.Settings);
                        }
                        else
                        {
                            Core.App.Settings.siteskin = Core.App.QuaralixMode ? "alloiconsmall.png" : "kabutowhite.png";
                            DeviceSettingsDataAccess.UpdateSettings(Core.App.Settings);
                        }
                    }

                    // Tries an SSO login as soon as the subdomain turns out to support it.
                    if (Core.App.status != null && Core.App.CanUseSSO)
                    {
                        try
                        {
                            var resp = await RestManager.ssoMobileLogin(userSession.AuthToken ?? "", userSession.AuthNonce ?? "");
                            if (resp?.Session != null)
                            {// we're good, there is a session
                                SSOEnabled = true;
                                restfulSession = resp.Session;
                                userSession.SessionId = resp.Session.id;
                                UserSessionDataAccess.UpdateOrSaveSession(userSession);
                            }
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                            await ReportException(exception);
                        }
                        exception = null;
                    }
                }

                // deal with any offline data that needs to be sent to the server
                try
                {
                    // Each of these steps catches its own exception, so a failure in one does not
                    // skip the steps after it; SaveOfflineTableData is not wrapped this way.
                    await OfflineManager.AttemptRestServices();
                }
                catch (Exception ex)
                {
                    exception = ex;
                    await ReportException(exception);
                }
                exception = null;

                // sync any data -- use ConfigureAwait(false) here because otherwise we get a thread complaint about it needing to run on the main thread
                try
                {
                    await SyncManager.ProcessInventoryData().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    exception = ex;
                    await ReportException(exception);
                }
                exception = null;

                await OfflineManager.SaveOfflineTableData();
                // Only this online, logged-in path refreshes with true; every other branch passes
                // false.
                GenericPageRefresh.RefreshPage(true);

            }
            else if (e.NetworkAccess != NetworkAccess.Internet && LoggedInUser != null)
            {
                // we're offline with a session, just force the sso display to false and let the sso button fall back to the normal login.
                CanUseSSO = false;
                // Hides SSO while offline so the login falls back to the normal form.
                GenericPageRefresh.RefreshPage(false);
            }
            else if (e.NetworkAccess == NetworkAccess.Internet && LoggedInUser == null && typeof(LoginPage) == page.GetType())
            {
                // we're online and let's reset the login page to see if sso is possibly enabled.
                if (subdomainSSOEnabled)
                {// if we were sso only and we end up online, need to set up the Auth0 client again.
                    // Re-queries the status only when the subdomain was already known to support
                    // SSO.
                    try
                    {// if connected, let's see if the subdomain has sso only
                        Core.App.status = await RestManager.GetSSOStatusForSubdomain();
                        if (Core.App.status != null && Core.App.status.Domain != null)
                        {// if we're connected, Auth0 client will always be null, so for now just attempt to set it up anytime we're connected
                            Core.App._auth0Client = new Auth0Client(new Auth0ClientOptions
                            {
                                Domain = Core.App.status.Domain,
                                ClientId = Core.App.status.ClientId,
                            });
                        }
                        Core.App.subdomainSSOEnabled = Core.App.status != null && Core.App.status.Domain != null;
                        Core.App.CanUseSSO = Core.App.subdomainSSOEnabled;
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                        await ReportException(exception);
                        // Any failure hides the SSO option on the login page.
                        Core.App.CanUseSSO = false;
                    }
                }
                GenericPageRefresh.RefreshPage(false);
            }
            else if (e.NetworkAccess != NetworkAccess.Internet && LoggedInUser == null && typeof(LoginPage) == page.GetType())
            {
                // Offline on the login page, so SSO is hidden until the device is back online.
                Core.App.CanUseSSO = false;
                GenericPageRefresh.RefreshPage(false);
            }
        }
    }
}
