/*
 * Builds the admin moderation screens inside the shared body panel: a hub of tiles, the ban search
 * and ban flow, the banned and recently unbanned lists, the filtered admin log and the
 * online-player target list. Each screen clears the body, resets its scroll, builds its controls
 * and then awaits a ServerAuth call that receives the current player name and session key, with
 * empty strings in place of null. The list loaders share one pattern: clear, show a loading label,
 * await, clear again, then show an error label, an empty-state label or one row per item. Shared
 * state includes the log filter, the cached banned-name set, the online player list and the
 * selected player read by the detail page.
 */
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SAMPLauncher.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace SAMPLauncher;

public partial class MainForm : Form
{
    /// <summary>
    /// Refreshes the given list with the server's admin log, keeping only entries whose Action
    /// contains currentLogFilter as a case-insensitive substring, or every entry when the filter is
    /// "all". Because it is a substring test, a filter of "ban" would also keep an action named
    /// "player_unban".
    /// </summary>
    private async Task LoadAdminLogsAsync(FlowLayoutPanel list)
    {
        ResetAdminBodyScroll();
        list.Controls.Clear();
        list.Controls.Add(new Label { Text = "Loading admin logs...", ForeColor = TextSub, AutoSize = true });

        var result = await ServerAuth.GetAdminLogsAsync(_currentPlayer ?? "", _sessionKey ?? "");
        // Removes the loading label before anything else is added, so the list ends up holding
        // only the outcome of this request.
        list.Controls.Clear();
        // The tab caption is reset after the request returns, whether it succeeded or not.
        if (_adminTabLogs is not null)
            _adminTabLogs.Text = "Admin Logs";

        if (!result.Success)
        {
            list.Controls.Add(new Label { Text = result.Message ?? "Unable to load admin logs.", ForeColor = Color.FromArgb(255, 95, 95), AutoSize = true });
            return;
        }

        // A null Action is treated as an empty string, which only the "all" filter keeps.
        var filtered = result.Logs
            .Where(x => currentLogFilter == "all" || (x.Action ?? "").IndexOf(currentLogFilter, StringComparison.OrdinalIgnoreCase) >= 0)
            .ToList();

        if (filtered.Count == 0)
        {
            list.Controls.Add(new Label { Text = "No logs for this filter.", ForeColor = TextSub, AutoSize = true });
            return;
        }

        foreach (var log in filtered)
        {
            // Each log becomes a fixed 560 by 58 row with a 7-pixel gap below it; its four labels
            // are placed absolutely, two per line.
            var row = new Panel { Size = new Size(560, 58), BackColor = Color.FromArgb(42, 44, 46), Margin = new Padding(0, 0, 0, 7) };
            // Example: an action of "temp_ban" is shown as "TEMP BAN".
            var action = (log.Action ?? "").Replace("_", " ").ToUpperInvariant();
            // A blank target name is displayed as a dash.
            var target = string.IsNullOrWhiteSpace(log.TargetName) ? "-" : log.TargetName;
            // UNBAN is tested before BAN because any text containing UNBAN also contains BAN; an
            // unban shows green, a ban red, a flag orange and anything else white.
            var actionColor = action.Contains("UNBAN") ? Color.LimeGreen : action.Contains("BAN") ? Color.FromArgb(255, 95, 95) : action.Contains("FLAG") ? Color.Orange : Color.White;

            var title = new Label { Text = action, ForeColor = actionColor, Font = new Font("Segoe UI", 8.8f, FontStyle.Bold), Location = new Point(12, 7), Size = new Size(210, 18), AutoEllipsis = true };
            var time = new Label { Text = log.CreatedAt, ForeColor = TextSub, Font = new Font("Segoe UI", 8.2f), Location = new Point(410, 7), Size = new Size(135, 18), TextAlign = ContentAlignment.MiddleRight };
            var who = new Label { Text = $"{log.AdminName} → {target}", ForeColor = Color.White, Location = new Point(12, 27), Size = new Size(260, 18), AutoEllipsis = true };
            var details = new Label { Text = log.Details, ForeColor = TextSub, Font = new Font("Segoe UI", 8.2f), Location = new Point(275, 27), Size = new Size(270, 18), AutoEllipsis = true };

            row.Controls.AddRange(new Control[] { title, time, who, details });
            list.Controls.Add(row);
        }
    }
    
  
    /// <summary>
    /// Fills the list with banned players matching the trimmed search text, which is sent to the
    /// server as is; an empty box sends an empty search string. Each row gets a Detail button and
    /// an Unban button, and the unban dialog is given a callback that reloads this same list with
    /// the same search box.
    /// </summary>
    private async Task LoadBannedPlayersAsync(FlowLayoutPanel list, TextBox search)
    {
        list.Controls.Clear();
        list.Controls.Add(new Label { Text = "Loading banned players...", ForeColor = TextSub, AutoSize = true });

        var result = await ServerAuth.GetBannedPlayersAsync(_currentPlayer ?? "", _sessionKey ?? "", search.Text.Trim());
        list.Controls.Clear();
        if (!result.Success)
        {
            list.Controls.Add(new Label { Text = result.Message ?? "Unable to load banned players.", ForeColor = Color.FromArgb(255, 95, 95), AutoSize = true });
            return;
        }

        if (result.Players.Count == 0)
        {
            list.Controls.Add(new Label { Text = "No banned players found.", ForeColor = TextSub, AutoSize = true });
            return;
        }

        // Each loop iteration captures its own p, so every button acts on the player of its own
        // row.
        foreach (var p in result.Players)
        {
            var row = new Panel { Size = new Size(560, 64), BackColor = Color.FromArgb(42, 44, 46), Margin = new Padding(0, 0, 0, 7) };

            var name = new Label
            {
                Text = p.PlayerName,
                ForeColor = Color.FromArgb(255, 95, 95),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(10, 7),
                Size = new Size(220, 18),
                AutoEllipsis = true
            };

            // The reason goes on the first line, and the banning admin and time on the second;
            // AutoEllipsis cuts off text that does not fit the 390 by 32 box.
            var reason = new Label
            {
                Text = $"Reason: {p.BanReason}\nBy: {p.WhoBannedMe} • {p.WhenBanned}",
                ForeColor = Color.White,
                Location = new Point(10, 28),
                Size = new Size(390, 32),
                AutoEllipsis = true
            };

            var detail = BlueButton("Detail", new Point(410, 18), new Size(65, 28));
            detail.Click += (_, _) => ShowBannedPlayerDetailPage(p);

            var unban = BlueButton("Unban", new Point(485, 18), new Size(65, 28));
            unban.Click += async (_, _) => await ShowUnbanDialogAsync(p, () => LoadBannedPlayersAsync(list, search));

            row.Controls.AddRange(new Control[] { name, reason, detail, unban });
            list.Controls.Add(row);
        }
    }
    
