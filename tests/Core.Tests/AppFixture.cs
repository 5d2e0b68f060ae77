using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PhoneHost;
using Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests;

/// <summary>
/// The web-service stand-in on a free loopback port and the app on the phone stand-in, started once
/// for every test (the app keeps its state in statics, as it does on a phone).
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    WebApplication server;

    public Phone Phone { get; private set; }
    public State State { get; private set; }
    public string Url { get; private set; }
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        server = WebService.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        Url = server.Urls.First();
        State = server.Services.GetRequiredService<State>();
        Phone = await Phone.StartAsync(DataFolder);
    }

    public async Task DisposeAsync() => await server.StopAsync();

    /// <summary>Runs one command as a user would and returns the screen that follows.</summary>
    public Task<string> Do(string command) => Phone.ExecuteAsync(command);

    /// <summary>Shows the dashboard of the given user: logs out whoever is in, points the app at the
    /// stand-in from the login page, and logs in.</summary>
    public async Task<string> LoginAsync(string user, string password)
    {
        var screen = await Do("show");
        if (Phone.CurrentPage is Core.SimpleViews.Dashboard.Views.DashboardPage && App.LoggedInUser?.userloginname == user)
            return screen;
        for (var step = 0; Phone.CurrentPage is not LoginPage; step++)
        {
            Assert.True(step < 10, "the login page can't be reached: " + screen);
            if (Phone.CurrentPage is Core.SimpleViews.Dashboard.Views.DashboardPage)
            {
                await Do("tap Logout");
                screen = await Do("answer Yes");
            }
            else
            {
                screen = await Do("back");
            }
        }
        if (!screen.Contains(Url))
        {
            await Do("tap Change Server");
            await Do($"answer {Url}");
        }
        await Do($"type Username {user}");
        await Do($"type Password {password}");
        return await WaitFor(() => Phone.CurrentPage is Core.SimpleViews.Dashboard.Views.DashboardPage);
    }

    /// <summary>Waits until the condition holds on the main thread, then returns the screen.</summary>
    public async Task<string> WaitFor(Func<bool> condition, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            if (await Phone.Main.RunAsync(() => Task.FromResult(condition())))
                break;
            await Task.Delay(100);
        }
        return await Do("show");
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
