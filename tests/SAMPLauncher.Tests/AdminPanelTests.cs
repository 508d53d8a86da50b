/*
 * Drives the launcher's admin panel after an Admin_Test login by clicking its buttons and calling
 * its methods by name, then waits for text or controls to appear and checks them against the
 * seeded server data. Some tests first change server state through ServerAuth (a flag, a ban, a
 * reference file) so the page under test has something new to show, and some read the server back
 * afterwards to confirm what a click did. Controls are found by their exact visible text, so
 * renaming a button or a label breaks these tests.
 */
using System.Windows.Forms;
using SAMPLauncher.Core;

namespace SAMPLauncher.Tests;

/// <summary>The admin panel, logged in as Admin_Test through the form.</summary>
public class AdminPanelTests : StubTest
{
    /// <summary>
    /// Single throws when no Button or more than one Button in Ui.Controls(root) has exactly this
    /// Text, so a duplicated caption fails the test instead of clicking the wrong button.
    /// </summary>
    private static Button ButtonIn(Control root, string text) =>
        Ui.Controls(root).OfType<Button>().Single(b => b.Text == text);

    /// <summary>
    /// Rows are matched with Contains against the side-nav button text; "&amp;&amp;" is how
    /// WinForms Text writes a single visible ampersand, so the caption must be written that way
    /// here.
    /// </summary>
    [Theory]
    [InlineData("About", "5 total / 3 online")]
    [InlineData("Search Player", "3 online player(s) available.")]
    [InlineData("Banned Players", "Banned_Guy")]
    [InlineData("Flagged Players", "Reason: Watch him")]
    [InlineData("Risk Notifications", "Banned_Guy | CRITICAL | modules")]
    [InlineData("Evidence", "GTA screenshot")]
    [InlineData("Reference Files", ".EXE Files")]
    [InlineData("Admin Logs", "PLAYER FLAG")]
    [InlineData("Moderation Hub", "Current Player Actions")]
    [InlineData("Name && URL Changes", "John_Doe changed NAME from Johnny_D to John_Doe")]
    public void Each_side_nav_row_opens_its_page_with_stub_data(string row, string expected)
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            // The Watch him flag on player 4 gives the Flagged Players and Admin Logs pages an
            // entry to show.
            Assert.True((await ServerAuth.FlagPlayerAsync("Admin_Test", ui.Get<string>("_sessionKey"), 4, "Watch him", false)).Success);
            Panel nav = ui.Get<Panel>("_adminSideNav");
            Button button = nav.Controls.OfType<Button>().Single(b => b.Text.Contains(row));

            // Clearing the body first means the wait below can only be met by what this click
            // draws, not by a page left over from opening the panel.
            ui.Get<Panel>("_adminTabBody").Controls.Clear();
            button.PerformClick();