    /// <summary>
    /// Builds the ban page. It has a name box, a preset reason list and a custom reason. A Search
    /// button looks the name up, a Ban button runs the checked ban flow, and a list of current bans
    /// is filtered by the name box.
    /// </summary>
    private async Task ShowBanPageAsync()
    {
        ResetAdminBodyScroll();
        body.Controls.Clear();
        activeNavButton = null; // no nav button will show as active

        int y = 56;

        // AddInput and AddCombo advance y by reference, so each field is placed below the previous
        // one and y ends below the last.
        TextBox txtName = AddInput("Player name", "", ref y);
        ComboBox cmbReason = AddCombo("Reason", BanReasons, ref y);
        TextBox txtCustom = AddInput("Custom reason", "", ref y);

        // Search and Ban are positioned by subtracting fixed amounts from the final y, so they
        // keep a fixed offset above where the fields end.
        Button btnSearch = BlueButton("Search", new Point(408, y - 108), new Size(92, 30));

        Panel result = new()
        {
            Location = new Point(23, y + 8),
            Size = new Size(526, 84),
            BackColor = Color.FromArgb(50, 53, 56)
        };
        Label lblResult = new()
        {
            Text = "Search offline player to ban.",
            ForeColor = TextSub,
            Location = new Point(16, 16),
            Size = new Size(490, 20)
        };
        result.Controls.Add(lblResult);
        body.Controls.Add(result);

        // Shared by SearchAsync and the Ban handler, it holds the player chosen by the last
        // successful search, or null when there is none.
        PlayerSearchItem? selectedPlayer = null;
        async Task SearchAsync()
        {
            // The button is disabled while the request runs, so a second click cannot start an
            // overlapping search.
            btnSearch.Enabled = false;
            btnSearch.Text = "Searching...";
            lblResult.Text = "Searching...";
            var res = await ServerAuth.SearchPlayersAsync(_currentPlayer ?? "", _sessionKey ?? "", txtName.Text.Trim());
            btnSearch.Enabled = true;
            btnSearch.Text = "Search";
            // A failed request and an empty result are handled alike: the previous selection is
            // dropped so Ban cannot act on an older player.
            if (!res.Success || res.Players.Count == 0)
            {
                selectedPlayer = null;
                lblResult.Text = res.Message ?? "No player found.";
                return;
            }
            // Only the first match is taken; no choice is offered between several results.
            selectedPlayer = res.Players[0];
            // The already-banned note reads the banned-name set as currently loaded; this path
            // does not load it first.
            lblResult.Text = _bannedPlayerNames.Contains(selectedPlayer.PlayerName) ? $"{selectedPlayer.PlayerName} • already banned" : $"{selectedPlayer.PlayerName} • ID {selectedPlayer.Id}";
            lblResult.ForeColor = Color.White;
            // The box is overwritten with the found name, so the banned list that reads this box
            // next filters by that exact name.
            txtName.Text = selectedPlayer.PlayerName;
        }

        // The active bans below follow the name typed above.
        FlowLayoutPanel bannedList = new FlowLayoutPanel { Location = new Point(23, y + 104), Size = new Size(593, 300), BackColor = Color.Transparent, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        // Search runs first and the banned list reloads after it, so the list uses the name
        // written back by the search.
        btnSearch.Click += async (_, _) =>
        {
            await SearchAsync();
            await LoadBannedPlayersAsync(bannedList, txtName);
        };

        // A custom reason takes the place of the chosen one.
        Button btnBan = BlueButton("Ban", new Point(408, y - 36), new Size(92, 30));
        // With both reason inputs empty the reason is an empty string, which
        // ShowBanConfirmDialogAsync rejects before any request.
        btnBan.Click += async (_, _) =>
        {
            await ShowBanConfirmDialogAsync(selectedPlayer, txtName.Text.Trim(),
                string.IsNullOrWhiteSpace(txtCustom.Text) ? cmbReason.SelectedItem?.ToString() ?? "" : txtCustom.Text.Trim(),
                cmbReason, txtCustom, txtName, lblResult);
            // The banned list reloads after the dialog flow whether the ban was sent, refused or
            // cancelled.
            await LoadBannedPlayersAsync(bannedList, txtName);
        };

        body.Controls.AddRange(new Control[] { btnSearch, btnBan, bannedList });
        
        // Press Enter in Player name = Search
        txtName.KeyDown += async (sender, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps the Enter key from reaching the text box once the search
                // is triggered.
                e.SuppressKeyPress = true;
                await SearchAsync();
                await LoadBannedPlayersAsync(bannedList, txtName);
            }
        };

        // The first load runs with the empty name box.
        await LoadBannedPlayersAsync(bannedList, txtName);
    }
    
 
    /// <summary>
    /// Forwards to ServerAuth with the session credentials, using empty strings in place of null.
    /// </summary>
    private async Task<ScriptLogChannelMessageResponse> GetScriptLogChannelMessageAsync()
    {
        return await ServerAuth.GetScriptLogChannelMessageAsync(
            _currentPlayer ?? "",
            _sessionKey ?? ""
        );
    }
    
    
    
    
    /// <summary>
    /// Shows the recent unbans page: an action bar with Back and a Recent Unbans refresh button,
    /// above a list that is filled right away.
    /// </summary>
    private async Task ShowUnbanPageAsync()
    {
        ResetAdminBodyScroll();
        body.Controls.Clear();
        activeNavButton = null;

        // Top action bar (Back + Recent...)
        Panel actionBar = new Panel
        {
            Location = new Point(10, 10),
            Size = new Size(616, 36),
            BackColor = Color.FromArgb(34, 36, 39)
        };

        ActionButton btnBack = new ActionButton
        {
            Text = "Back",
            Location = new Point(2, 0),
            Size = new Size(70, 44),
            BackColor = Color.FromArgb(34, 36, 39),
            ForeColor = Color.White
        };
        // A label built from the button's text is centred in the button and then raised 4 pixels.
        Control backIconHost = BackArrowLabel(btnBack.Text, Color.White);
        if (backIconHost != null)
        {
            // Example: in a 70 by 44 button, a host 40 wide and 20 high lands at (15, 8), since
            // (70-40)/2 is 15 and (44-20)/2-4 is 8.
            int left = (btnBack.Width - backIconHost.Width) / 2;
            int top = (btnBack.Height - backIconHost.Height) / 2 - 4;
            backIconHost.Location = new Point(left, top);
            btnBack.Controls.Add(backIconHost);
        }
        btnBack.Click += (_, _) => ShowModerationHub();

        ActionButton btnRecentUnbans = new ActionButton
        {
            Text = "Recent Unbans",
            Location = new Point(400, 0),
            Size = new Size(200, 44),
            BackColor = Color.FromArgb(34, 36, 39),
            ForeColor = Color.White,
            ImageLayoutX = "Left",
            ImageLayoutY = "Center",
            Image = AppResources.sent,
            ImageWidth = 18,
            ImageHeight = 16,
        };

        actionBar.Controls.Add(btnBack);
        actionBar.Controls.Add(btnRecentUnbans);

        // Stack buttons horizontally
        int x = 12, gap = 8;
        // Overrides the locations set above, laying the buttons left to right from x 12 with an
        // 8-pixel gap: Back at 12 and, since Back is 70 wide, Recent Unbans at 90.
        foreach (Button b in new[] { btnBack, btnRecentUnbans })
        {
            b.Location = new Point(x, 4);
            x += b.Width + gap;
        }

        FlowLayoutPanel list = new FlowLayoutPanel
        {
            Location = new Point(23, 146),
            Size = new Size(593, 245),
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };
        // The Recent Unbans button reloads the list in place.
        btnRecentUnbans.Click += async (_, _) => await LoadRecentUnbansAsync(list);

        body.Controls.Add(actionBar);
        body.Controls.Add(list);

        await LoadRecentUnbansAsync(list);
    }
    

    
    /// <summary>
    /// Uses the shared load pattern: loading label, request, then an error label, an empty-state
    /// label or one row per item built by RecentUnbanRow.
    /// </summary>
    private async Task LoadRecentUnbansAsync(FlowLayoutPanel list)
    {
        list.Controls.Clear();
        list.Controls.Add(new Label { Text = "Loading recent unbans...", ForeColor = TextSub, AutoSize = true });

        RecentUnbansResponse result =
            await ServerAuth.GetRecentUnbansAsync(
                _currentPlayer ?? "",
                _sessionKey ?? ""
            );

        list.Controls.Clear();

        if (!result.Success)
        {
            list.Controls.Add(new Label
            {
                Text = result.Message ?? "Unable to load recent unbans.",
                ForeColor = Color.FromArgb(255, 95, 95),
                AutoSize = true
            });
            return;
        }

        if (result.Items.Count == 0)
        {
            list.Controls.Add(new Label
            {
                Text = "No recent unbans.",
                ForeColor = TextSub,
                AutoSize = true
            });
            return;
        }

        foreach (RecentUnbanItem item in result.Items)
        {
            list.Controls.Add(RecentUnbanRow(item));
        }
    }

