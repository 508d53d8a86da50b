/*
 * Builds the admin hub's screens and player lookup. The banned-players, recent-unbans and
 * risk-notification tabs each clear the shared _adminTabBody and build a card. Each then calls a
 * ServerAuth method with _currentPlayer and _sessionKey, using empty strings when they are null.
 * The result fills a FlowLayoutPanel with an error label, an empty-state label or one row per
 * item. Name search, recent searches and the online-player combo report progress through
 * _adminStatus and end in ShowPlayerDetailPage. The combo's "Id | Name" item text, written by
 * LoadAdminPlayersAsync, is the format GetSelectedAdminPlayerId parses back into an id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SAMPLauncher.Core;

namespace SAMPLauncher
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a modal text prompt and returns its trimmed text on Confirm. Cancel, Esc and
        /// closing the window all give "", so callers treat a blank answer as "cancelled". Example:
        /// typing "  spam appeal " and confirming returns "spam appeal".
        /// </summary>
        private string PromptText(string title, string label, string value = "")
        {
            // The using declaration disposes the dialog and its child controls when the method
            // exits. The return expression reads txt.Text before that happens.
            using var f = new Form();
            f.Text = title;
            f.Size = new Size(420, 205);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.BackColor = PanelBg;

            var lbl = new Label { Text = label, ForeColor = Color.White, AutoSize = true, Location = new Point(18, 18) };
            var txt = new TextBox { Text = value, Location = new Point(18, 45), Size = new Size(365, 58), Multiline = true, BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(195, 120), Size = new Size(85, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 57, 60), ForeColor = Color.White };
            var ok = new Button { Text = "Confirm", DialogResult = DialogResult.OK, Location = new Point(298, 120), Size = new Size(85, 30), FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = Color.White };
            cancel.FlatAppearance.BorderSize = 0; ok.FlatAppearance.BorderSize = 0;
            f.Controls.AddRange(new Control[] { lbl, txt, cancel, ok });
            // These map Enter to Confirm and Esc to Cancel. The text box is multiline but leaves
            // AcceptsReturn at false, so Enter still reaches the accept button.
            f.AcceptButton = ok; f.CancelButton = cancel;
            // Each button's DialogResult closes the dialog by itself, so no Click handlers are
            // needed.
            return f.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : "";
        }



        /// <summary>
        /// Builds one 560x58 row for an unban entry, with the name in green, the date
        /// right-aligned, the admin line and a View button. The click lambda captures this row's
        /// item, so each View opens its own entry's details.
        /// </summary>
        private Panel RecentUnbanRow(RecentUnbanItem item)
        {
            var row = new Panel { Size = new Size(560, 58), BackColor = Color.FromArgb(35, 37, 39), Margin = new Padding(0, 0, 0, 7) };
            var name = new Label { Text = item.TargetName, ForeColor = Color.LimeGreen, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold), Location = new Point(12, 7), Size = new Size(210, 18), AutoEllipsis = true };
            var date = new Label { Text = item.CreatedAt, ForeColor = TextSub, Font = new Font("Segoe UI", 8.2f), Location = new Point(375, 7), Size = new Size(105, 18), TextAlign = ContentAlignment.TopRight };
            var admin = new Label { Text = "Unbanned by " + item.AdminName, ForeColor = Color.White, Location = new Point(12, 30), Size = new Size(350, 18), AutoEllipsis = true };
            var view = BlueButton("View", new Point(490, 15), new Size(58, 28));
            view.Click += (_, _) => ShowRecentUnbanDetail(item);
            row.Controls.AddRange(new Control[] { name, date, admin, view });
            return row;
        }

        /// <summary>
        /// Shows a modal detail card for one unban entry. The form is disposed by the using
        /// declaration once ShowDialog returns.
        /// </summary>
        private void ShowRecentUnbanDetail(RecentUnbanItem item)
        {
            using var f = new Form();
            f.Text = "Recent Unban Detail";
            f.Size = new Size(480, 340);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.BackColor = Bg;

            var title = new Label { Text = item.TargetName, ForeColor = Color.White, Font = new Font("Segoe UI", 14f, FontStyle.Bold), AutoSize = true, Location = new Point(22, 18) };
            var subtitle = new Label { Text = "RECENTLY UNBANNED", ForeColor = Color.LimeGreen, Font = new Font("Segoe UI", 9f, FontStyle.Bold), AutoSize = true, Location = new Point(22, 52) };

            var card = RoundedPanel(new Size(420, 190), new Point(22, 86), PanelBg2);
            // AddDetailRow takes y by ref and moves it down after each row. Player, Unbanned By,
            // Date and Reason therefore stack in call order inside the card.
            int y = 18;
            AddDetailRow(card, "Player", item.TargetName, ref y);
            AddDetailRow(card, "Unbanned By", item.AdminName, ref y);
            AddDetailRow(card, "Date", item.CreatedAt, ref y);
            AddDetailRow(card, "Reason", item.Details, ref y);

            var close = BlueButton("Close", new Point(342, 288), new Size(100, 30));
            // Close has no DialogResult of its own. Calling f.Close ends ShowDialog and returns
            // control to the caller.
            close.Click += (_, _) => f.Close();

            f.Controls.AddRange(new Control[] { title, subtitle, card, close });
            f.ShowDialog(this);
        }

        /// <summary>
        /// Rebuilds the admin tab area as the banned-players view and then performs the first load.
        /// It does nothing when _adminTabBody has not been created.
        /// </summary>
        private async Task ShowBannedPlayersTabAsync()
        {
            if (_adminTabBody == null)
                return;

            // Clear only detaches the previous tab's controls; it does not dispose them.
            _adminTabBody.Controls.Clear();

            var back = new Button { Text = "← Admin Hub", ForeColor = TextSub, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, AutoSize = true, Location = new Point(0, 0), Cursor = Cursors.Hand };
            back.FlatAppearance.BorderSize = 0;
            back.Click += (_, _) => ShowAdminHubLanding();

            var card = RoundedPanel(new Size(638, 485), new Point(0, 32), PanelBg);

            var title = new Label
            {
                Text = "Banned Players",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(24, 18)
            };

            var search = new TextBox
            {
                Location = new Point(24, 55),
                Size = new Size(345, 28),
                BackColor = Color.FromArgb(20, 22, 24),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10f)
            };

            // The search button is kept in a field and replaced every time this tab is rebuilt.
            // The field therefore points at the newest tab's button.
            _btnBannedSearch = BlueButton("Search", new Point(384, 53), new Size(100, 32));
            var refresh = BlueButton("Refresh", new Point(492, 53), new Size(95, 32));
            var recentUnbans = BlueButton("Recent Unbans", new Point(460, 14), new Size(127, 30));
            // Opening Recent Unbans replaces this whole tab body, including the list that LoadBans
            // fills.
            recentUnbans.Click += async (_, _) => await ShowRecentUnbansTabAsync();

            var listTitle = new Label
            {
                Text = "Active Bans",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(24, 98)
            };

            var list = new FlowLayoutPanel
            {
                Location = new Point(24, 122),
                Size = new Size(590, 340),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };

            card.Controls.AddRange(new Control[] { title, recentUnbans, search, _btnBannedSearch!, refresh, listTitle, list });
            _adminTabBody.Controls.AddRange(new Control[] { back, card });

            // LoadBans captures this tab's search box and list. Search, Refresh, Enter and a
            // successful unban all reload through it, and each load empties the list once its
            // answer is in, so loads that overlap never add their rows twice.
            async Task LoadBans()
            {
                // The search text is trimmed on each load. An empty box is still sent, and the
                // server's answer decides what that means.
                var result = await ServerAuth.GetBannedPlayersAsync(
                    _currentPlayer ?? "",
                    _sessionKey ?? "",
                    search.Text.Trim());

                ClearAndDispose(list);

                // On failure the server's message is shown in red, or a fixed fallback when the
                // message is null. No rows are drawn.
                if (!result.Success)
                {
                    list.Controls.Add(new Label
                    {
                        Text = result.Message ?? "Unable to load banned players.",
                        ForeColor = Color.FromArgb(255, 95, 95),
                        AutoSize = true
                    });

                    return;
                }

                // A successful answer with no players gets an explicit empty-state label, so the
                // list never looks blank by mistake.
                if (result.Players.Count == 0)
                {
                    list.Controls.Add(new Label
                    {
                        Text = "No active banned players.",
                        ForeColor = TextSub,
                        AutoSize = true
                    });

                    return;
                }

                // Each player gets a 560x58 row with the name in salmon, the ban date
                // right-aligned, the banning admin and an Unban button. Each row's handlers
                // capture that row's item.
                foreach (var item in result.Players)
                {
                    var row = new Panel
                    {
                        Size = new Size(560, 58),
                        BackColor = Color.FromArgb(35, 37, 39),
                        Margin = new Padding(0, 0, 0, 7)
                    };

                    var name = new Label
                    {
                        Text = item.PlayerName,
                        ForeColor = Color.Salmon,
                        Font = new Font("Segoe UI", 9.2f, FontStyle.Bold),
                        Location = new Point(12, 7),
                        Size = new Size(210, 18),
                        AutoEllipsis = true
                    };

                    var date = new Label
                    {
                        Text = item.WhenBanned,
                        ForeColor = TextSub,
                        Font = new Font("Segoe UI", 8.2f),
                        Location = new Point(375, 7),
                        Size = new Size(105, 18),
                        TextAlign = ContentAlignment.MiddleRight
                    };

                    var reason = new Label
                    {
                        Text = $"Banned by {item.WhoBannedMe}",
                        ForeColor = Color.White,
                        Location = new Point(12, 30),
                        Size = new Size(350, 18),
                        AutoEllipsis = true
                    };

                    var unban = BlueButton("Unban", new Point(482, 15), new Size(66, 28));
                    // The unban flow asks for a reason first. A blank or cancelled prompt stops
                    // before any server call is made.
                    unban.Click += async (_, _) =>
                    {
                        var reason = PromptText("Unban Player", "Why are you unbanning?");
                        if (string.IsNullOrWhiteSpace(reason)) return;
                        // The button stays disabled while the request is pending, which blocks
                        // repeat clicks from sending duplicate unbans. It is re-enabled whether
                        // the call succeeds or fails.
                        unban.Enabled = false;
                        var done = await ServerAuth.UnbanPlayerAsync(_currentPlayer ?? "", _sessionKey ?? "", item.PlayerName, reason);
                        unban.Enabled = true;
                        if (!done.Success)
                        {
                            MessageBox.Show(done.Message ?? "Unable to unban player.", "Harbor Realm");
                            return;
                        }
                        MessageBox.Show(done.Message ?? "Player unbanned.", "Harbor Realm");
                        // After a successful unban, the list is reloaded from the server. That
                        // reload disposes this row along with its button.
                        await LoadBans();
                    };

                    row.Controls.AddRange(new Control[] { name, date, reason, unban });
                    list.Controls.Add(row);
                }
            }

            _btnBannedSearch.Click += async (_, _) => await LoadBans();
            refresh.Click += async (_, _) => await LoadBans();
            // Pressing Enter in the search box runs the same reload as the Search button.
            search.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress stops the Enter key from being passed on to the text box
                    // after it has started the search.
                    e.SuppressKeyPress = true;
                    await LoadBans();
                }
            };

            // The first load is awaited, so callers of this method resume only after the list has
            // been filled.
            await LoadBans();
        }

        /// <summary>
        /// This builds the recent-unbans tab. The actual list fill is left to
        /// LoadRecentUnbansAsync, which runs once on open and again on each Refresh.
        /// </summary>
        private async Task ShowRecentUnbansTabAsync()
        {
            if (_adminTabBody == null) return;
            _adminTabBody.Controls.Clear();
            var back = new Button { Text = "← Admin Hub", ForeColor = TextSub, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, AutoSize = true, Location = new Point(0,0), Cursor = Cursors.Hand };
            back.FlatAppearance.BorderSize = 0; back.Click += (_, _) => ShowAdminHubLanding();
            var card = RoundedPanel(new Size(638, 485), new Point(0, 32), PanelBg);
            var title = new Label { Text = "Recent Unbans", ForeColor = Color.White, Font = new Font("Segoe UI", 13f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 18) };
            var mini = new Label { Text = "Players recently unbanned by admins.", ForeColor = TextSub, AutoSize = true, Location = new Point(24, 48) };
            var refresh = BlueButton("Refresh", new Point(500, 18), new Size(95, 32));
            var list = new FlowLayoutPanel { Location = new Point(24, 84), Size = new Size(590, 380), BackColor = Color.Transparent, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            card.Controls.AddRange(new Control[] { title, mini, refresh, list });
            _adminTabBody.Controls.AddRange(new Control[] { back, card });
            // Refresh reloads the same list panel that the first load below fills.
            refresh.Click += async (_, _) => await LoadRecentUnbansAsync(list);
            await LoadRecentUnbansAsync(list);
        }

        /// <summary>
        /// Rebuilds the admin tab area as the risk-notification view. A loading label shows while
        /// the server call runs, and the label is replaced when the answer arrives.
        /// </summary>
        private async Task ShowRiskNotificationsTabAsync()
        {
            if (_adminTabBody == null) return;

            _adminTabBody.Controls.Clear();

            var back = new Button
            {
                Text = "← Admin Hub",
                ForeColor = TextSub,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                Location = new Point(0, 0),
                Cursor = Cursors.Hand
            };
            back.FlatAppearance.BorderSize = 0;
            back.Click += (_, _) => ShowAdminHubLanding();

            var card = RoundedPanel(new Size(638, 485), new Point(0, 32), PanelBg);

            var title = new Label
            {
                Text = "Risk Notifications",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(24, 20)
            };

            var list = new FlowLayoutPanel
            {
                Location = new Point(24, 60),
                Size = new Size(590, 400),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };

            card.Controls.AddRange(new Control[] { title, list });
            _adminTabBody.Controls.AddRange(new Control[] { back, card });

            list.Controls.Add(new Label
            {
                Text = "Loading risk notifications...",
                ForeColor = TextSub,
                AutoSize = true
            });

            var result = await ServerAuth.GetRiskNotificationsAsync(_currentPlayer ?? "", _sessionKey ?? "");

            // The count falls back to 0 when the request fails. The title and the hub's risk tab
            // button, if it exists, both show the same number. Example: 3 risks gives "Risk
            // Notifications (3)".
            var count = result.Success ? result.Risks.Count : 0;
            title.Text = $"Risk Notifications ({count})";
            if (_adminTabRisk != null)
                _adminTabRisk.Text = $"Risk Notifications ({count})";

            // This removes the loading label before the results are drawn. Controls.Clear detaches
            // it without disposing it.
            list.Controls.Clear();

            if (!result.Success)
            {
                list.Controls.Add(new Label
                {
                    Text = result.Message ?? "Unable to load risk notifications.",
                    ForeColor = Color.FromArgb(255, 95, 95),
                    AutoSize = true
                });
                return;
            }

            if (result.Risks.Count == 0)
            {
                list.Controls.Add(new Label
                {
                    Text = "No high risk notifications.",
                    ForeColor = TextSub,
                    AutoSize = true
                });
                return;
            }

            foreach (var item in result.Risks)
            {
                var row = new Panel
                {
                    Size = new Size(560, 72),
                    BackColor = Color.FromArgb(42, 44, 46),
                    Margin = new Padding(0, 0, 0, 8)
                };

                // Risk levels CRITICAL and HIGH are drawn in red, compared without regard to case,
                // so "high" also counts. Any other value, such as "MEDIUM", is drawn in orange.
                var color = item.Risk.Equals("CRITICAL", StringComparison.OrdinalIgnoreCase) ||
                            item.Risk.Equals("HIGH", StringComparison.OrdinalIgnoreCase)
                    ? Color.FromArgb(255, 95, 95)
                    : Color.Orange;

                // A three-line label holds name, risk and check type, then admin and completion
                // time, then the summary. AutoEllipsis trims text that overflows the 58-pixel
                // height.
                var info = new Label
                {
                    Text = $"{item.PlayerName} | {item.Risk} | {item.CheckType}\nBy: {item.AdminName} | {item.CompletedAt}\n{item.Summary}",
                    ForeColor = color,
                    Location = new Point(10, 8),
                    Size = new Size(455, 58),
                    AutoEllipsis = true
                };

                var view = BlueButton("View", new Point(480, 22), new Size(60, 28));
                // Each View button opens the security result by the ResultId captured from its own
                // row.
                view.Click += async (_, _) => await ViewSecurityResultAsync(item.ResultId);

                row.Controls.AddRange(new Control[] { info, view });
                list.Controls.Add(row);
            }
        }



        /// <summary>
        /// Reads the admin search box and runs a name search. A missing box gives "", which
        /// produces the "Enter a character name first" message.
        /// </summary>
        private async Task SearchAdminPlayerAsync()
        {
            var searchName = _txtAdminSearch?.Text.Trim() ?? "";
            await SearchAdminPlayerByNameAsync(searchName);
        }

        /// <summary>
        /// The search runs in this order: validate the name, disable the search button during the
        /// lookup, and require a positive Id. Then it stores the target, refreshes recent searches,
        /// fetches the detail and opens the detail page. Any failure stops at a status message.
        /// </summary>
        private async Task SearchAdminPlayerByNameAsync(string searchName)
        {
            if (string.IsNullOrWhiteSpace(searchName))
            {
                // _adminStatus is assumed to exist whenever a search can be started, so it is
                // dereferenced without a check.
                _adminStatus!.Text = "Enter a character name first.";
                return;
            }

            if (_btnSearchPlayer != null)
                _btnSearchPlayer.Enabled = false;

            _adminStatus!.Text = "Searching character...";

            var result = await ServerAuth.SearchPlayerAsync(
                _currentPlayer ?? "",
                _sessionKey ?? "",
                searchName.Trim());

            if (_btnSearchPlayer != null)
                _btnSearchPlayer.Enabled = true;

            // An Id of zero or less is treated as "not found" even when Success is true.
            if (!result.Success || result.Id <= 0)
            {
                _adminStatus.Text = result.Message ?? "Character not found.";
                return;
            }

            // The found player's id is kept in _selectedAdminTargetId before the detail is loaded.
            _selectedAdminTargetId = result.Id;
            _adminStatus.Text = "Found " + result.PlayerName + ". Loading detail...";
            // The recent-searches reload is awaited here, so the detail request starts only after
            // that panel has been rebuilt.
            await LoadRecentSearchesAsync();

            var detail = await ServerAuth.GetPlayerDetailAsync(
                _currentPlayer ?? "",
                _sessionKey ?? "",
                result.Id);

            if (!detail.Success)
            {
                _adminStatus.Text = detail.Message ?? "Unable to load player detail.";
                return;
            }

            ShowPlayerDetailPage(detail);
        }


        /// <summary>
        /// Rebuilds the recent-searches panel from the server.
        /// </summary>
        private async Task LoadRecentSearchesAsync()
        {
            // The panel is checked both before and after the await. It can be disposed while the
            // request is pending, for example when another tab replaces the hub.
            if (_recentSearchesPanel == null || _recentSearchesPanel.IsDisposed)
                return;

            var result = await ServerAuth.GetRecentSearchesAsync(
                _currentPlayer ?? "",
                _sessionKey ?? "");

            if (_recentSearchesPanel == null || _recentSearchesPanel.IsDisposed)
                return;

            _recentSearchesPanel.Controls.Clear();

            if (!result.Success)
            {
                _recentSearchesPanel.Controls.Add(new Label
                {
                    Text = result.Message ?? "Unable to load recent searches.",
                    ForeColor = Color.FromArgb(255, 95, 95),
                    AutoSize = true
                });

                return;
            }

            if (result.Searches.Count == 0)
            {
                _recentSearchesPanel.Controls.Add(new Label
                {
                    Text = "No recent searches yet.",
                    ForeColor = TextSub,
                    AutoSize = true
                });

                return;
            }

            foreach (var item in result.Searches)
            {
                // Tag holds the target name on the row and on both labels. The shared click
                // handler can then read the name from whichever control was clicked.
                var row = new Panel
                {
                    Size = new Size(530, 54),
                    BackColor = Color.FromArgb(38, 40, 42),
                    Margin = new Padding(0, 0, 0, 8),
                    Cursor = Cursors.Hand,
                    Tag = item.TargetName
                };

                var name = new Label
                {
                    Text = "🕒  " + item.TargetName,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Location = new Point(12, 7),
                    Size = new Size(490, 20),
                    AutoEllipsis = true,
                    Cursor = Cursors.Hand,
                    Tag = item.TargetName
                };

                // A blank admin name is shown as "Unknown". A name that matches the current
                // player, ignoring case, is shown as "You".
                var adminDisplayName =
                    string.IsNullOrWhiteSpace(item.AdminName)
                        ? "Unknown"
                        : item.AdminName;

                if (adminDisplayName.Equals(_currentPlayer ?? "", StringComparison.OrdinalIgnoreCase))
                    adminDisplayName = "You";

                var meta = new Label
                {
                    Text = "   by " + adminDisplayName + " • " + FormatRelativeTime(item.CreatedAt),
                    ForeColor = TextSub,
                    Font = new Font("Segoe UI", 8.5f),
                    Location = new Point(12, 28),
                    Size = new Size(490, 20),
                    AutoEllipsis = true,
                    Cursor = Cursors.Hand,
                    Tag = item.TargetName
                };

                // Clicking an entry copies its name into the search box and repeats the search.
                // That search reloads this panel again on success.
                EventHandler? rowClick = async (s, e) =>
                {
                    var selected = (s as Control)?.Tag?.ToString() ?? "";

                    if (_txtAdminSearch != null)
                        _txtAdminSearch.Text = selected;

                    await SearchAdminPlayerByNameAsync(selected);
                };

                // The labels cover most of the row, so the handler is attached to all three
                // controls. A click anywhere on the entry then triggers it.
                row.Click += rowClick;
                name.Click += rowClick;
                meta.Click += rowClick;

                row.Controls.AddRange(new Control[] { name, meta });
                _recentSearchesPanel.Controls.Add(row);
            }
        }

        /// <summary>
        /// Turns a date string into short relative text. Input that cannot be parsed is returned
        /// unchanged. Examples: 30 seconds gives "Just now"; 90 minutes gives TotalHours 1.5, so
        /// "1h ago"; 30 hours gives "Yesterday"; 50 hours gives TotalDays 2.08, so "2d ago".
        /// </summary>
        private string FormatRelativeTime(string dateText)
        {
            if (!DateTime.TryParse(dateText, out var parsed))
                return dateText;

            // Parsing uses the current culture, and the gap is measured against local time. A date
            // in the future gives a negative gap, which falls into "Just now".
            var diff = DateTime.Now - parsed;

            if (diff.TotalSeconds < 60)
                return "Just now";

            if (diff.TotalMinutes < 60)
                return $"{(int)diff.TotalMinutes}m ago";

            if (diff.TotalHours < 24)
                return $"{(int)diff.TotalHours}h ago";

            if (diff.TotalHours < 48)
                return "Yesterday";

            return $"{(int)diff.TotalDays}d ago";
        }




        /// <summary>
        /// Loads every online player into the admin combo box. Only a positive _currentPower lets
        /// the load run.
        /// </summary>
        private async Task LoadAdminPlayersAsync()
        {
            if (_currentPower <= 0 && _currentPower != 1337)
                return;

            var result = await ServerAuth.GetPlayersAsync(_currentPlayer ?? "", _sessionKey ?? "", "all");

            if (!result.Success)
            {
                if (_adminStatus != null) _adminStatus.Text = result.Message ?? "Unable to load online players.";
                return;
            }

            // The player list is stored before the combo is checked, so _lastOnlinePlayers is
            // updated even when the combo does not exist.
            _lastOnlinePlayers = result.Players;

            if (_adminPlayerCombo == null) return;
            _adminPlayerCombo.Items.Clear();
            foreach (var p in _lastOnlinePlayers)
                _adminPlayerCombo.Items.Add($"{p.Id} | {p.PlayerName}");

            // The first player is selected automatically, so View Detail works without picking one
            // by hand.
            if (_adminPlayerCombo.Items.Count > 0)
                _adminPlayerCombo.SelectedIndex = 0;

            if (_adminStatus != null) _adminStatus.Text = $"{_adminPlayerCombo.Items.Count} online player(s) available.";
        }

        /// <summary>
        /// Recovers the player id from the selected combo item's text. Example: "12 | Name" splits
        /// at the bar into "12", which becomes 12. No selection or a non-numeric prefix gives 0.
        /// </summary>
        private int GetSelectedAdminPlayerId()
        {
            if (_adminPlayerCombo == null || _adminPlayerCombo.SelectedItem == null)
                return 0;

            var raw = _adminPlayerCombo.SelectedItem.ToString() ?? "";
            var part = raw.Split('|')[0].Trim();
            return int.TryParse(part, out var id) ? id : 0;
        }

        /// <summary>
        /// Opens the detail page for the player chosen in the combo. A 0 id from
        /// GetSelectedAdminPlayerId sends the admin back to choose or search.
        /// </summary>
        private async Task ViewSelectedPlayerDetailAsync()
        {
            var targetId = GetSelectedAdminPlayerId();

            if (targetId <= 0)
            {
                _adminStatus!.Text = "Choose an online player first, or search by name.";
                return;
            }

            // The View Detail button is disabled while the request runs and re-enabled before the
            // result is checked.
            _btnViewDetail!.Enabled = false;
            _adminStatus!.Text = "Loading player details...";

            var result = await ServerAuth.GetPlayerDetailAsync(_currentPlayer ?? "", _sessionKey ?? "", targetId);

            _btnViewDetail.Enabled = true;

            if (!result.Success)
            {
                _adminStatus.Text = result.Message ?? "Unable to load player detail.";
                return;
            }

            ShowPlayerDetailPage(result);
        }

    }
}
