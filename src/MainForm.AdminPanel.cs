/*
 * Builds the pages of the launcher's main form (game status, online players and the administrator
 * area) by clearing the shared _content container and recreating every control on each visit.
 * Admin views all live inside _adminTabBody, which EnsureAdminContentShell creates; the hub,
 * search, banned-player, unban and log views clear only that body and do nothing if it does not
 * exist yet, so the shell must be built first. Server work goes through ServerAuth with the
 * current player name and session key, and on-screen results come from its Success and Message
 * fields. Badge refreshers return quietly when the session is missing and ignore any exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SAMPLauncher.Core;

namespace SAMPLauncher
{
    public partial class MainForm : Form
    {
        private void EnsureAdminContentShell()
        {
            // Highlights the admin entry in the sidebar before the content area is rebuilt;
            // everything previously shown in _content is discarded by the Clear below.
            SelectNav(_navAdmin);
            _content.Controls.Clear();
            // Both target ids are zeroed so that no player chosen on an earlier page carries into
            // the freshly built admin area.
            _selectedAdminTargetId = 0;
            _currentDetailTargetId = 0;

            Label title = new Label { Text = "Administrator Panel", ForeColor = Color.White, Font = new Font("Segoe UI", 12, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0) };
            Label subtitle = new Label { Text = "Choose an admin tool from the sidebar.", ForeColor = TextSub, AutoSize = true, Location = new Point(0, 28) };
            // This panel is the single container that every admin sub-view clears and refills; it
            // starts 65 pixels down so the title and subtitle above stay visible, and AutoScroll
            // lets taller sub-views scroll inside it.
            _adminTabBody = new Panel { Location = new Point(0, 65), Size = new Size(638, 535), BackColor = Color.Transparent, AutoScroll = true };
            body = _adminTabBody;

            _content.Controls.AddRange(new Control[] { title, subtitle, _adminTabBody });
        }

        private void ShowGamePage()
        {
            // Each visit rebuilds the page from scratch, so the install check and the launch
            // button state reflect the moment the page is opened.
            SelectNav(_navGame);
            _content.Controls.Clear();

            Panel statusCard = RoundedPanel(new Size(638, 76), new Point(10, 0), PanelBg);
            Label statusTitle = new Label { Text = "GTA San Andreas Installation", ForeColor = Color.White, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 18) };
            // The label is kept in _gameStatus so other code can update the status text without
            // rebuilding the card.
            _gameStatus = new Label
            {
                Text = SAMP.IsInstalled() ? "Ready to play! Your GTA San Andreas is properly installed." : "GTA San Andreas / SA-MP could not be detected.",
                ForeColor = TextSub,
                AutoSize = true,
                Location = new Point(24, 42)
            };
            // A green check mark is shown when the installation is found and an orange exclamation
            // mark otherwise, matching the status text above.
            Label statusIcon = new Label { Text = SAMP.IsInstalled() ? "✓" : "!", ForeColor = SAMP.IsInstalled() ? Color.FromArgb(0, 190, 80) : Color.Orange, Font = new Font("Segoe UI", 18, FontStyle.Bold), Location = new Point(590, 22), Size = new Size(30, 30) };
            statusCard.Controls.AddRange(new Control[] { statusTitle, _gameStatus, statusIcon });

            Panel playCard = RoundedPanel(new Size(638, 380), new Point(10, 105), Color.FromArgb(23, 25, 27));
            Label playTitle = new Label { Text = "Game", ForeColor = Color.White, Font = new Font("Segoe UI", 13, FontStyle.Bold), AutoSize = true, Location = new Point(22, 20) };
            Label playSub = new Label { Text = "Launch the game when you are ready.", ForeColor = TextSub, AutoSize = true, Location = new Point(22, 50) };

            _btnLaunch = BlueButton("▷  Launch Game", new Point(465, 316), new Size(150, 50));
            // Launching is only possible when SAMP.IsInstalled() reports true at the time the page
            // is built; otherwise the button stays disabled until the page is shown again.
            _btnLaunch.Enabled = SAMP.IsInstalled();
            _btnLaunch.Click += BtnLaunch_Click;

            playCard.Controls.AddRange(new Control[] { playTitle, playSub, _btnLaunch });
            // Extra controls are added to the play card after the launch button, so they share the
            // same card and coordinate space.
            AddGameCardControls(playCard);
            _content.Controls.AddRange(new Control[] { statusCard, playCard });
        }

        private void ShowPlayersPage(string mode)
        {
            // The mode is stored before the controls are built so that the later player load can
            // filter by it.
            _playersMode = mode;
            SelectNav(_navPlayers);
            _content.Controls.Clear();

            _playersTitle = new Label { Text = "Online Players", ForeColor = Color.White, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0) };
            _playersSubtitle = new Label { Text = "Loading online players...", ForeColor = TextSub, AutoSize = true, Location = new Point(0, 23) };

            // The mode string decides which tab is drawn as active; only "all", "admins" and
            // "friends" match a tab, and any other value leaves none highlighted.
            _tabAll = SmallTabButton("All players", new Point(0, 50), mode == "all");
            _tabAdmins = SmallTabButton("Admins", new Point(98, 50), mode == "admins");
            _tabFriends = SmallTabButton("Friends", new Point(190, 50), mode == "friends");
            // Each tab click rebuilds the whole page with the new mode and then loads the list,
            // because this method only lays out controls and does not fetch players itself.
            _tabAll.Click += async (s, e) => { ShowPlayersPage("all"); await LoadPlayersAsync(); };
            _tabAdmins.Click += async (s, e) => { ShowPlayersPage("admins"); await LoadPlayersAsync(); };
            _tabFriends.Click += async (s, e) => { ShowPlayersPage("friends"); await LoadPlayersAsync(); };

            // The list wraps left to right so player cards fill rows before moving down, and it
            // scrolls once they exceed 500 pixels in height.
            _playersList = new FlowLayoutPanel { Location = new Point(0, 94), Size = new Size(638, 500), AutoScroll = true, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            _content.Controls.AddRange(new Control[] { _playersTitle, _playersSubtitle, _tabAll, _tabAdmins, _tabFriends, _playersList });
        }

        private void ShowAdminPage()
        {
            // The order matters: the sidebar submenu is shown, then the shell creates
            // _adminTabBody, and only then can the landing view fill it; called in another order,
            // the landing would return early.
            SetAdminSubMenuVisible(true);
            EnsureAdminContentShell();
            ShowAdminHubLanding();
        }

        private void ShowAdminHubLanding()
        {
            // The landing view needs the shell's body panel; without it there is nowhere to draw,
            // so the call is ignored.
            if (_adminTabBody == null)
                return;

            _adminTabBody.Controls.Clear();
            Panel landing = new Panel { Location = new Point(0, 0), Size = new Size(638, 505), BackColor = Color.Transparent };

            Label title = new Label { Text = "About", ForeColor = Color.White, Font = new Font("Segoe UI", 14, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0) };
            Label sub = new Label { Text = "Server moderation overview", ForeColor = TextSub, AutoSize = true, Location = new Point(0, 30) };

            // The 433-pixel width fits two stat cards per row, so the six cards below form three
            // rows if each card is around 200 pixels wide.
            FlowLayoutPanel cards = new FlowLayoutPanel { Location = new Point(0, 62), Size = new Size(433, 265), BackColor = Color.Transparent, AutoScroll = false, WrapContents = true, FlowDirection = FlowDirection.LeftToRight };
            Panel cardPlayers = StatCard("Players", "Loading...", "Online / launcher status");
            Panel cardMod = StatCard("Moderation", "Loading...", "Bans, flags, unbans");
            Panel cardSec = StatCard("Security", "Loading...", "Modules / processes / folder scans");
            Panel cardEvidence = StatCard("Evidence", "Loading...", "Screenshots & uploads");
            Panel cardStaff = StatCard("Staff", "Loading...", "Admins / helpers");
            Panel cardRisk = StatCard("Risk", "Loading...", "Critical / high alerts");
            cards.Controls.AddRange(new Control[] { cardPlayers, cardMod, cardSec, cardEvidence, cardStaff, cardRisk });

            Label recentTitle = new Label { Text = "Recent Activity", ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), AutoSize = true, Location = new Point(0, 345) };
            FlowLayoutPanel recentList = new FlowLayoutPanel { Location = new Point(0, 372), Size = new Size(433, 120), AutoScroll = true, BackColor = Color.Transparent, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            // The recent-activity list starts with a placeholder label that stays until the
            // dashboard loader changes the list.
            recentList.Controls.Add(new Label { Text = "Loading latest admin activity...", ForeColor = TextSub, AutoSize = true });

            landing.Controls.AddRange(new Control[] { title, sub, cards, recentTitle, recentList });
            _adminTabBody.Controls.Add(landing);

            // The dashboard load is started without being awaited, so the landing appears at once
            // with "Loading..." values and the loader fills the passed cards and list when the
            // server answers.
            _ = LoadAdminAboutDashboardAsync(cardPlayers, cardMod, cardSec, cardEvidence, cardStaff, cardRisk, recentList);
        }

        private void SelectAdminTab(Button active)
        {
        }

        private void ShowAdminSearchTab()
        {
            // Like the other admin sub-views, this one needs the shell's body panel and is skipped
            // if it has not been created.
            if (_adminTabBody == null)
                return;

            _adminTabBody.Controls.Clear();
            // Opening the search view clears any previously selected or displayed target so the
            // detail button starts with no target.
            _selectedAdminTargetId = 0;
            _currentDetailTargetId = 0;

            Button backToHub = new Button { Text = "← Admin Hub", ForeColor = TextSub, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, AutoSize = true, Location = new Point(0, 0), Cursor = Cursors.Hand };
            backToHub.FlatAppearance.BorderSize = 0;
            // Returning to the hub rebuilds the landing view, which starts a new dashboard load
            // each time.
            backToHub.Click += (s, e) => ShowAdminHubLanding();

            Panel card = RoundedPanel(new Size(638, 485), new Point(0, 32), PanelBg);
            Label lblPlayer = new Label { Text = "Online player", ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 20) };
            // DropDownList style means the admin can only pick an entry from the list and cannot
            // type a free name here; typed names go through the search box below.
            _adminPlayerCombo = new ComboBox { Location = new Point(24, 48), Size = new Size(360, 30), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White };
            _btnViewDetail = BlueButton("View Detail", new Point(404, 46), new Size(170, 34));
            _btnViewDetail.Click += async (s, e) => await ViewSelectedPlayerDetailAsync();

            Label orLabel = new Label { Text = "OR", ForeColor = TextSub, Font = new Font("Segoe UI", 9, FontStyle.Bold), AutoSize = true, Location = new Point(24, 92) };
            Label searchLabel = new Label { Text = "Search character by name", ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 122) };
            _txtAdminSearch = new TextBox { Location = new Point(24, 152), Size = new Size(360, 28), BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10) };
            _txtAdminSearch.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // The Enter keystroke is marked as handled so it is not passed on to the text
                    // box, and the search runs as if the Search button had been clicked.
                    e.SuppressKeyPress = true;
                    await SearchAdminPlayerAsync();
                }
            };

            _btnSearchPlayer = BlueButton("Search", new Point(404, 150), new Size(170, 34));
            _btnSearchPlayer.Click += async (s, e) => await SearchAdminPlayerAsync();

            // A fixed-size label is used instead of AutoSize so longer status messages stay within
            // the 560-pixel width of the card.
            _adminStatus = new Label { Text = "Choose a player or search by name.", ForeColor = TextSub, Size = new Size(560, 28), Location = new Point(24, 194) };

            Label recentSearchesTitle = new Label { Text = "Recent Searches", ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), AutoSize = true, Location = new Point(24, 230) };
            _recentSearchesPanel = new FlowLayoutPanel { Location = new Point(24, 260), Size = new Size(560, 205), BackColor = Color.Transparent, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            // The recent-searches panel starts with a placeholder label, and its TopDown,
            // non-wrapping layout stacks entries vertically with scrolling.
            _recentSearchesPanel.Controls.Add(new Label { Text = "Loading recent searches...", ForeColor = TextSub, AutoSize = true });

            card.Controls.AddRange(new Control[] { lblPlayer, _adminPlayerCombo, _btnViewDetail, orLabel, searchLabel, _txtAdminSearch, _btnSearchPlayer, _adminStatus, recentSearchesTitle, _recentSearchesPanel });
            _adminTabBody.Controls.AddRange(new Control[] { backToHub, card });
        }

        private async Task RefreshAdminHubBadgesAsync()
        {
            // The two badges are refreshed one after the other, risk first; each refresh checks
            // its own preconditions and swallows its own errors, so a failure in one never stops
            // the other.
            await RefreshRiskNotificationBadgeAsync();
            await RefreshAdminLogsBadgeAsync();
        }

        private async Task RefreshAdminLogsBadgeAsync()
        {
            // Nothing is requested unless the logs tab button exists and a player name and session
            // key are present.
            if (_adminTabLogs == null || string.IsNullOrEmpty(_currentPlayer) || string.IsNullOrEmpty(_sessionKey))
                return;

            try
            {
                CountResponse count = await ServerAuth.GetAdminLogUnreadCountAsync(_currentPlayer, _sessionKey);
                if (count.Success)
                {
                    // The count decides both text and size: a count of 3 gives "Admin Logs (3
                    // new)" in 8.5-point bold, while 0 restores "Admin Logs" at 9.5 points.
                    _adminTabLogs.Text = count.Count > 0 ? $"Admin Logs ({count.Count} new)" : "Admin Logs";
                    _adminTabLogs.Font = new Font("Segoe UI", count.Count > 0 ? 8.5f : 9.5f, FontStyle.Bold);
                }
            }
            catch
            {
            }
        }

        private async Task RefreshRiskNotificationBadgeAsync()
        {
            if (_adminTabRisk == null || string.IsNullOrEmpty(_currentPlayer) || string.IsNullOrEmpty(_sessionKey))
                return;

            try
            {
                RiskNotificationsResponse response = await ServerAuth.GetRiskNotificationsAsync(_currentPlayer, _sessionKey);
                // The label shows the number of risk entries returned, for example two entries
                // give "Risk Notifications (2)"; an unsuccessful response leaves the current text
                // unchanged.
                if (response.Success)
                    _adminTabRisk.Text = response.Risks.Count > 0 ? $"Risk Notifications ({response.Risks.Count})" : "Risk Notifications";
            }
            catch
            {
            }
        }

        private void ShowBannedPlayerDetailPage(BannedPlayerItem p)
        {
            // Like the other admin sub-views, this page is drawn into the shell's body panel and
            // does nothing if that panel is missing.
            if (_adminTabBody == null)
                return;

            _adminTabBody.Controls.Clear();

            Panel card = RoundedPanel(new Size(638, 485), new Point(0, 0), PanelBg);

            Label title = new Label { Text = p.PlayerName, ForeColor = Color.White, Font = new Font("Segoe UI", 14, FontStyle.Bold), AutoSize = true, Location = new Point(24, 18) };
            Label banned = new Label { Text = "⛔ BANNED", ForeColor = Color.FromArgb(255, 95, 95), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 52) };

            Button back = new Button { Text = "← Back to Banned Players", ForeColor = TextSub, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, AutoSize = true, Location = new Point(22, 438), Cursor = Cursors.Hand };
            back.FlatAppearance.BorderSize = 0;
            // Going back reloads the banned players list from the server instead of restoring the
            // previous controls.
            back.Click += async (s, e) => await ShowBannedPlayersTabAsync();

            Panel info = RoundedPanel(new Size(590, 270), new Point(24, 92), PanelBg2);
            // The row cursor starts 18 pixels from the top of the info panel, and each
            // AddDetailRow call places its row at y and moves y down through the ref parameter.
            int y = 18;
            AddDetailRow(info, "Reason", p.BanReason, ref y);
            AddDetailRow(info, "Banned By", p.WhoBannedMe, ref y);
            AddDetailRow(info, "Banned At", p.WhenBanned, ref y);
            AddDetailRow(info, "Last IP", p.Ip, ref y);
            AddDetailRow(info, "Last Online", p.LastOnline, ref y);
            // The panel is resized to fit the rows plus a 20-pixel margin but never below 210
            // pixels; for example, if the rows end at y = 160 the height is 210, and if they end
            // at y = 250 it becomes 270.
            info.Height = Math.Max(210, y + 20);

            Button unban = BlueButton("Unban Player", new Point(24, 382), new Size(150, 34));
            // Passing ShowBannedPlayersTabAsync as the callback returns the admin to the banned list
            // after a successful unban.
            unban.Click += async (s, e) => await ShowUnbanDialogAsync(p, ShowBannedPlayersTabAsync);

            Button profile = BlueButton("Open Player Profile", new Point(184, 382), new Size(170, 34));
            // The profile is opened by the banned record's Id, replacing this page with the full
            // player detail view.
            profile.Click += async (s, e) => await ShowPlayerDetailPage(p.Id);

            card.Controls.AddRange(new Control[] { title, banned, info, unban, profile, back });
            _adminTabBody.Controls.Add(card);
        }

        private async Task ShowUnbanDialogAsync(BannedPlayerItem player, Func<Task>? afterSuccess = null)
        {
            using Form dialog = new Form();
            dialog.Text = "Unban Player";
            dialog.Size = new Size(430, 300);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.BackColor = PanelBg;
            dialog.Font = new Font("Segoe UI", 9f);

            Label title = new Label { Text = "Unban " + player.PlayerName + "?", ForeColor = Color.White, Font = new Font("Segoe UI", 12, FontStyle.Bold), AutoSize = true, Location = new Point(20, 18) };
            Label info = new Label { Text = "Add a reason for the audit log. This helps other admins understand why the ban was removed.", ForeColor = TextSub, Size = new Size(370, 42), Location = new Point(20, 52) };
            Label reasonLabel = new Label { Text = "Unban reason", ForeColor = Color.White, Font = new Font("Segoe UI", 9, FontStyle.Bold), AutoSize = true, Location = new Point(20, 108) };
            TextBox reason = new TextBox { Location = new Point(20, 132), Size = new Size(370, 70), Multiline = true, BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10) };

            Button cancel = new Button { Text = "Cancel", Location = new Point(195, 218), Size = new Size(90, 32), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 57, 60), ForeColor = Color.White };
            Button confirm = new Button { Text = "Unban", Location = new Point(300, 218), Size = new Size(90, 32), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = Color.White };
            cancel.FlatAppearance.BorderSize = 0;
            confirm.FlatAppearance.BorderSize = 0;

            dialog.Controls.AddRange(new Control[] { title, info, reasonLabel, reason, cancel, confirm });
            // Because the reason box is multiline but does not accept Return, Enter triggers the
            // Unban button and Escape triggers Cancel.
            dialog.AcceptButton = confirm;
            dialog.CancelButton = cancel;

            // Any result other than OK, including closing the window, stops here without
            // contacting the server.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            string unbanReason = reason.Text.Trim();
            // The reason is trimmed and must keep at least three characters; for example "ok "
            // trims to "ok", length 2, so the warning is shown and the admin has to open the
            // dialog again.
            if (unbanReason.Length < 3)
            {
                MessageBox.Show("Please add a short reason before unbanning.", "Unban Player", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A missing player name or session key is sent as an empty string instead of null.
            BasicResponse result = await ServerAuth.UnbanPlayerAsync(_currentPlayer ?? "", _sessionKey ?? "", player.Id, unbanReason);
            // The server's message is shown when present; otherwise a default text is chosen from
            // Success, and the icon is informational on success and a warning on failure.
            MessageBox.Show(result.Message ?? (result.Success ? "Player unbanned." : "Failed to unban player."), "Unban Player", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            // The follow-up callback, such as reloading the banned list, runs only after a
            // successful unban and is awaited so the caller sees the refreshed view.
            if (result.Success && afterSuccess != null)
                await afterSuccess();
        }

        private async Task ShowAdminLogsTabAsync()
        {
            // The logs view also depends on the shell's body panel and is skipped if it is
            // missing.
            if (_adminTabBody == null)
                return;

            _adminTabBody.Controls.Clear();

            Button backToHub = new Button { Text = "← Admin Hub", ForeColor = TextSub, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, AutoSize = true, Location = new Point(0, 0), Cursor = Cursors.Hand };
            backToHub.FlatAppearance.BorderSize = 0;
            backToHub.Click += (s, e) => ShowAdminHubLanding();

            Panel card = RoundedPanel(new Size(638, 485), new Point(0, 32), PanelBg);
            Label title = new Label { Text = "Admin Logs", ForeColor = Color.White, Font = new Font("Segoe UI", 13, FontStyle.Bold), AutoSize = true, Location = new Point(24, 18) };
            Label sub = new Label { Text = "Compact audit trail for visits, bans, flags, screenshots, references and security actions.", ForeColor = TextSub, AutoSize = true, Location = new Point(24, 48) };
            // The clear button is placed in the card's top-right corner at the title's height and
            // gets its handler after all controls are added.
            Button clearLogs = BlueButton("Clear Logs", new Point(500, 18), new Size(105, 30));
            // The filter bar is passed to LoadAdminLogsAsync together with the list, which fills
            // it; its single non-wrapping row keeps all filter controls on one line.
            FlowLayoutPanel filterBar = new FlowLayoutPanel
            {
                Location = new Point(24, 78),
                Size = new Size(590, 34),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            FlowLayoutPanel listPanel = new FlowLayoutPanel { Location = new Point(24, 120), Size = new Size(590, 340), AutoScroll = true, BackColor = Color.Transparent, FlowDirection = FlowDirection.TopDown, WrapContents = false };

            card.Controls.AddRange(new Control[] { title, sub, clearLogs, filterBar, listPanel });
            _adminTabBody.Controls.AddRange(new Control[] { backToHub, card });
            // The filter value is captured by the clear handler below, so reloading after a clear
            // uses the same value as the first load.
            string currentFilter = "all";
            clearLogs.Click += async (s, e) =>
            {
                // The clear is confirmed first because it deletes the whole audit history;
                // anything other than OK leaves the logs as they are.
                DialogResult confirm = MessageBox.Show("Are you sure you want to clear all admin logs?\n\nThis will delete the entire audit history.", "Clear Admin Logs", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (confirm != DialogResult.OK)
                    return;

                clearLogs.Text = "Clearing...";
                // The button is disabled and relabelled while the request runs so a second click
                // cannot send another clear request.
                clearLogs.Enabled = false;
                BasicResponse response = await ServerAuth.ClearAdminLogsAsync(_currentPlayer ?? "", _sessionKey ?? "");
                MessageBox.Show(response.Message ?? (response.Success ? "Admin logs cleared." : "Failed to clear admin logs."), "Clear Admin Logs", MessageBoxButtons.OK, response.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                clearLogs.Text = "Clear Logs";
                clearLogs.Enabled = true;
                // The list and filter bar are reloaded only when the server reports success; after
                // a failure the previous entries stay on screen.
                if (response.Success)
                    await LoadAdminLogsAsync(listPanel, filterBar, currentFilter);
            };
            // The first load is awaited after the controls are in place, so the task returned by
            // this method completes only once the initial log list has been loaded.
            await LoadAdminLogsAsync(listPanel, filterBar, currentFilter);
        }
    }
}