    // ==================== MODERATION HUB ====================

    private void ShowModerationHub()
    {
        ResetAdminBodyScroll();
        body.Controls.Clear();
        activeNavButton = null;

        // Clearing the selected player makes the banned-player detail page fall back to the ban
        // page until a player is stored again.
        _adminSelectedPlayer = null;

        Label heading = new Label
        {
            Text = "Admin",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 24, FontStyle.Bold),
            Location = new Point(23, 186),
            Size = new Size(420, 50),
            BackColor = body.BackColor
        };

        Label subtitle = new Label
        {
            Text = "Select ban or player action to continue.",
            ForeColor = TextSub,
            Location = new Point(25, 280),
            Size = new Size(360, 26),
            BackColor = body.BackColor
        };

        // Tiles sit in two columns at x 23 and 325, on rows 110 pixels apart.
        Button bannedPlayersTile = LargeActionCard("...", "Banned Players", new Point(23, 322));
        Button recentUnbansTile = LargeActionCard("...", "Recent Unbans", new Point(325, 322));
        Button adminLogsTile = LargeActionCard("...", "Admin Logs", new Point(23, 432));
        Button playerActionsTile = LargeActionCard("...", "Current Player Actions", new Point(325, 432));
        Button blacklistTile = LargeActionCard("...", "Blacklist", new Point(23, 542));
        Button reportsTile = LargeActionCard("...", "Reports", new Point(325, 542));