            await Ui.UntilText(() => ui.Get<Panel>("_adminTabBody"), expected);
            // The page body must sit inside _content, so a page drawn into a detached panel also
            // fails.
            Assert.Same(ui.Get<Panel>("_content"), ui.Get<Panel>("_adminTabBody").Parent);
        });
    }

    [Fact]
    public void Player_detail_tabs_draw_into_the_tab_panel()
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            // Id 1 is Admin_Test, as the next assertion checks; the loaded player is read from
            // _adminSelectedPlayer and passed to each tab call.
            await ui.Invoke("ShowPlayerDetailPage", 1);
            var me = ui.Get<PlayerDetailResponse>("_adminSelectedPlayer");
            Assert.Equal("Admin_Test", me.PlayerName);

            // The login sent the launcher facts that this tab shows.
            await ui.Invoke("ShowPlayerDetailTab", "Launcher", me);
            // Each ShowPlayerDetailTab call redraws body, so it is looked up again after every tab
            // change.
            Panel body = ui.Get<Panel>("body");
            Assert.Same(ui.Get<Panel>("_content"), body.Parent);
            Assert.Contains("Launcher & Session Information", Ui.Text(body));
            Assert.Contains(LauncherVersion.Current, Ui.Text(body));
            Assert.Contains(Environment.MachineName, Ui.Text(body));

            await ui.Invoke("ShowPlayerDetailTab", "Actions", me);
            body = ui.Get<Panel>("body");
            // Superset lets the Actions tab offer more buttons (a banned player also gets Unban,
            // as a later test uses), but all seven of these must be there.
            Assert.Superset(new HashSet<string> { "Screenshot", "Modules", "Processes", "GTA Folder", "Compare Files", "Ban", "Flag" },
                new HashSet<string>(body.Controls.OfType<Button>().Select(b => b.Text)));

            // Compare Files asks the player's launcher for a comparison, which Evidence › Compare lists.
            ButtonIn(body, "Compare Files").PerformClick();
            // The click only files the request; since Admin_Test is player 1, the same logged-in
            // launcher answers it through CheckAndUploadSecurityRequestAsync, and the history must
            // then hold exactly one compare_files entry.
            await Ui.Until(() => ui.Dialogs.Any(d => d.StartsWith("Security Request")), "the request's message");
            await ui.Invoke("CheckAndUploadSecurityRequestAsync");
            var history = await ServerAuth.GetSecurityHistoryAsync("Admin_Test", ui.Get<string>("_sessionKey"), 1);
            Assert.Equal("compare_files", Assert.Single(history.Compare).CheckType);

            // Banned_Guy has a module scan result in the seed data.
            await ui.Invoke("ShowPlayerDetailPage", 3);
            var banned = ui.Get<PlayerDetailResponse>("_adminSelectedPlayer");
            await ui.Invoke("ShowPlayerDetailTab", "Evidence", banned);
            body = ui.Get<Panel>("body");
            var evidence = ui.Get<FlowLayoutPanel>("evBody");
            Assert.Same(body, evidence.Parent);
            // The Modules click is made only after the first load has finished, so the text
            // checked next comes from that click.
            await Ui.Until(() => !Ui.Text(evidence).Contains("Loading"), "the screenshots to load");

            ButtonIn(body, "Modules").PerformClick();
            // The "modules • by Admin_Test" line comes from the scan entry that the seed data
            // holds for Banned_Guy.
            await Ui.UntilText(() => evidence, "modules • by Admin_Test");
            Assert.Contains("CRITICAL", Ui.Text(evidence));
        });
    }

    [Fact]
    public void Admin_logs_filter_shows_only_matching_rows()
    {
        Ui.Run(async ui =>
        {
            // Login without opening the panel, so the flag and the ban are made before the panel
            // first counts the logs.
            await ui.Login("Admin_Test", "admin123");
            string key = ui.Get<string>("_sessionKey");
            Assert.True((await ServerAuth.FlagPlayerAsync("Admin_Test", key, 4, "Watch him", false)).Success);
            Assert.True((await ServerAuth.BanPlayerAsync("Admin_Test", key, 2, "Cheating")).Success);

            // The badge counts the two entries before the About page's Recent Activity reads them.
            await ui.OpenAdminPanel();
            // Exactly two new entries: the flag and the ban made above. The badge is read before
            // the About page is shown.
            Assert.Equal("Admin Logs (2 new)", ui.Get<Button>("_adminTabLogs").Text);
            // LoadAdminLogsAsync gets its own detached list and filter bar, so they hold only the
            // rows and filter buttons of these calls.
            var list = new FlowLayoutPanel();
            var filterBar = new FlowLayoutPanel();

            await ui.Invoke("LoadAdminLogsAsync", list, filterBar, "flag");
            // Filter "flag" leaves only the flag row; each row's first child holds its title.
            Assert.Equal(new[] { "PLAYER FLAG" }, list.Controls.Cast<Control>().Select(row => row.Controls[0].Text));

            ButtonIn(filterBar, "All").PerformClick();
            // The All click returns before the reload ends, hence the wait on the count. Newest
            // comes first, so the ban made after the flag leads.
            await Ui.Until(() => list.Controls.Count == 2, "both rows under All");
            Assert.Equal(new[] { "PLAYER BAN", "PLAYER FLAG" }, list.Controls.Cast<Control>().Select(row => row.Controls[0].Text));
        });
    }

    /// <summary>The ban form (ShowBanPageAsync) driven as a user would.</summary>
    private sealed class BanForm
    {
        /// <summary>
        /// Looked up once when the form opens; both Ban calls use it, so the page must not be
        /// rebuilt between them.
        /// </summary>
        private Panel _body;
        /// <summary>
        /// Found by its opening prompt; Ban reads the search, sending and final states from its
        /// changing Text.
        /// </summary>
        private Label _result;

        public static async Task<BanForm> Open(Ui ui)
        {
            await ui.Invoke("ShowBanPageAsync");
            ui.Answers = new[] { "Ban", "OK" };
            Panel body = ui.Get<Panel>("body");
            return new BanForm { _body = body, _result = Ui.Controls(body).OfType<Label>().Single(l => l.Text == "Search offline player to ban.") };
        }

        /// <summary>Types the name, searches, picks the first reason, clicks Ban; returns the result label.</summary>
        public async Task<string> Ban(string player)
        {
            // The first TextBox is the name field; index 0 picks the first reason, which the ban
            // test expects to be "Cheating / hacking".
            _body.Controls.OfType<TextBox>().First().Text = player;
            ButtonIn(_body, "Search").PerformClick();
            // The search is done when the label starts with the player name followed by " •".
            await Ui.Until(() => _result.Text.StartsWith(player + " •"), "the search result", () => _result.Text);
            _body.Controls.OfType<ComboBox>().Single().SelectedIndex = 0;
            ButtonIn(_body, "Ban").PerformClick();
            // The ban is finished once the label shows neither the search result nor the sending
            // text; whatever it then reads, success or refusal, is returned.
            await Ui.Until(() => !_result.Text.StartsWith(player + " •") && _result.Text != "Sending ban request...", "the ban result", () => _result.Text);
            return _result.Text;
        }
    }

    [Fact]
    public void Ban_form_bans_the_searched_player_after_confirmation_and_refuses_a_second_ban()
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            BanForm form = await BanForm.Open(ui);

            // The assertion requires a dialog starting with Confirm Ban that names the player, and
            // the server must record the chosen reason.
            Assert.Equal("John_Doe has been banned.", await form.Ban("John_Doe"));
            Assert.Contains(ui.Dialogs, d => d.StartsWith("Confirm Ban") && d.Contains("John_Doe"));
            var bans = await ServerAuth.GetBannedPlayersAsync("Admin_Test", ui.Get<string>("_sessionKey"), "John_Doe");
            Assert.Equal("Cheating / hacking", Assert.Single(bans.Players).BanReason);

            // A second ban on the same form reaches the server again and is refused, because
            // John_Doe is already banned.
            Assert.Contains("already banned", await form.Ban("John_Doe"));
        });
    }

    [Fact]
    public void Name_changes_page_opened_again_after_a_search_lists_every_change()
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            Button row = ui.Get<Panel>("_adminSideNav").Controls.OfType<Button>().Single(b => b.Text.Contains("Name && URL"));
            Panel body = ui.Get<Panel>("_adminTabBody");
            // Counts the Panel rows in the body's one FlowLayoutPanel and gives 0 while no list is
            // present; SingleOrDefault throws if two lists are there at once.
            int Changes() => body.Controls.OfType<FlowLayoutPanel>().SingleOrDefault()?.Controls.OfType<Panel>().Count() ?? 0;

            row.PerformClick();
            await Ui.Until(() => Changes() == 3, "the three seeded changes");
            // "hank" matches only one of the three seeded changes.
            body.Controls.OfType<TextBox>().Single().Text = "hank";
            ButtonIn(body, "Search").PerformClick();
            await Ui.Until(() => Changes() == 1, "the search result");

            // Opening the page again must empty the search box and list all three changes; waiting
            // for any rows rather than for 3 lets a wrong count fail the assertion instead of
            // timing out.
            row.PerformClick();
            await Ui.Until(() => Changes() > 0, "the list");
            Assert.Equal("", body.Controls.OfType<TextBox>().Single().Text);
            Assert.Equal(3, Changes());
        });
    }

    [Fact]
    public void Evidence_browser_shows_image_cards_for_screenshots_and_text_for_scans()
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            // Read again on every use, so each check sees the evBody that the latest
            // ShowEvidenceCenterAsync call left in the form.
            FlowLayoutPanel Evidence() => ui.Get<FlowLayoutPanel>("evBody");

            await ui.Invoke("ShowEvidenceCenterAsync", "screenshots");
            await Ui.Until(() => Ui.Controls(Evidence()).OfType<PictureBox>().Any(), "image cards");
            // Every picture card must already have its image loaded, not only a placeholder.
            Assert.All(Ui.Controls(Evidence()).OfType<PictureBox>(), p => Assert.NotNull(p.Image));
            Assert.Contains("GTA screenshot", Ui.Text(Evidence()));

            await ui.Invoke("ShowEvidenceCenterAsync", "modules");
            await Ui.Until(() => Ui.Controls(Evidence()).OfType<ListView>().Any(), "the module grid");
            ListView grid = Ui.Controls(Evidence()).OfType<ListView>().Single();
            // Module scans are shown as a grid: the item text is the check name and column 1 is
            // the player.
            Assert.Contains(grid.Items.Cast<ListViewItem>(), i => i.Text == "Module list" && i.SubItems[1].Text == "Banned_Guy");

            await ui.Invoke("ShowEvidenceCenterAsync", "processes");
            await Ui.UntilText(Evidence, "Process list");
            // Process scans are shown as text only, without image cards.
            Assert.Empty(Ui.Controls(Evidence()).OfType<PictureBox>());
            Assert.Contains("explorer.exe", Ui.Text(Evidence()));
        });
    }

    [Fact]
    public void Current_player_actions_list_online_players_and_load_the_chosen_one()
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            await ui.Invoke("LoadAdminActionTargetsAsync");
            Panel body = ui.Get<Panel>("body");
            var targets = Ui.Controls(body).OfType<Button>().Where(b => b.Text.Contains("  •  ID ")).ToList();
            // Only online players are listed, so Banned_Guy (id 3) is missing; the buttons are
            // picked out by the "  •  ID " separator in their captions.
            Assert.Equal(new[] { "Admin_Test  •  ID 1", "John_Doe  •  ID 2", "Helper_Hank  •  ID 4" }, targets.Select(b => b.Text));

            // targets[1] is John_Doe; his detail page must show his email and his Civilian entry.
            targets[1].PerformClick();
            await Ui.UntilText(() => body, "john@example.test");
            Assert.Contains("Civilian", Ui.Text(body));
        });
    }

    [Fact]
    public void Unban_from_the_actions_tab_reloads_the_page_as_not_banned()
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            await ui.Invoke("ShowPlayerDetailPage", 3);
            await ui.Invoke("ShowPlayerDetailTab", "Actions", ui.Get<PlayerDetailResponse>("_adminSelectedPlayer"));
            ui.Answers = new[] { "Unban", "OK" };
            ui.Typed = "Appeal accepted";

            ButtonIn(ui.Get<Panel>("body"), "Unban").PerformClick();
            // Unbanning player 3 reloads the page, which is seen when _adminSelectedPlayer reports
            // Banned as 0; on timeout the dialog texts are reported.
            await Ui.Until(() => ui.Get<PlayerDetailResponse>("_adminSelectedPlayer").Banned == 0, "the page to reload", () => string.Join(" / ", ui.Dialogs));
            // The BANNED marker must be gone from the whole content area, not only from the
            // actions tab.
            Assert.DoesNotContain("BANNED", Ui.Text(ui.Get<Panel>("_content")));
        });
    }

    [Fact]
    public void Deleting_a_reference_removes_it_from_the_category_page()
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            // A 64-character SHA-256 and the .asi name should place the new entry under the .ASI
            // Files category, next to the seeded cleo.asi.
            Assert.True((await ServerAuth.AddReferenceFileAsync("Admin_Test", ui.Get<string>("_sessionKey"), "Test ref", "test.asi", new string('a', 64), 12, "")).Success);
            await ui.Invoke("ShowReferenceFilesTabAsync");
            Panel body = ui.Get<Panel>("_adminTabBody");
            // The card is the Panel with a direct child titled .ASI Files; its View button lists
            // that category in the same body.
            Control card = Ui.Controls(body).Single(c => c is Panel && c.Controls.Cast<Control>().Any(x => x.Text == ".ASI Files"));
            ButtonIn(card, "View").PerformClick();
            await Ui.UntilText(() => body, "test.asi");

            ui.Answers = new[] { "Yes", "OK" };
            // The Delete button is taken from the row Panel whose direct child reads test.asi, so
            // only that file's row is clicked.
            ButtonIn(Ui.Controls(body).Single(c => c is Panel && c.Controls.Cast<Control>().Any(x => x.Text == "test.asi")), "Delete").PerformClick();
            await Ui.Until(() => ui.Dialogs.Any(d => d.StartsWith("Reference Files")), "the delete's message");
            // test.asi must leave the page while cleo.asi stays, which shows that the list was
            // reloaded rather than just emptied.
            await Ui.Until(() => !Ui.Text(body).Contains("test.asi"), "test.asi to leave the page", () => Ui.Text(body));
            Assert.Contains("cleo.asi", Ui.Text(body));
        });
    }

    [Fact]
    public void Moderation_hub_pages_go_back_to_the_hub()
    {
        Ui.Run(async ui =>
        {
            await ui.LoginAdminAndOpenPanel();
            Panel body = ui.Get<Panel>("_adminTabBody");
            // EndsWith allows text before the caption; SingleOrDefault gives null while the button
            // is absent, which the Back wait relies on.
            Button Find(string text) => Ui.Controls(body).OfType<Button>().SingleOrDefault(b => b.Text.EndsWith(text));
            await ui.Invoke("ShowModerationHub");
            foreach (string tile in new[] { "Recent Unbans", "Admin Logs", "Current Player Actions" })
            {
                Find(tile).PerformClick();
                await Ui.Until(() => Find("Back") != null, tile + "'s Back button");
                Find("Back").PerformClick();
                // Back has worked only once the hub's prompt is drawn again, and only then is the
                // next tile tried.
                await Ui.UntilText(() => body, "Select ban or player action to continue.");
            }
        });
    }
}
