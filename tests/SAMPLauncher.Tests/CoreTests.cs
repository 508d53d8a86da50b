/*
 * Checks ServerAuth, the launcher update guard, the custom-vehicle download and LauncherSecurity
 * directly against the local ApiServer, mostly without a form. The tests change server data
 * (Server.State, bans, flags, reference files) or repoint the launcher with PointAt to a URL where
 * nothing answers, then check how the next call or decision reacts. Names, ids and counts come
 * from the seeded data file; Server.Reload is used within a test to undo an earlier change before
 * the next case.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ApiStub;
using SAMPLauncher.Core;

namespace SAMPLauncher.Tests;

public class ServerAuthTests : StubTest
{
    [Fact]
    public async Task Login_refuses_a_wrong_password_with_the_server_message_and_accepts_the_right_one()
    {
        AuthResponse wrong = await ServerAuth.LoginAsync("Admin_Test", "nope");
        Assert.False(wrong.Success);
        Assert.Equal("Wrong player name or password.", wrong.Message);

        AuthResponse right = await ServerAuth.LoginAsync("Admin_Test", "admin123");
        Assert.True(right.Success, right.Message);
        Assert.False(string.IsNullOrEmpty(right.SessionKey));
        // Power 5 is Admin_Test's seeded level, the one that makes the admin nav visible.
        Assert.Equal(5, right.Power);
    }

    [Fact]
    public async Task Admin_actions_change_what_the_next_call_returns()
    {
        string admin = "Admin_Test", key = (await LoginAsync(admin, "admin123")).SessionKey;

        // Each action is checked by the next read: banning id 2 puts John_Doe in the ban list, and
        // unbanning removes him and adds a recent-unban entry that carries the reason as Details.
        Assert.True((await ServerAuth.BanPlayerAsync(admin, key, 2, "Cheating")).Success);
        Assert.Contains((await ServerAuth.GetBannedPlayersAsync(admin, key, "")).Players, p => p.PlayerName == "John_Doe");
        Assert.True((await ServerAuth.UnbanPlayerAsync(admin, key, 2, "Appeal accepted")).Success);
        Assert.DoesNotContain((await ServerAuth.GetBannedPlayersAsync(admin, key, "")).Players, p => p.PlayerName == "John_Doe");
        Assert.Contains((await ServerAuth.GetRecentUnbansAsync(admin, key)).Items, u => u.TargetName == "John_Doe" && u.Details == "Appeal accepted");

        Assert.True((await ServerAuth.FlagPlayerAsync(admin, key, 4, "Watch him", true)).Success);
        // Single means the seed holds no flags before this one; ForceLauncher must round-trip as
        // true.
        FlagItem flag = Assert.Single((await ServerAuth.GetFlaggedPlayersAsync(admin, key, "")).Flags);
        Assert.Equal(("Helper_Hank", true), (flag.TargetName, flag.ForceLauncher));
        Assert.True((await ServerAuth.UnflagPlayerAsync(admin, key, flag.Id)).Success);
        Assert.Empty((await ServerAuth.GetFlaggedPlayersAsync(admin, key, "")).Flags);

        string sha = new string('a', 64);
        // The SHA-256 is written as 64 hex characters; the added entry is found again by that hash
        // to get its id for the delete.
        Assert.True((await ServerAuth.AddReferenceFileAsync(admin, key, "Test ref", "test.asi", sha, 12, "note")).Success);
        ReferenceFileItem added = Assert.Single((await ServerAuth.GetReferenceFilesAsync(admin, key)).Files, f => f.Sha256 == sha);
        Assert.True((await ServerAuth.DeleteReferenceFileAsync(admin, key, added.Id)).Success);
        Assert.DoesNotContain((await ServerAuth.GetReferenceFilesAsync(admin, key)).Files, f => f.Sha256 == sha);

        Assert.NotEmpty((await ServerAuth.GetAdminLogsAsync(admin, key)).Logs);
        // Clearing is checked against a log list that the actions above made non-empty.
        Assert.True((await ServerAuth.ClearAdminLogsAsync(admin, key, "test")).Success);
        Assert.Empty((await ServerAuth.GetAdminLogsAsync(admin, key)).Logs);

        // Helper_Hank has a valid session but is not an admin, so the admin-only call is refused
        // with the server's own message.
        string hankKey = (await LoginAsync("Helper_Hank", "helper123")).SessionKey;
        BannedPlayersResponse refused = await ServerAuth.GetBannedPlayersAsync("Helper_Hank", hankKey, "");
        Assert.False(refused.Success);
        Assert.Equal("Admin access required.", refused.Message);
    }

    [Fact]
    public async Task Calls_to_an_unreachable_server_fail_with_a_message_and_empty_lists()
    {
        // PointAt moves the API base to a closed URL while keeping the site base; every call must
        // then fail with a message, and list properties must still be non-null so callers can
        // enumerate them.
        PointAt(ClosedApiUrl(), Server.BaseUrl);

        AuthResponse login = await ServerAuth.LoginAsync("Admin_Test", "admin123");
        PlayersResponse players = await ServerAuth.GetPlayersAsync("Admin_Test", "key", "all");
        BannedPlayersResponse banned = await ServerAuth.GetBannedPlayersAsync("Admin_Test", "key", "");
        SecurityHistoryResponse history = await ServerAuth.GetSecurityHistoryAsync("Admin_Test", "key", 1);

        // All four reply types share BasicResponse, so Success and Message are checked the same
        // way.
        foreach (BasicResponse reply in new BasicResponse[] { login, players, banned, history })
        {
            Assert.False(reply.Success);
            Assert.False(string.IsNullOrWhiteSpace(reply.Message));
        }
        Assert.NotNull(players.Players);
        Assert.NotNull(banned.Players);
        Assert.NotNull(history.Modules);
        Assert.NotNull(history.Screenshots);
    }
}

public class UpdateGuardTests : StubTest
{
    [Fact]
    public async Task CheckAsync_allows_current_blocks_required_updates_and_wrong_hashes_and_fails_open()
    {
        LauncherUpdateDecision current = await LauncherUpdateGuard.CheckAsync();
        // With the seeded version data the launcher passes, and CheckFailed is false because the
        // server answered.
        Assert.True(current.Allowed && !current.CheckFailed, current.Message);

        // A 9.0.0 minimum is above the launcher's own version, so start is refused while
        // CheckFailed stays false.
        Server.State.Version.MinimumRequiredVersion = "9.0.0";
        LauncherUpdateDecision required = await LauncherUpdateGuard.CheckAsync();
        Assert.False(required.Allowed, required.Message);
        Assert.False(required.CheckFailed);

        // Reload drops the 9.0.0 minimum, so only the hash decides the next case.
        Server.Reload();
        // An expected hash that differs from the launcher's own refuses start.
        Server.State.Version.ExpectedHash = new string('0', 64);
        Assert.False((await LauncherUpdateGuard.CheckAsync()).Allowed);

        // The launcher's own hash, in any letter case, passes.
        Server.State.Version.ExpectedHash = ServerAuth.GetLauncherHash().ToUpperInvariant();
        Assert.True((await LauncherUpdateGuard.CheckAsync()).Allowed);

        // When the server cannot be reached, the guard fails open: start is allowed and
        // CheckFailed marks that no check was made.
        PointAt(ClosedApiUrl(), Server.BaseUrl);
        LauncherUpdateDecision down = await LauncherUpdateGuard.CheckAsync();
        Assert.True(down.Allowed && down.CheckFailed);
    }

    [Fact]
    public void EnforceBeforeStartup_tells_the_user_and_stops_when_an_update_is_required()
    {
        Server.State.Version.MinimumRequiredVersion = "9.0.0";
        Server.State.Version.DownloadUrl = ""; // no browser from a test
        Ui.Run(async ui =>
        {
            // A required update makes EnforceBeforeStartupAsync return false and show a dialog
            // naming the minimum version.
            Assert.False(await LauncherUpdateGuard.EnforceBeforeStartupAsync());
            Assert.Contains(ui.Dialogs, d => d.StartsWith("Update Required") && d.Contains("Minimum required: 9.0.0"));
        }, withForm: false);
    }
}

public class CustomVehicleTests : StubTest
{
    [Fact]
    public async Task Download_enables_custom_vehicles_the_toggle_turns_them_off_and_on_and_launch_refreshes_the_map()
    {
        using var gta = new GtaFolder().Save();

        // One call downloads the assets, enables them and writes the runtime map, which the checks
        // below read.
        CustomVehicleLocalStatus status = await CustomVehicleAssets.DownloadOrUpdateAsync();

        Assert.True(status.Success, status.Message);
        Assert.True(status.Enabled && status.Ready, status.Message);
        Assert.Equal("Custom Vehicles are enabled and ready.", CustomVehicleAssets.GetQuickLocalStatus().Message);
        string vehicles = gta.In(Path.Combine("modloader", "vehicles"));
        // Each file in the server's asset folder must be installed under modloader/vehicles with
        // identical SHA-256 bytes.
        foreach (string asset in Directory.GetFiles(Server.AssetFolder))
        {
            string local = Path.Combine(vehicles, Path.GetFileName(asset));
            Assert.Equal(ApiServer.Sha256Hex(File.ReadAllBytes(asset)), ScanFeatures.Sha256File(local));
        }
        using (JsonDocument map = JsonDocument.Parse(File.ReadAllText(gta.In("ELVOROVehicleRuntimeMap.json"))))
        {
            // Two active vehicles; the parked (inactive) one is left out.
            Assert.Equal(new[] { 120, 121 }, map.RootElement.GetProperty("vehicles").EnumerateArray().Select(v => v.GetProperty("samp_vehicle_id").GetInt32()));
        }

        // Turning the feature off renames the folder to vehicles.disabled instead of deleting the
        // models.
        CustomVehicleAssets.ApplyEnabledState(false);
        Assert.False(Directory.Exists(vehicles));
        Assert.True(Directory.Exists(vehicles + ".disabled"));
        Assert.False(CustomVehicleAssets.GetQuickLocalStatus().Enabled);

        // A sync that fails while disabled leaves no active folder that would keep the disabled models out.
        PointAt(ClosedApiUrl(), Server.BaseUrl);
        Assert.False((await CustomVehicleAssets.SyncAsync()).Success);
        Assert.False(Directory.Exists(vehicles));
        // Restores the real API URL for the rest of the test.
        PointAt(Server.ApiBaseUrl, Server.BaseUrl);

        CustomVehicleAssets.ApplyEnabledState(true);
        Assert.NotEmpty(Directory.GetFiles(vehicles, "*.dff"));
        Assert.False(Directory.Exists(vehicles + ".disabled"));
        Assert.Equal("Custom Vehicles are enabled and ready.", CustomVehicleAssets.GetQuickLocalStatus().Message);
        // After the off and on cycle, elvoro.asi is the only file whose name starts with
        // elvoro.asi.
        Assert.Equal(new[] { "elvoro.asi" }, Directory.GetFiles(gta.Path, "elvoro.asi*").Select(Path.GetFileName));

        // While enabled, Launch Game fetches the runtime map again before starting samp.exe.
        File.Delete(gta.In("ELVOROVehicleRuntimeMap.json"));
        Ui.Run(async ui =>
        {
            await ui.Login("John_Doe", "john123");
            ui.Get<Button>("_btnLaunch").PerformClick();
            // samp_launch.txt is written by the samp.exe started from the folder; waiting for its
            // started_at line means the launch got past starting the client.
            await Ui.Until(() => File.Exists(gta.In("samp_launch.txt")) && File.ReadAllText(gta.In("samp_launch.txt")).Contains("started_at="), "samp_launch.txt");
        });
        Assert.True(File.Exists(gta.In("ELVOROVehicleRuntimeMap.json")));
    }

    [Fact]
    public async Task A_file_whose_bytes_do_not_match_the_manifest_hash_is_not_installed()
    {
        // A stub of its own whose assets "Car.dff" and "car.dff" differ only in letter case: the
        // manifest hashes each, but the stub serves assets by a case-blind name, so the download
        // of car.dff gets Car.dff's bytes.
        string data = Path.Combine(Path.GetTempPath(), "stub-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "custom_vehicle_assets"));
        File.Copy(ApiServer.DefaultDataFile, Path.Combine(data, "data.json"));
        File.WriteAllText(Path.Combine(data, "custom_vehicle_assets", "Car.dff"), "upper");
        File.WriteAllText(Path.Combine(data, "custom_vehicle_assets", "car.dff"), "lower");
        // Own server built from a copy of the default data plus the two case-clashing assets,
        // disposed by using.
        using var stub = new ApiServer(Path.Combine(data, "data.json"));
        stub.Start();
        PointAt(stub.ApiBaseUrl, stub.BaseUrl);
        using var gta = new GtaFolder().Save();
        try
        {
            CustomVehicleLocalStatus status = await CustomVehicleAssets.DownloadOrUpdateAsync();

            // The mismatch fails the download and names car.dff; the *.dff* pattern also catches
            // any leftover download file, and none may remain beside Car.dff.
            Assert.False(status.Success);
            Assert.Contains("car.dff", status.Message);
            string vehicles = gta.In(Path.Combine("modloader", "vehicles"));
            Assert.Equal(new[] { "Car.dff" }, Directory.GetFiles(vehicles, "*.dff*").Select(Path.GetFileName));
        }
        finally
        {
            // The server's data folder is temporary and removed even when an assertion fails.
            Directory.Delete(data, true);
        }
    }
}

public class LauncherSecurityTests : StubTest
{
    [Fact]
    public void Assets_are_trusted_only_from_the_api_host_and_port_and_only_over_https_when_live()
    {
        int port = Server.Port;
        // Only the API's exact host literal and port over http pass outside live mode: localhost,
        // the next port and ftp are all refused.
        Assert.True(LauncherSecurity.IsTrustedAssetUrl($"http://127.0.0.1:{port}/api/custom_vehicle_assets/a.dff"));
        Assert.False(LauncherSecurity.IsTrustedAssetUrl($"http://localhost:{port}/api/a.dff"));
        Assert.False(LauncherSecurity.IsTrustedAssetUrl($"http://127.0.0.1:{port + 1}/api/a.dff"));
        Assert.False(LauncherSecurity.IsTrustedAssetUrl($"ftp://127.0.0.1:{port}/api/a.dff"));

        LauncherEnvironment.Mode = "live";
        // In live mode the same http URL is refused, so plain http is accepted only outside live
        // mode.
        Assert.False(LauncherSecurity.IsTrustedAssetUrl($"http://127.0.0.1:{port}/api/a.dff"));
    }

    [Fact]
    public void WriteBytesAtomically_replaces_the_target_only_when_the_validator_accepts()
    {
        string dir = Path.Combine(Path.GetTempPath(), "atomic-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string target = Path.Combine(dir, "car.dff");
        File.WriteAllText(target, "old");
        try
        {
            byte[] fresh = Encoding.UTF8.GetBytes("new");
            // A rejecting validator throws InvalidDataException, keeps the old content and leaves
            // no temporary file in the folder.
            Assert.Throws<InvalidDataException>(() => LauncherSecurity.WriteBytesAtomically(target, fresh, _ => false));
            Assert.Equal("old", File.ReadAllText(target));
            Assert.Equal(new[] { target }, Directory.GetFiles(dir));

            // The validator is handed the path of the temporary copy, so the bytes are checked
            // before they replace the target.
            LauncherSecurity.WriteBytesAtomically(target, fresh, temp => File.ReadAllText(temp) == "new");
            Assert.Equal("new", File.ReadAllText(target));
            Assert.Equal(new[] { target }, Directory.GetFiles(dir));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
