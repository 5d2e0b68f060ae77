/*
 * Checks the app's start and login paths. A password login reaches the dashboard with a valid
 * stored session, and a fresh App instance then starts on the dashboard. After logout a fresh
 * start shows the login page, and a wrong password leaves no user signed in. Offline, a user who
 * logged in before can sign in again with the same password.
 */
using Core.Data;
using Core.SimpleViews.Dashboard.Views;

namespace Core.Tests;

/// <summary>The start: login page or stored session, password login, a refused password, offline login.</summary>
[Collection("app")]
public class StartTests
{
    readonly AppFixture app;

    public StartTests(AppFixture app) => this.app = app;

    /// <summary>Starts the app once more, as the phone does after the app was closed; the running app stays current.</summary>
    static Task<App> Restart() => PhoneHost.Phone.Main.RunAsync(() =>
    {
        // Building a new App may replace Application.Current, so the running app is put back; the
        // fixture keeps driving it, and the new instance is only inspected.
        var running = Application.Current;
        var restarted = new App();
        Application.Current = running;
        return Task.FromResult(restarted);
    });

    [Fact]
    public async Task LoginShowsTheDashboardAndAStartWithTheStoredSessionResumesIt()
    {
        var screen = await app.LoginAsync("admin", "admin123");

        Assert.Contains("Alex Admin", screen);
        Assert.Equal(1, App.LoggedInUser.userid);
        // The stored session id must point to a session that is still valid, which is what lets
        // the restart skip the login page.
        Assert.True(UserSessionDataAccess.GetUserSessionById(App.Settings.LastUserSessionId).IsValid);
        var restarted = await Restart();
        Assert.IsType<DashboardPage>(((NavigationPage)restarted.MainPage).RootPage);
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAndAStartWithoutSessionShowsTheLoginPage()
    {
        await app.LoginAsync("admin", "admin123");
        await app.Do("tap Logout");
        await app.Do("answer Yes");
        // Logout ended the session, so a fresh start lands on the login page.
        var restarted = await Restart();
        Assert.IsType<LoginPage>(((NavigationPage)restarted.MainPage).RootPage);

        await app.Do("type Username admin");
        // Typing the password alone brings up the refusal, with no separate tap.
        var screen = await app.Do("type Password wrong");

        Assert.Contains("Invalid username or password", screen);
        await app.Do("answer Ok");
        Assert.IsType<LoginPage>(app.Phone.CurrentPage);
        Assert.Null(App.LoggedInUser);
    }

    [Fact]
    public async Task OfflineTheStoredUserLogsInWithItsPassword()
    {
        await app.LoginAsync("admin", "admin123");
        await app.Do("tap Logout");
        await app.Do("answer Yes");
        // The network goes off after logout, so this login can only rest on what the phone kept
        // from the earlier one.
        await app.Do("offline");
        try
        {
            await app.Do("type Username admin");
            await app.Do("type Password admin123");
            var screen = await app.WaitFor(() => app.Phone.CurrentPage is DashboardPage);

            Assert.Contains("Alex Admin", screen);
        }
        finally
        {
            await app.Do("online");
        }
    }
}