        body.Controls.AddRange(new Control[] { heading, subtitle, bannedPlayersTile, recentUnbansTile, adminLogsTile, playerActionsTile, blacklistTile, reportsTile });

        bannedPlayersTile.Click += (_, _) => ShowBanPage();
        recentUnbansTile.Click += (_, _) => ShowUnbanPage();
        adminLogsTile.Click += async (_, _) => await LoadAdminLogsPageAsync();
        playerActionsTile.Click += async (_, _) =>
        {
            await LoadAdminActionTargetsAsync();
        };
        // These two tiles only record an action text.
        blacklistTile.Click += (_, _) => LogAction("Blacklist (placeholder)");
        reportsTile.Click += (_, _) => LogAction("Reports (placeholder)");
    }

    /// <summary>
    /// Shows the stored _adminSelectedPlayer as label rows; with no stored player it redirects to
    /// the ban page instead.
    /// </summary>
    private void ShowBannedPlayerDetailPage()
    {
        ResetAdminBodyScroll();
        body.Controls.Clear();
        activeNavButton = null;

        if (_adminSelectedPlayer is null)
        {
            ShowBanPage();
            return;
        }
        
        PlayerDetailResponse d = _adminSelectedPlayer;

        int y = 18;

        // When Banned is above zero, a red banner takes the first line and pushes the rows down 36
        // pixels.
        if (d.Banned > 0)
        {
            Label ban = new Label
            {
                Text = $"⛔ BANNED  •  {d.BanReason}",
                ForeColor = Color.FromArgb(255, 110, 110),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(22, y),
                Size = new Size(580, 24)
            };

            body.Controls.Add(ban);
            y += 36;
        }

        // AddDetailRow advances y by reference, so the rows stack in the order written.
        AddDetailRow(body, "Character ID", d.Id.ToString(), ref y);
        AddDetailRow(body, "Name", d.PlayerName, ref y);
        AddDetailRow(body, "Level", d.Level.ToString(), ref y);
        AddDetailRow(body, "Admin Power", d.Power.ToString(), ref y);
        AddDetailRow(body, "Helper", d.Helper.ToString(), ref y);
        AddDetailRow(body, "Team/Faction", d.TeamName, ref y);
        AddDetailRow(body, "Rank", d.RankName, ref y);
        AddDetailRow(body, "Premium", d.Premium.ToString(), ref y);
        AddDetailRow(body, "Discord ID", d.DiscordID, ref y);
        AddDetailRow(body, "Email", d.Email, ref y);
    }

    /// <summary>
    /// Loads the trimmed names of all banned players into _bannedPlayerNames once. The loaded flag
    /// is set even when the request fails; the set then stays empty and this method does not
    /// request it again.
    /// </summary>
    private async Task EnsureBannedNameCacheAsync()
    {
        if (_bannedCacheLoaded)
            return;

        var result = await ServerAuth.GetBannedPlayersAsync(_currentPlayer ?? "", _sessionKey ?? "", "");
        _bannedPlayerNames.Clear();

        if (result.Success)
            foreach (var p in result.Players)
                _bannedPlayerNames.Add((p.PlayerName ?? "").Trim());

        _bannedCacheLoaded = true;
    }

    private async Task<bool> IsAlreadyBannedAsync(string playerName)
    {
        await EnsureBannedNameCacheAsync();
        // The lookup is trimmed the same way as the stored names; a null name is looked up as an
        // empty string.
        return _bannedPlayerNames.Contains((playerName ?? "").Trim());
    }

    /// <summary>
    /// Runs the ban checks in a fixed order and stops at the first failure with an orange message
    /// in lblResult. The player must be selected, the reason non-empty and the name absent from the
    /// banned-name set. Then come the admin's confirmation, a server-side pre-check and finally the
    /// ban request itself.
    /// </summary>
    private async Task ShowBanConfirmDialogAsync(PlayerSearchItem? player, string name, string reason, ComboBox cmbReason, TextBox txtCustom, TextBox txtName, Label lblResult)
    {
        if (player is null)
        {
            lblResult.Text = "Please search and select player.";
            lblResult.ForeColor = Color.Orange;
            return;
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            lblResult.Text = "Please select or enter ban reason.";
            lblResult.ForeColor = Color.Orange;
            return;
        }

        if (await IsAlreadyBannedAsync(player.PlayerName))
        {
            lblResult.Text = $"{player.PlayerName} is already banned.";
            lblResult.ForeColor = Color.Orange;
            return;
        }

        var ok = await ShowConfirmDialogAsync(
            $"{player.PlayerName}\nReason: {reason}\n\nConfirm ban?",
            "Confirm Ban",
            "Ban");

        // Cancelling the dialog leaves the form and its message as they were.
        if (!ok) return;

        // The pre-check is sent the same id and reason as the ban; the ban is sent only when it
        // succeeds.
        var confirm = await ServerAuth.ConfirmBannedPlayerAsync(_currentPlayer ?? "", _sessionKey ?? "", player.Id, reason);
        if (!confirm.Success)
        {
            lblResult.Text = confirm.Message ?? "Ban check failed.";
            lblResult.ForeColor = Color.Orange;
            return;
        }

        lblResult.Text = "Sending ban request...";
        lblResult.ForeColor = TextSub;

        var ban = await ServerAuth.BanPlayerAsync(_currentPlayer ?? "", _sessionKey ?? "", player.Id, reason);

        if (!ban.Success)
        {
            lblResult.Text = ban.Message ?? "Ban failed.";
            lblResult.ForeColor = Color.Orange;
            return;
        }

        // A server message takes precedence over the local success text.
        lblResult.Text = ban.Message ?? $"Banned {name} successfully.";
        lblResult.ForeColor = Color.LimeGreen;

        // On success all three inputs are cleared; the caller's selected player is left unchanged.
        cmbReason.SelectedIndex = -1;
        txtCustom.Text = "";
        txtName.Text = "";
    }
    
    /// <summary>
    /// Shows a modal confirmation and returns true only when the action button was pressed; Cancel
    /// or closing the window returns false. The method contains no await, so it runs to completion
    /// synchronously, and the using declaration disposes the dialog when it returns.
    /// </summary>
    private async Task<bool> ShowConfirmDialogAsync(string message, string title, string actionText)
    {
        using Form dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(360, 170),
            BackColor = BgLower,
            ForeColor = Color.White
        };

        Label lblText = Lbl(message, new Point(20, 28), new Size(320, 58), 9.5f, FontStyle.Regular);
        lblText.TextAlign = ContentAlignment.MiddleLeft;

        Button btnOk = BlueButton(actionText, new Point(90, 108), new Size(90, 26));
        Button btnCancel = BlueButton("Cancel", new Point(180, 108), new Size(90, 26));

        // Starts from None so that only the two button handlers set the result.
        dialog.DialogResult = DialogResult.None;

        btnOk.Click += (_, _) =>
        {
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };

        btnCancel.Click += (_, _) =>
        {
            dialog.DialogResult = DialogResult.Cancel;
            dialog.Close();
        };

        dialog.Controls.Add(lblText);
        dialog.Controls.Add(btnOk);
        dialog.Controls.Add(btnCancel);

        // ShowDialog with this form as owner blocks until the dialog closes.
        return dialog.ShowDialog(this) == DialogResult.OK;
    }
    
    /// <summary>
    /// Builds the admin log page: an action bar with Back, a filter list and Clear Logs, above a
    /// log list that LoadAdminLogsAsync fills.
    /// </summary>
    private async Task LoadAdminLogsPageAsync()
    {
        // Nothing is built once the form or the body has been disposed.
        if (body.IsDisposed || this.IsDisposed) return;

        ResetAdminBodyScroll();
        body.Controls.Clear();

        FlowLayoutPanel list = new FlowLayoutPanel
        {
            Location = new Point(23, 56),
            Size = new Size(593, 470),
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };

        Panel actionBar = new Panel
        {
            Location = new Point(10, 10),
            Size = new Size(616, 36),
            BackColor = Color.FromArgb(34, 36, 39)
        };
        var backBtn = BlueButton("Back", new Point(10, 4), new Size(70, 32));
        backBtn.Click += (_, _) => ShowModerationHub();

        var filterCombo = new ComboBox
        {
            Location = new Point(90, 6),
            Size = new Size(150, 28),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(47, 49, 51),
            ForeColor = Color.White
        };
        // Index 0 is selected before the change handler is attached below, so selecting it here
        // does not trigger a load.
        foreach (var f in AdminLogFilters) filterCombo.Items.Add(f);
        filterCombo.SelectedIndex = 0;

        var clearBtn = BlueButton("Clear Logs", new Point(530, 4), new Size(80, 32));
        clearBtn.Click += async (_, _) =>
        {
            // An empty or blank reason aborts the clear before any request is sent.
            var reason = PromptText("Clear Admin Logs", "Reason for clearing logs:");
            if (string.IsNullOrWhiteSpace(reason)) return;

            var res = await ServerAuth.ClearAdminLogsAsync(_currentPlayer ?? "", _sessionKey ?? "", reason.Trim());
            MessageBox.Show(res.Message ?? (res.Success ? "Logs cleared." : "Failed to clear logs."), "Admin Logs",
                MessageBoxButtons.OK, res.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            // The list reloads only after a successful clear.
            if (res.Success) await LoadAdminLogsAsync(list);
        };

        actionBar.Controls.Add(backBtn);
        actionBar.Controls.Add(filterCombo);
        actionBar.Controls.Add(clearBtn);

        filterCombo.SelectedIndexChanged += async (_, _) =>
        {
            // The filter is the selected item's text in lower case, so "Ban" becomes "ban"; with
            // no selection it falls back to "all".
            currentLogFilter = filterCombo.SelectedItem?.ToString()?.ToLowerInvariant() ?? "all";
            await LoadAdminLogsAsync(list);
        };

        body.Controls.Add(actionBar);
        body.Controls.Add(list);

        // Each new page starts with the "all" filter, and the first load runs once here.
        currentLogFilter = "all";
        await LoadAdminLogsAsync(list);
    }
    
    
    // ==================== ADMIN ACTION TARGET LIST ====================
    
    private async Task LoadAdminActionTargetsAsync()
    {
        ResetAdminBodyScroll();
        // SetAdminTabActive also clears the body, so the clear on the next line repeats it.
        SetAdminTabActive(tabOverview);
        body.Controls.Clear();

        FlowLayoutPanel list = new FlowLayoutPanel
        {
            Location = new Point(23, 80),
            Size = new Size(593, 440),
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };

        // The online players are the targets; choosing one loads its detail here.
        AddAdminPanelTopback(ShowModerationHub, "Current Player Actions");
        // This bar holds the chosen player's title and a button back to the target list; it stays
        // hidden while targets are listed.
        Panel player = new Panel { Location = new Point(23, 48), Size = new Size(593, 32), Visible = false };
        Label playerTitle = Lbl("", new Point(0, 6), new Size(440, 22), 10f, FontStyle.Bold);
        Button searchAgain = BlueButton("< Search Again", new Point(463, 0), new Size(130, 30));
        player.Controls.AddRange(new Control[] { playerTitle, searchAgain });
        body.Controls.AddRange(new Control[] { player, list });

        // The online player list is fetched only when it is empty; otherwise the players from an
        // earlier load are listed.
        if (_lastOnlinePlayers.Count == 0)
            await LoadAdminPlayersAsync();

        // Rebuilds the list as one button per online player; clicking one loads that player's
        // detail into the same list and shows the bar.
        void ShowTargets()
        {
            player.Visible = false;
            list.Controls.Clear();
            foreach (PlayerSearchItem p in _lastOnlinePlayers)
            {
                Button target = BlueButton($"{p.PlayerName}  •  ID {p.Id}", Point.Empty, new Size(565, 34));
                target.Click += async (_, _) => await LoadPlayerDetailAsync(p.PlayerName, list, player, playerTitle, searchAgain);
                list.Controls.Add(target);
            }
            // With no players, the list gets a notice instead.
            if (list.Controls.Count == 0)
                list.Controls.Add(NoticeLabel("No online players."));
        }

        // Search Again hides the bar and lists the targets again.
        searchAgain.Click += (_, _) => ShowTargets();
        ShowTargets();
    }
}
