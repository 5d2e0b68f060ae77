/*
 * Exercises the data-access classes directly on the app's SQLite files: device settings, user
 * sessions, offline login, local inventory changes and the core database download. Some tests log
 * in through the fixture first so the files and session exist. Anything a test overwrites, such as
 * the settings row, the session or a server user name, is put back in finally.
 */
using Core.Data;
using Core.Rest;
using SQLite;

namespace Core.Tests;

/// <summary>The data layer on the app's own SQLite files: settings, sessions, offline login, local changes.</summary>
[Collection("app")]
public class DataLayerTests
{
    readonly AppFixture app;

    public DataLayerTests(AppFixture app) => this.app = app;

    [Fact]
    public void CreateTablesMakesTheDefaultDeviceSettingsRowWhenItIsMissing()
    {
        // The current row is restored in finally so deleting it does not change other tests'
        // settings.
        var saved = DeviceSettingsDataAccess.GetDeviceSettings();
        try
        {
            // Deletes the settings row through a separate connection, so CreateTables must notice
            // the missing row and add it again.
            using (var conn = new SQLiteConnection(BaseDataAccess.GetDatabasePath(), true))
                conn.Execute("delete from devicesettings");

            BaseDataAccess.CreateTables();

            var settings = DeviceSettingsDataAccess.GetDeviceSettings();
            // Expected defaults after re-creation: id 1, camera scanner on, one-to-one scanning
            // and partial orders off, and no last session (-1).
            Assert.Equal((1, 1, 0, 0, -1), (settings.devicesettinsid, settings.enablebarcodeapplication, settings.enableonetoonescanning, settings.enablepartialorders, settings.LastUserSessionId));
        }
        finally
        {
            DeviceSettingsDataAccess.UpdateSettings(saved);
        }
    }

    [Fact]
    public void ASessionIsSavedFoundByIdAndEnded()
    {
        var session = new UserSession { UserId = 3, SessionId = "abc", IsValid = true };
        // Saving assigns UserSessionId, which the lookup below reads.
        UserSessionDataAccess.UpdateOrSaveSession(session);

        var found = UserSessionDataAccess.GetUserSessionById(session.UserSessionId);
        Assert.True(found.IsValid);
        Assert.Equal(("abc", 3), (found.SessionId, found.UserId));

        // Ending a session must be stored: the row is reloaded invalid and without a session id.
        found.EndSession();
        var ended = UserSessionDataAccess.GetUserSessionById(session.UserSessionId);
        Assert.False(ended.IsValid);
        Assert.Null(ended.SessionId);
    }

    [Fact]
    public async Task OfflineLoginTakesTheRightPasswordAndRefusesAWrongOne()
    {
        await app.LoginAsync("admin", "admin123");

        // Offline login finds admin (user id 1) by the password saved at the online login and
        // returns null on a wrong one.
        Assert.Equal(1, OfflineManager.GetUserByLoginCredentials("admin", "admin123")?.userid);
        Assert.Null(OfflineManager.GetUserByLoginCredentials("admin", "admin124"));
    }

    [Fact]
    public async Task LocalChangesAreCountedExportedToTheSlimFileAndPurged()
    {
        await app.LoginAsync("admin", "admin123");
        // Purging first leaves only the two rows inserted below, so the count is exactly 2.
        InventoryDataAccess.PurgeChanges();
        InventoryDataAccess.InventoryConn.Insert(new ReceivedItem { polid = 1, pohid = 1, invlocationid = 11, deliveredquantity = 3, datedelivered = "2026-12-14 10:00:00" });
        InventoryDataAccess.InventoryConn.Insert(new ReceivedSerial { polid = 2, imasterid = 102, invlocationid = 13, serialno = "SN-900" });

        Assert.Equal(2, InventoryDataAccess.GetChangesCount());
        // The slim file, at GetDatabasePath(true), must hold the received item but none of the
        // tables invitems, poheader or poline.
        InventoryDataAccess.CreateSlimDatabase();
        using (var slim = new SQLiteConnection(InventoryDataAccess.GetDatabasePath(true)))
        {
            Assert.Equal(3, slim.Table<ReceivedItem>().Single().deliveredquantity);
            Assert.Equal(0, slim.ExecuteScalar<int>("select count(*) from sqlite_master where name in ('invitems', 'poheader', 'poline')"));
        }
        InventoryDataAccess.PurgeChanges();
        Assert.Equal(0, InventoryDataAccess.GetChangesCount());
    }

    [Fact]
    public async Task APasswordLoginAndADatabaseSyncBringTheUserIntoTheCoreDatabase()
    {
        await app.LoginAsync("admin", "admin123");
        // The admin session is kept and restored so later tests keep running as admin.
        var kept = App.userSession;
        try
        {
            var response = await RestManager.mobileLogin("store", "store123");
            // The sync runs under store's session from a password login, so it downloads data for
            // that user.
            App.userSession = new UserSession { UserId = response.Session.userId, SessionId = response.Session.id, IsValid = true };
            lock (app.State.Lock)
            {
                app.State.User(3).Name = "Sam Store-Renamed";
                app.State.CoreVersion++;
            }

            // Fetches the list of databases from the server and downloads each; the rename must
            // reach the local user record.
            await SyncManager.DownloadDatabases(await SyncManager.GetZenDatabasesAsync());

            Assert.Equal("Sam Store-Renamed", UserDataAccess.GetUser(response.Session.userId).username);
        }
        finally
        {
            lock (app.State.Lock)
                app.State.User(3).Name = "Sam Store";
            App.userSession = kept;
        }
    }
}
