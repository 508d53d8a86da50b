/*
 * Builds the security and moderation parts of the main form. A folder scan walks the game
 * directory, hashes and grades script and binary files, and puts a header naming the player,
 * machine and launcher version in front of them; a keyword scorer maps any text to a risk tier.
 * The rest builds admin screens in code: ban and flag dialogs that send a trimmed reason to
 * ServerAuth along with the current player name and session key, a flagged-players list that
 * reruns one query after each change, and a side navigation whose rows rebuild the admin shell
 * before running their tool. The pieces share form state: _currentPlayer, _sessionKey,
 * _currentDetailTargetId and _adminTabBody.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SAMPLauncher.Core;
using Registry = Microsoft.Win32.Registry;

namespace SAMPLauncher
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns text in every case and never throws. A missing folder or any exception gives a
        /// one-line message with no header, so only a successful scan starts with the report
        /// header.
        /// </summary>
        private string BuildGtaFolderScanReport()
        {
            try
            {
                var gta = SAMP.GetGamePath();
                if (string.IsNullOrWhiteSpace(gta) || !Directory.Exists(gta))
                {
                    return "GTA folder not found.";
                }

                // The comparer is case-insensitive, so ".DLL" matches. Path.GetExtension takes
                // only the last extension, so "x.asi.bak" counts as ".bak" and is skipped, and a
                // file with no extension gives an empty string and is skipped too.
                var validExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    ".asi", ".dll", ".lua", ".cs", ".csx", ".ini", ".sf", ".cleo", ".exe"
                };

                // These are tested as substrings of the lowercased file name, so short entries
                // match inside longer words; "wh" matches any name with those two letters next to
                // each other.
                var suspiciousWords = new[]
                {
                    "aim", "aimbot", "wall", "wallhack", "esp", "silent", "s0beit", "sob",
                    "inject", "trainer", "cheat", "hack", "cleo", "moon", "moonloader",
                    "mod_sa", "airbreak", "teleport", "speed", "wh"
                };

                var report = new List<string>();
                report.Add("GTA Path: " + gta);
                // This line is typed out by hand, separately from the set above, so the two have
                // to be kept in step when an extension is added.
                report.Add("Scanned extensions: .asi .dll .lua .cs .csx .ini .sf .cleo .exe");
                report.Add("----------------------------------------");

                // The walk recurses into every subfolder, and Take caps the list at the first 1000
                // matches in enumeration order, with nothing in the report saying it stopped. An
                // access error during the walk throws into the catch below and ends the whole
                // scan.
                var files = Directory.EnumerateFiles(gta, "*.*", SearchOption.AllDirectories)
                    .Where(f => validExtensions.Contains(Path.GetExtension(f)))
                    .Take(1000)
                    .ToList();

                foreach (var path in files)
                {
                    var ext = Path.GetExtension(path).ToLowerInvariant();
                    var name = Path.GetFileName(path);
                    // Strips the game root to give a relative path. With root "D:\GTA" and file
                    // "D:\GTA\cleo\x.cs", Substring leaves "\cleo\x.cs" and TrimStart gives
                    // "cleo\x.cs".
                    var rel = path.StartsWith(gta, StringComparison.OrdinalIgnoreCase)
                        ? path.Substring(gta.Length).TrimStart('\\', '/')
                        : path;

                    var sha = SafeSha256(path);
                    // Only .dll, .exe and .asi files get a signature check. Every other type is
                    // reported as "n/a", and an unsigned binary prints "unsigned/unknown", which
                    // EstimateRisk lists as a medium-tier token.
                    var signed = ext == ".dll" || ext == ".exe" || ext == ".asi"
                        ? (HasAuthenticodeSignature(path) ? "signed" : "unsigned/unknown")
                        : "n/a";

                    // A suspicious name wins over the extension rule. "moon.lua" becomes
                    // SUSPICIOUS_NAME, "radar.lua" becomes REVIEW, and "radar.dll" stays INFO.
                    var level = "INFO";
                    var lower = name.ToLowerInvariant();
                    if (suspiciousWords.Any(w => lower.Contains(w))) level = "SUSPICIOUS_NAME";
                    else if (ext == ".asi" || ext == ".cs" || ext == ".csx" || ext == ".lua") level = "REVIEW";

                    // Each file becomes one pipe-separated line: level, name, extension, hash,
                    // signature state, relative path.
                    report.Add($"{level} | {name} | EXT:{ext} | SHA256:{sha} | {signed} | {rel}");
                }

                // This runs only when nothing matched, because an empty list skips the loop and
                // would otherwise leave just the preamble lines.
                if (files.Count == 0)
                {
                    report.Add("No scanned file types found in GTA folder.");
                }

                // The header already ends in a newline, so the body joins straight onto it. The
                // joined lines have no trailing newline.
                return BuildSecurityReportHeader("GTA_FOLDER_SCAN") + string.Join(Environment.NewLine, report);
            }
            catch (Exception ex)
            {
                return "Failed to scan GTA folder: " + ex.Message;
            }
        }

        /// <summary>
        /// Ends with the separator line and a newline so that callers can append a body directly. A
        /// null _currentPlayer prints as empty text, and the time is UTC with seconds precision.
        /// </summary>
        private string BuildSecurityReportHeader(string type)
        {
            return $"Type: {type}{Environment.NewLine}" +
                   $"Player: {_currentPlayer}{Environment.NewLine}" +
                   $"Machine: {Environment.MachineName}{Environment.NewLine}" +
                   $"Windows User: {Environment.UserName}{Environment.NewLine}" +
                   $"UTC: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                   $"Launcher: {LauncherVersion.Current}{Environment.NewLine}" +
                   "----------------------------------------" + Environment.NewLine;
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters. It never
        /// throws: a missing file gives "missing", and a read error such as a locked file gives
        /// "unavailable".
        /// </summary>
        private string SafeSha256(string path)
        {
            try
            {
                if (!File.Exists(path)) return "missing";
                using var sha = SHA256.Create();
                using var fs = File.OpenRead(path);
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            catch
            {
                return "unavailable";
            }
        }

        /// <summary>
        /// CreateFromSignedFile throws for a file with no embedded certificate, which becomes false
        /// here. True means only that a certificate could be read from the file; no chain or
        /// timestamp is checked in this method.
        /// </summary>
        private bool HasAuthenticodeSignature(string path)
        {
            try
            {
                var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
                return cert != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tiers are checked from highest to lowest and the first hit wins. Text containing both
        /// "cleo" and "trainer" scores HIGH, and text with none of the tokens scores LOW. A null
        /// text throws on ToLowerInvariant.
        /// </summary>
        private string EstimateRisk(string text)
        {
            var t = text.ToLowerInvariant();
            var critical = new[] { "cheatengine", "s0beit", "aimbot", "wallhack", "airbreak", "teleport", "speedhack" };
            var high = new[] { "injector", "inject", "xenos", "extreme injector", "trainer", "mod_sa", "samphack", "multihack", "hash_mismatch", "no_reference_match" };
            var medium = new[] { "cleo", "moonloader", ".asi", "unsigned/unknown" };

            if (critical.Any(x => t.Contains(x))) return "CRITICAL";
            if (high.Any(x => t.Contains(x))) return "HIGH";
            if (medium.Any(x => t.Contains(x))) return "MEDIUM";
            return "LOW";
        }

        /// <summary>
        /// Waits, then reloads only if a detail target is still selected and the content panel
        /// still exists, since either may have changed during the delay. Reload errors are
        /// swallowed.
        /// </summary>
        private async Task RefreshCurrentDetailLaterAsync(int ms)
        {
            await Task.Delay(ms);
            if (_currentDetailTargetId > 0 && _content != null && !_content.IsDisposed)
            {
                try { await ReloadCurrentPlayerDetailAsync(); } catch { }
            }
        }

        /// <summary>
        /// Null credentials are sent as empty strings. On failure the server message goes to the
        /// admin status label if there is one; otherwise nothing is shown.
        /// </summary>
        private async Task ReloadCurrentPlayerDetailAsync()
        {
            if (_currentDetailTargetId <= 0) return;
            var detail = await ServerAuth.GetPlayerDetailAsync(_currentPlayer ?? "", _sessionKey ?? "", _currentDetailTargetId);
            if (detail.Success)
            {
                ShowPlayerDetailPage(detail);
            }
            else if (_adminStatus != null)
            {
                _adminStatus.Text = detail.Message ?? "Unable to refresh player detail.";
            }
        }

        /// <summary>
        /// The using disposes the modal form once the method returns. A rejected reason ends the
        /// method without reopening the dialog, so the typed text is lost.
        /// </summary>
        private async Task ShowBanDialogAsync(PlayerDetailResponse player)
        {
            using var f = new Form();
            f.Text = "Ban Player";
            f.Size = new Size(430, 300);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.BackColor = Bg;

            var title = new Label { Text = $"Ban {player.PlayerName}?", ForeColor = Color.White, Font = new Font("Segoe UI", 12f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 18) };
            var sub = new Label { Text = "Add a clear reason. This will be saved in admin logs.", ForeColor = TextSub, Size = new Size(370, 42), Location = new Point(20, 50) };
            var lblReason = new Label { Text = "Ban reason", ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 108) };
            var txtReason = new TextBox { Location = new Point(20, 132), Size = new Size(370, 70), Multiline = true, BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var cancel = new Button { Text = "Cancel", Location = new Point(205, 218), Size = new Size(85, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 55, 58), ForeColor = Color.White, DialogResult = DialogResult.Cancel };
            var save = new Button { Text = "Ban", Location = new Point(300, 218), Size = new Size(90, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(170, 50, 50), ForeColor = Color.White, DialogResult = DialogResult.OK };

            f.Controls.AddRange(new Control[] { title, sub, lblReason, txtReason, cancel, save });
            // The reason box leaves AcceptsReturn at its default of false, so Enter presses Ban
            // rather than starting a new line.
            f.AcceptButton = save;
            f.CancelButton = cancel;

            if (f.ShowDialog(this) != DialogResult.OK) return;
            var reason = txtReason.Text.Trim();
            // The length is checked after trimming, so "  ab " (two characters) is rejected and
            // "abc" is accepted.
            if (reason.Length < 3)
            {
                MessageBox.Show("Please add a short ban reason.", "Ban Player", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = await ServerAuth.BanPlayerAsync(_currentPlayer ?? "", _sessionKey ?? "", player.Id, reason);
            // A server message takes priority over the local default text, whichever way the call
            // went.
            MessageBox.Show(result.Message ?? (result.Success ? "Player banned." : "Failed to ban player."), "Ban Player", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // The detail page is refreshed only after a successful ban, so that it shows the new
            // state.
            if (result.Success) await ReloadCurrentPlayerDetailAsync();
        }

        /// <summary>
        /// Unlike the ban dialog, this one does not reload anything afterwards; callers such as the
        /// flagged list reload on their own.
        /// </summary>
        private async Task ShowFlagPlayerDialogAsync(int targetId, string targetName)
        {
            using var f = new Form();
            f.Text = "Flag Player";
            f.Size = new Size(460, 330);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.BackColor = Bg;

            var title = new Label { Text = "Flag " + targetName, ForeColor = Color.White, Font = new Font("Segoe UI", 12f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 18) };
            var force = new CheckBox { Text = "Force launcher for this player", ForeColor = Color.White, BackColor = Bg, AutoSize = true, Location = new Point(20, 60) };
            var lblReason = new Label { Text = "Reason / staff note", ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 96) };
            var txtReason = new TextBox { Location = new Point(20, 120), Size = new Size(400, 95), Multiline = true, BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var cancel = new Button { Text = "Cancel", Location = new Point(235, 236), Size = new Size(85, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 55, 58), ForeColor = Color.White, DialogResult = DialogResult.Cancel };
            var save = new Button { Text = "Flag", Location = new Point(330, 236), Size = new Size(90, 32), FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = Color.White, DialogResult = DialogResult.OK };

            f.Controls.AddRange(new Control[] { title, force, lblReason, txtReason, cancel, save });
            f.AcceptButton = save;
            f.CancelButton = cancel;

            if (f.ShowDialog(this) != DialogResult.OK) return;
            var reason = txtReason.Text.Trim();
            if (reason.Length < 3)
            {
                MessageBox.Show("Please add a short flag reason.", "Flag Player", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // force.Checked is sent with the reason, which is how the force-launcher mark shown on
            // list rows gets set.
            var result = await ServerAuth.FlagPlayerAsync(_currentPlayer ?? "", _sessionKey ?? "", targetId, reason, force.Checked);
            MessageBox.Show(result.Message ?? (result.Success ? "Player flagged." : "Failed to flag player."), "Flag Player", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private async Task ShowFlaggedPlayersTabAsync()
        {
            if (_adminTabBody == null) return;
            // Removes whatever tab was shown before, so this view replaces it rather than stacking
            // on top.
            _adminTabBody.Controls.Clear();
            var back = new Button { Text = "← Admin Hub", ForeColor = TextSub, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, AutoSize = true, Location = new Point(0, 0), Cursor = Cursors.Hand };
            back.FlatAppearance.BorderSize = 0;
            back.Click += (_, __) => ShowAdminHubLanding();

            var panel = RoundedPanel(new Size(638, 485), new Point(0, 32), PanelBg);
            var title = new Label { Text = "Flagged Players", ForeColor = Color.White, Font = new Font("Segoe UI", 11f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 20) };
            var searchBox = new TextBox { Location = new Point(24, 52), Size = new Size(300, 28), BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var reload = BlueButton("Search", new Point(334, 50), new Size(90, 32));
            var flagNew = BlueButton("Flag Player", new Point(434, 50), new Size(120, 32));
            var list = new FlowLayoutPanel { Location = new Point(24, 98), Size = new Size(590, 365), BackColor = Color.Transparent, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            panel.Controls.AddRange(new Control[] { title, searchBox, reload, flagNew, list });
            _adminTabBody.Controls.AddRange(new Control[] { back, panel });

            // This is a local function so that the row buttons and the search box can all rerun
            // the same query. Each run clears the list once its answer is in, so results are never
            // appended twice, even when runs overlap.
            async Task load()
            {
                // The search box is read on each run, so Search, Enter and reloads after an unflag
                // all filter by the current text.
                var result = await ServerAuth.GetFlaggedPlayersAsync(_currentPlayer ?? "", _sessionKey ?? "", searchBox.Text.Trim());
                ClearAndDispose(list);
                if (!result.Success)
                {
                    list.Controls.Add(new Label { Text = result.Message ?? "Unable to load flags.", ForeColor = Color.FromArgb(255, 95, 95), AutoSize = true });
                    return;
                }
                if (result.Flags.Count == 0)
                {
                    list.Controls.Add(new Label { Text = "No flagged players.", ForeColor = TextSub, AutoSize = true });
                    return;
                }

                // Each row's handlers capture their own flag, so Open and Unflag act on the row
                // that was clicked.
                foreach (var flag in result.Flags)
                {
                    var row = new Panel { Size = new Size(560, 76), BackColor = Color.FromArgb(42, 44, 46), Margin = new Padding(0, 0, 0, 8) };
                    var label = new Label
                    {
                        Text = $"{flag.TargetName} {(flag.ForceLauncher ? "• Force Launcher" : "")}\nReason: {flag.Reason}\nBy: {flag.AdminName} • {flag.CreatedAt}",
                        ForeColor = Color.White,
                        Location = new Point(10, 7),
                        Size = new Size(410, 60),
                        AutoEllipsis = true
                    };
                    var open = BlueButton("Open", new Point(430, 10), new Size(56, 26));
                    open.Click += async (_, __) =>
                    {
                        // A failed detail fetch leaves the list as it is, without any message.
                        var detail = await ServerAuth.GetPlayerDetailAsync(_currentPlayer ?? "", _sessionKey ?? "", flag.TargetId);
                        if (detail.Success) ShowPlayerDetailPage(detail);
                    };
                    var remove = BlueButton("Unflag", new Point(490, 10), new Size(62, 26));
                    remove.Click += async (_, __) =>
                    {
                        // Unflag sends flag.Id, the flag record's id, whereas Open uses TargetId.
                        // The list reloads whether or not the call succeeded.
                        var resp = await ServerAuth.UnflagPlayerAsync(_currentPlayer ?? "", _sessionKey ?? "", flag.Id);
                        if (!resp.Success) MessageBox.Show(resp.Message ?? "Failed.");
                        await load();
                    };
                    row.Controls.AddRange(new Control[] { label, open, remove });
                    list.Controls.Add(row);
                }
            }

            reload.Click += async (_, __) => await load();
            // SuppressKeyPress keeps the Enter key from reaching the text box once it has
            // triggered a search.
            searchBox.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await load(); } };
            // Flagging needs a name in the search box, which SearchPlayerAsync resolves to one
            // player; an id of zero or less counts as not found. The list reloads after the dialog
            // closes, even when it was cancelled.
            flagNew.Click += async (_, __) =>
            {
                var query = searchBox.Text.Trim();
                if (query.Length == 0) { MessageBox.Show("Search a player name first."); return; }
                var search = await ServerAuth.SearchPlayerAsync(_currentPlayer ?? "", _sessionKey ?? "", query);
                if (!search.Success || search.Id <= 0) { MessageBox.Show(search.Message ?? "Player not found."); return; }
                await ShowFlagPlayerDialogAsync(search.Id, search.PlayerName);
                await load();
            };

            // Awaiting the first load means the caller's await completes only once the list has
            // been filled for the first time.
            await load();
        }
        /// <summary>
        /// The risk and logs rows are also kept in _adminTabRisk and _adminTabLogs, so that other
        /// code can reach those two buttons after the panel is built.
        /// </summary>
        private Panel BuildAdminSideNav()
        {
            var panel = RoundedPanel(new Size(190, 505), new Point(0, 0), Color.FromArgb(24, 26, 28));
            var title = new Label { Text = "Administrator Panel", ForeColor = Color.White, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), AutoSize = true, Location = new Point(14, 14) };
            var sub = new Label { Text = "Dashboard & moderation", ForeColor = TextSub, Font = new Font("Segoe UI", 8f), AutoSize = true, Location = new Point(14, 38) };
            panel.Controls.Add(title);
            panel.Controls.Add(sub);

            // Nav rows are stacked 43 pixels apart, which is the 38-pixel button plus a 5-pixel
            // gap. With ten rows the last one starts at 72 + 9 × 43 = 459.
            int y = 72;
            panel.Controls.Add(AdminNavRow("◉  About", "Overview", y, () => { ShowAdminHubLanding(); })); y += 43;
            // The search tab is shown before its data loads, and the two loads run one after the
            // other, not in parallel.
            panel.Controls.Add(AdminNavRow("◎  Search Player", "Lookup / investigate", y, async () => { ShowAdminSearchTab(); await LoadAdminPlayersAsync(); await LoadRecentSearchesAsync(); })); y += 43;
            panel.Controls.Add(AdminNavRow("⊘  Banned Players", "Active bans", y, async () => { await ShowBannedPlayersTabAsync(); })); y += 43;
            panel.Controls.Add(AdminNavRow("⚑  Flagged Players", "Watchlist", y, async () => { await ShowFlaggedPlayersTabAsync(); })); y += 43;
            panel.Controls.Add(_adminTabRisk = AdminNavRow("△  Risk Notifications", "Active risks", y, async () => { await ShowRiskNotificationsTabAsync(); })); y += 43;
            panel.Controls.Add(AdminNavRow("▣  Evidence", "Screenshots / scans", y, async () => { await ShowEvidenceCenterAsync("screenshots"); })); y += 43;
            panel.Controls.Add(AdminNavRow("▤  Reference Files", "Trusted hashes", y, async () => { await ShowReferenceFilesTabAsync(); })); y += 43;
            panel.Controls.Add(_adminTabLogs = AdminNavRow("☰  Admin Logs", "Audit trail", y, async () => { await ShowAdminLogsTabAsync(); })); y += 43;
            panel.Controls.Add(AdminNavRow("▦  Moderation Hub", "Bans / player actions", y, () => { ShowModerationHub(); })); y += 43;
            // The doubled ampersand shows as one "&" because button text treats a single ampersand
            // as a mnemonic marker.
            panel.Controls.Add(AdminNavRow("✎  Name && URL Changes", "Launcher changes", y, async () => { await ShowNameURLChangesPageAsync(); }));
            return panel;
        }

        /// <summary>
        /// The subtitle goes on a second line, indented by three spaces, within the 38-pixel height
        /// that the stacking in BuildAdminSideNav relies on.
        /// </summary>
        private Button AdminNavRow(string title, string subtitle, int y, Func<Task> action)
        {
            var hover = Color.FromArgb(42, 44, 46);
            var b = new Button
            {
                Text = title + "\n   " + subtitle,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(10, y),
                Size = new Size(170, 38),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = hover;
            // A player detail page replaces the admin shell, so the shell is rebuilt before the
            // tool draws into it. An exception thrown by the async action escapes from this async
            // void handler onto the UI thread.
            b.Click += async (_, __) => { if (_adminTabBody?.Parent == null) EnsureAdminContentShell(); await action(); };
            return b;
        }

        /// <summary>
        /// Wraps a synchronous action in a completed task, so both overloads share the one click
        /// handler and the shell check.
        /// </summary>
        private Button AdminNavRow(string title, string subtitle, int y, Action action)
        {
            return AdminNavRow(title, subtitle, y, () => { action(); return Task.CompletedTask; });
        }

        /// <summary>
        /// The middle label is named "value", so code holding the card can look it up by name to
        /// update the figure. The right and bottom margins space cards apart when they sit in a
        /// flow layout.
        /// </summary>
        private Panel StatCard(string title, string value, string sub)
        {
            var p = RoundedPanel(new Size(205, 76), Point.Empty, Color.FromArgb(38, 40, 42));
            p.Margin = new Padding(0, 0, 10, 10);
            p.Controls.Add(new Label { Text = title, ForeColor = TextSub, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), AutoSize = true, Location = new Point(12, 10) });
            p.Controls.Add(new Label { Text = value, ForeColor = Color.White, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Size = new Size(180, 24), Location = new Point(12, 30), AutoEllipsis = true, Name = "value" });
            p.Controls.Add(new Label { Text = sub, ForeColor = Color.FromArgb(145, 155, 165), Font = new Font("Segoe UI", 7.5f), Size = new Size(180, 18), Location = new Point(12, 55), AutoEllipsis = true });
            return p;
        }
    }
}
