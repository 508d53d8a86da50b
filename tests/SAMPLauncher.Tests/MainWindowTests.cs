/*
 * Drives the main window through login, the players page, the game launch and the answer to a
 * remote scan request, against the local API server and a temporary GTA folder. Launch tests read
 * samp_launch.txt, which the samp.exe started from that folder writes with its arguments, working
 * folder and nickname, to learn how the launcher started it. The remaining tests read the window's
 * fields and the server's records after each step.
 */
using System.Diagnostics;
using System.Windows.Forms;
using SAMPLauncher.Core;

namespace SAMPLauncher.Tests;

public class MainWindowTests : StubTest
{
    [Fact]
    public void Login_shows_the_server_message_or_signs_in_with_the_admin_nav_for_admins_only()
    {
        Ui.Run(async ui =>
        {
            // A wrong password returns the server's message and leaves no current player.
            Assert.Equal("Wrong player name or password.", await ui.Invoke<string>("LoginAsync", "Admin_Test", "wrong"));
            Assert.Null(ui.Get<string>("_currentPlayer"));

            // The name is typed in lower case; the window keeps the server's spelling Admin_Test.
            await ui.Login("admin_test", "admin123");
            Assert.Equal("Admin_Test", ui.Get<string>("_currentPlayer"));
            Assert.Equal(5, ui.Get<int>("_currentPower"));
            Assert.False(string.IsNullOrEmpty(ui.Get<string>("_sessionKey")));
            Assert.True(ui.Get<Button>("_navAdmin").Visible);
        });
        Ui.Run(async ui =>
        {
            await ui.Login("John_Doe", "john123");
            Assert.Equal("John_Doe", ui.Get<string>("_currentPlayer"));
            Assert.False(ui.Get<Button>("_navAdmin").Visible);
        });
    }

    [Fact]
    public void Launch_starts_samp_from_the_chosen_folder_with_the_server_address_and_nickname()
    {
        using (var noSamp = new GtaFolder(withSamp: false))
        {
            // A folder without samp.exe is not saved, and the message names the missing file.
            var (saved, message, _) = SAMP.SetLauncherGamePath(noSamp.Path);
            Assert.False(saved);
            Assert.Contains("samp.exe", message);
        }

        using var gta = new GtaFolder().Save();
        string record = gta.In("samp_launch.txt");
        // A port that differs from the default shows in the arguments line that the configured
        // port is passed on.
        LauncherEnvironment.GameServerPort = 7791;
        Ui.Run(async ui =>
        {
            await ui.Login("John_Doe", "john123");
            Button launch = ui.Get<Button>("_btnLaunch");
            Assert.True(launch.Enabled);
            launch.PerformClick();
            await Ui.Until(() => File.Exists(record) && File.ReadAllText(record).Contains("started_at="), "samp_launch.txt");
            Assert.StartsWith("Game started", ui.Get<Label>("_gameStatus").Text);
        });

        string[] lines = File.ReadAllLines(record);
        // Expected arguments line: "host:port", e.g. "<GameServerHost>:7791".
        Assert.Contains($"arguments={LauncherEnvironment.GameServerHost}:7791", lines);
        Assert.Contains("working_folder=" + gta.Path, lines);
        Assert.Contains("nickname=John_Doe", lines);
    }

    [Fact]
    public void Launch_does_not_start_the_game_again_while_gta_sa_runs()
    {
        using var gta = new GtaFolder().Save();
        // A copy of sleep named gta_sa runs for 60 seconds, so a gta_sa process exists while the
        // launcher checks; the finally block kills it.
        File.Copy("/bin/sleep", gta.In("gta_sa"));
        using Process game = Process.Start(new ProcessStartInfo(gta.In("gta_sa"), "60") { UseShellExecute = false });
        try
        {
            Ui.Run(async ui =>
            {
                await ui.Login("John_Doe", "john123");
                ui.Get<Button>("_btnLaunch").PerformClick();
                // Read right after the click without waiting, so the refusal must be set before
                // PerformClick returns.
                Assert.Equal("GTA San Andreas is already running.", ui.Get<Label>("_gameStatus").Text);
            });
            Assert.False(File.Exists(gta.In("samp_launch.txt")));
        }
        finally
        {
            game.Kill();
            game.WaitForExit(5000);
        }
    }

    [Fact]
    public void Players_page_lists_the_stub_players_for_each_mode()
    {
        var expected = new Dictionary<string, string[]>
        {
            ["all"] = new[] { "Admin_Test", "John_Doe", "Helper_Hank" },
            ["admins"] = new[] { "Admin_Test" },
            ["friends"] = new[] { "John_Doe", "Helper_Hank" },
        };
        Ui.Run(async ui =>
        {
            await ui.Login("Admin_Test", "admin123");
            foreach (var mode in expected)
            {
                await ui.Invoke("ShowPlayersPage", mode.Key);
                await ui.Invoke("LoadPlayersAsync");
                var names = ui.Get<FlowLayoutPanel>("_playersList").Controls.Cast<Control>().Select(card => card.Controls[0].Text);
                // Compared after sorting, so the order of the cards does not matter.
                Assert.Equal(mode.Value.OrderBy(n => n), names.OrderBy(n => n));
                // Friends may be offline, so their count does not say online.
                Assert.Equal(mode.Key == "friends" ? "2 friend(s)" : mode.Value.Length + " player(s) online", ui.Get<Label>("_playersSubtitle").Text);
            }
        });
    }

    [Fact]
    public void A_scan_requested_for_the_logged_in_player_is_answered_by_the_launcher()
    {
        using var gta = new GtaFolder().Save();
        // A CLEO plugin in the GTA folder is what should raise the folder scan's risk.
        File.WriteAllText(gta.In("cleo.asi"), "a cleo plugin");
        Ui.Run(async ui =>
        {
            await ui.Login("Admin_Test", "admin123");
            string admin = "Admin_Test", key = ui.Get<string>("_sessionKey");

            // Both requests target player 1, Admin_Test himself; each is answered before the next
            // is filed.
            Assert.True((await ServerAuth.RequestSecurityCheckAsync(admin, key, 1, "modules")).Success);
            await ui.Invoke("CheckAndUploadSecurityRequestAsync");
            Assert.True((await ServerAuth.RequestSecurityCheckAsync(admin, key, 1, "gta_folder")).Success);
            await ui.Invoke("CheckAndUploadSecurityRequestAsync");

            SecurityHistoryResponse history = await ServerAuth.GetSecurityHistoryAsync(admin, key, 1);
            // Nothing runs gta_sa here, so the module scan is LOW; the folder holds a CLEO plugin.
            Assert.Equal("LOW", Assert.Single(history.Modules).Risk);
            string folderRisk = Assert.Single(history.GtaFolder).Risk;
            Assert.Contains(folderRisk, new[] { "MEDIUM", "HIGH", "CRITICAL" });

            var mine = (await ServerAuth.GetRiskNotificationsAsync(admin, key)).Risks.Where(r => r.PlayerName == admin).ToList();
            // Only the folder scan raised a risk notification for Admin_Test; the LOW module scan
            // added none.
            Assert.Equal(new[] { ("gta_folder", folderRisk) }, mine.Select(r => (r.CheckType, r.Risk)));
        });
    }
}
