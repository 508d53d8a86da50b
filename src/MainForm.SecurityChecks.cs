/*
 * Lets an admin ask the server to run a security check on a player, browse the stored results, and
 * compare one of the player's files against reference hashes. On the player's side, the same class
 * polls for a pending request, builds the matching report on this machine and uploads it with a
 * risk estimate. The compare flow runs from the picker to a loading dialog to the report window,
 * and each step passes along the PlayerDetailResponse and the chosen PlayerFileCandidate. Every
 * server call sends _currentPlayer and _sessionKey. The strings "modules", "gta_folder" and
 * "compare_files" choose labels and report builders, and any other check type is handled as a
 * process check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using SAMPLauncher.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace SAMPLauncher
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the evidence tab for one player in the detail page's frame. The frame stores that
        /// player as both the detail and admin target, which later security requests rely on.
        /// </summary>
        private void ShowPlayerEvidenceTab(PlayerDetailResponse d, string initialMode = "screenshots", string statusText = null)
        {
            // The mode buttons and the result body are both placed inside the panel returned for
            // the "Evidence" tab.
            Panel evidencePanel = PlayerDetailFrame(d, "Evidence");

            FlowLayoutPanel modeButtons = new FlowLayoutPanel
            {
                Location = new Point(18, 15),
                Size = new Size(595, 34),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };

            // evBody is a field, not a local, so each rebuild of the tab replaces it, and code
            // outside this method only ever reaches the newest body.
            evBody = new FlowLayoutPanel
            {
                Location = new Point(18, 58),
                Size = new Size(595, 345),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };

            evidencePanel.Controls.AddRange(new Control[] { modeButtons, evBody });

            (string Text, string Mode)[] modes = new[]
            {
                ("Screenshots", "screenshots"),
                ("Modules", "modules"),
                ("Processes", "processes"),
                ("GTA Folder", "gta"),
                ("Compare", "compare")
            };

            // One button is created per mode; only the button whose Mode equals initialMode starts
            // highlighted in Blue.
            foreach (var item in modes)
            {
                Button mode = BlueButton(item.Text, Point.Empty, new Size(128, 28));
                mode.Margin = new Padding(0, 0, 8, 0);
                if (item.Mode == initialMode) mode.BackColor = Blue;
                // A click first resets every button in the strip to PanelLight and then highlights
                // the clicked one, so exactly one stays marked. Clicks pass the button text as a
                // label, while the first load passes null.
                mode.Click += async delegate
                {
                    foreach (Control c in modeButtons.Controls) if (c is Button b) b.BackColor = PanelLight;
                    mode.BackColor = Blue;
                    await LoadHistoryForDetailAsync(item.Mode, d, item.Text);
                };
                modeButtons.Controls.Add(mode);
            }

            // The first load is started without awaiting, so this method returns straight away
            // while the history is still loading.
            _ = LoadHistoryForDetailAsync(initialMode, d, null);
        }

        private async Task ShowCompareFilesPickerAsync(PlayerDetailResponse d)
        {
            // The history is looked up by the detail player's Id. A null current player or session
            // key is sent as an empty string.
            SecurityHistoryResponse hs = await ServerAuth.GetSecurityHistoryAsync(_currentPlayer ?? "", _sessionKey ?? "", d.Id);

            // A failed response and an empty GTA Folder list end the flow in the same way, because
            // there is nothing to pick from.
            if (!hs.Success || hs.GtaFolder.Count == 0)
            {
                MessageBox.Show("No GTA Folder scan found yet. Run GTA Folder first, then compare files.", "Compare Files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The scan with the largest Id is treated as the latest one.
            var latest = hs.GtaFolder.OrderByDescending(x => x.Id).First();
            SecurityResultDetailResponse full = await ServerAuth.GetSecurityResultDetailAsync(_currentPlayer ?? "", _sessionKey ?? "", latest.Id);

            if (!full.Success || string.IsNullOrWhiteSpace(full.ResultText))
            {
                MessageBox.Show(full.Message ?? "Unable to load latest GTA Folder scan.", "Compare Files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Duplicate file names are merged case-insensitively and the first parsed entry is
            // kept. For example, "D3D9.dll" followed by "d3d9.dll" gives one row that carries the
            // first entry's hash and risk.
            List<PlayerFileCandidate> files = ParseGtaFolderFiles(full.ResultText)
                .GroupBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.FileName)
                .ToList();

            if (files.Count == 0)
            {
                MessageBox.Show("No comparable files were found in the latest GTA Folder scan.", "Compare Files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (Form f = new Form())
            {
                f.Text = "Compare Files";
                f.Size = new Size(620, 470);
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.BackColor = Bg;

                Label title = new Label { Text = "Compare File - " + d.PlayerName, ForeColor = Color.White, Font = new Font("Segoe UI", 13, FontStyle.Bold), AutoSize = true, Location = new Point(20, 18) };
                Label sub = new Label { Text = "Select one file from the player's latest GTA Folder scan to compare with Reference Files.", ForeColor = TextSub, AutoSize = true, Location = new Point(20, 48) };

                ListView list = new ListView
                {
                    Location = new Point(20, 80),
                    Size = new Size(565, 290),
                    View = View.Details,
                    FullRowSelect = true,
                    GridLines = true,
                    BackColor = Color.FromArgb(20, 22, 24),
                    ForeColor = Color.White
                };
                list.Columns.Add("File", 170);
                list.Columns.Add("SHA256", 230);
                list.Columns.Add("Risk", 90);

                foreach (var item in files)
                {
                    // Hashes longer than 24 characters are cut for display, so a 64-character
                    // SHA256 shows its first 24 characters followed by "...". Shorter values are
                    // shown unchanged.
                    string shortSha = item.Sha256.Length > 24 ? item.Sha256.Substring(0, 24) + "..." : item.Sha256;
                    ListViewItem row = new ListViewItem(new[] { item.FileName, shortSha, item.Risk });
                    // The row's Tag keeps the whole candidate, so the Compare handler can get the
                    // full hash and path back from the selected row.
                    row.Tag = item;
                    list.Items.Add(row);
                }

                Button btnCancel = new Button { Text = "Cancel", Location = new Point(385, 388), Size = new Size(90, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 57, 60), ForeColor = Color.White };
                btnCancel.FlatAppearance.BorderSize = 0;
                btnCancel.Click += delegate { f.Close(); };

                Button btnCompare = BlueButton("Compare", new Point(490, 388), new Size(95, 32));
                btnCompare.Click += async delegate
                {
                    // Without a selection the picker stays open, so the user can still choose a
                    // file.
                    if (list.SelectedItems.Count == 0)
                    {
                        MessageBox.Show("Select a file first.", "Compare Files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    PlayerFileCandidate selected = (PlayerFileCandidate)list.SelectedItems[0].Tag;
                    // The picker is closed before the comparison starts, so it is not left on
                    // screen behind the loading and result dialogs.
                    f.Close();
                    await ShowFileComparisonResultAsync(d, selected);
                };

                f.Controls.AddRange(new Control[] { title, sub, list, btnCancel, btnCompare });
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Extracts candidate files from GTA Folder scan text, where each useful line looks like
        /// "HIGH | d3d9.dll | SHA256:ab12 | C:\Games\d3d9.dll". That example gives Risk "HIGH",
        /// FileName "d3d9.dll", Sha256 "ab12" and Path "C:\Games\d3d9.dll".
        /// </summary>
        private List<PlayerFileCandidate> ParseGtaFolderFiles(string resultText)
        {
            List<PlayerFileCandidate> result = new List<PlayerFileCandidate>();
            // Carriage returns are removed first, so CRLF and LF line endings split the same way.
            // Null text is treated as empty and returns an empty list.
            string[] lines = (resultText ?? "").Replace("\r", "").Split('\n');

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Both tests are case-sensitive, and the separator must have a space on each side,
                // so "a|b|SHA256:x" is skipped.
                if (!line.Contains("SHA256:") || !line.Contains(" | ")) continue;

                string[] parts = line.Split('|').Select(x => x.Trim()).ToArray();
                // At least three fields are required: the risk, the name and at least one more
                // field.
                if (parts.Length < 3) continue;

                // The field positions are fixed: the risk is always the first field and the file
                // name is always the second.
                string risk = parts[0];
                string name = parts[1];
                // The hash field is found by a case-insensitive prefix match on any field, and the
                // prefix is removed before trimming.
                string sha = (parts.FirstOrDefault(x => x.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) ?? "")
                    .Substring("SHA256:".Length)
                    .Trim();

                // The last field is used as the path, whatever it holds. With exactly three fields
                // that is the SHA256 field itself.
                string path = parts.LastOrDefault() ?? name;

                // Entries with a blank name or a blank hash are dropped and do not appear in the
                // picker.
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(sha))
                    result.Add(new PlayerFileCandidate { FileName = name, Sha256 = sha, Risk = risk, Path = path });
            }

            return result;
        }

        private async Task ShowFileComparisonResultAsync(PlayerDetailResponse d, PlayerFileCandidate selected)
        {
            using (Form loading = new Form())
            {
                loading.Text = "Comparing File";
                loading.Size = new Size(340, 130);
                loading.StartPosition = FormStartPosition.CenterParent;
                loading.FormBorderStyle = FormBorderStyle.FixedDialog;
                loading.MaximizeBox = false;
                loading.MinimizeBox = false;
                loading.BackColor = PanelBg;

                loading.Controls.Add(new Label { Text = "Comparing selected file with Reference Files...", ForeColor = Color.White, Location = new Point(20, 25), Size = new Size(290, 25), TextAlign = ContentAlignment.MiddleCenter });
                loading.Controls.Add(new ProgressBar { Location = new Point(30, 65), Size = new Size(270, 12), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25 });

                // The fetch starts in Shown, so the modal dialog is already visible with its
                // marquee moving while the server call is awaited. ShowDialog below blocks until
                // the handler calls Close.
                loading.Shown += async delegate
                {
                    // Reference hashes are looked up by file name only, so every reference with
                    // that name is returned whatever its hash.
                    ReferenceHashesResponse refs = await ServerAuth.GetReferenceHashesAsync(_currentPlayer ?? "", _sessionKey ?? "", selected.FileName);
                    // The loading dialog is closed before the report opens, so the two modal
                    // windows never stack.
                    loading.Close();
                    ShowFileComparisonReportWindow(d, selected, refs);
                };

                loading.ShowDialog(this);
            }
        }

        private void ShowFileComparisonReportWindow(PlayerDetailResponse d, PlayerFileCandidate selected, ReferenceHashesResponse refs)
        {
            using (Form result = new Form())
            {
                result.Text = "File Comparison Result";
                result.Size = new Size(820, 620);
                result.StartPosition = FormStartPosition.CenterParent;
                result.BackColor = Bg;

                Label title = new Label { Text = "File Comparison", ForeColor = Color.White, Font = new Font("Segoe UI", 14, FontStyle.Bold), AutoSize = true, Location = new Point(18, 15) };

                Panel selectedPanel = RoundedPanel(new Size(760, 92), new Point(18, 52), PanelBg);
                selectedPanel.Controls.Add(new Label { Text = "Selected Player File", ForeColor = TextSub, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(14, 10), Size = new Size(180, 18) });
                selectedPanel.Controls.Add(new Label { Text = selected.FileName, ForeColor = Color.White, Font = new Font("Segoe UI", 11, FontStyle.Bold), Location = new Point(14, 30), Size = new Size(230, 22), AutoEllipsis = true });
                selectedPanel.Controls.Add(new Label { Text = "SHA256: " + selected.Sha256, ForeColor = TextSub, Location = new Point(14, 56), Size = new Size(720, 20), AutoEllipsis = true });

                FlowLayoutPanel body = new FlowLayoutPanel
                {
                    Location = new Point(18, 162),
                    Size = new Size(760, 380),
                    BackColor = Color.Transparent,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    AutoScroll = true
                };

                // There are three outcomes. A failed request shows only the server message. An
                // empty reference list shows one HIGH row. Otherwise each reference gets its own
                // row.
                if (!refs.Success)
                {
                    body.Controls.Add(EmptyText(refs.Message ?? "Unable to load reference files."));
                }
                else if (refs.References.Count == 0)
                {
                    // A null reference makes the row fall back to its "No Reference" and "-"
                    // placeholders.
                    body.Controls.Add(ComparisonReferenceRow(null, selected, "HIGH", "NO REFERENCES", "No reference files with this file name were found."));
                }
                else
                {
                    foreach (ReferenceFileItem rf in refs.References)
                    {
                        // The hashes are compared ignoring case, so "AB12" matches "ab12". A match
                        // is rated LOW, and the same name with a different hash is rated MEDIUM.
                        bool match = string.Equals(rf.Sha256, selected.Sha256, StringComparison.OrdinalIgnoreCase);
                        body.Controls.Add(ComparisonReferenceRow(rf, selected, match ? "LOW" : "MEDIUM", match ? "MATCH" : "NO MATCH", match ? "Selected file matches this reference." : "Same file name, but SHA256 is different."));
                    }
                }

                Button close = BlueButton("Close", new Point(678, 552), new Size(100, 32));
                close.Click += delegate { result.Close(); };

                result.Controls.AddRange(new Control[] { title, selectedPanel, body, close });
                result.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds one fixed-size result row. The status and risk labels take their colour from the
        /// risk text, and a null reference is shown with placeholder values.
        /// </summary>
        private Panel ComparisonReferenceRow(ReferenceFileItem reference, PlayerFileCandidate selected, string risk, string status, string reason)
        {
            Panel row = new Panel
            {
                Size = new Size(730, 92),
                BackColor = Color.FromArgb(42, 44, 46),
                Margin = new Padding(0, 0, 0, 8)
            };

            Color c = RiskColor(risk);
            // These null-conditional reads let the "no references" case reuse the same row layout.
            string refName = reference?.ReferenceName ?? "No Reference";
            string refSha = reference?.Sha256 ?? "-";
            string uploadedBy = reference?.UploadedBy ?? "-";

            row.Controls.Add(new Label { Text = status, ForeColor = c, Font = new Font("Segoe UI", 9, FontStyle.Bold), Location = new Point(12, 8), Size = new Size(130, 18) });
            row.Controls.Add(new Label { Text = refName, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(150, 8), Size = new Size(260, 18), AutoEllipsis = true });
            row.Controls.Add(new Label { Text = "Risk: " + risk, ForeColor = c, Location = new Point(590, 8), Size = new Size(120, 18), TextAlign = ContentAlignment.TopRight });
            row.Controls.Add(new Label { Text = "Player SHA: " + selected.Sha256, ForeColor = TextSub, Location = new Point(12, 34), Size = new Size(700, 18), AutoEllipsis = true });
            row.Controls.Add(new Label { Text = "Reference SHA: " + refSha, ForeColor = TextSub, Location = new Point(12, 54), Size = new Size(700, 18), AutoEllipsis = true });
            row.Controls.Add(new Label { Text = "Added by: " + uploadedBy + "  •  " + reason, ForeColor = Color.White, Location = new Point(12, 72), Size = new Size(700, 18), AutoEllipsis = true });

            return row;
        }

        private async Task RequestSecurityCheckAsync(string checkType)
        {
            // The target is chosen in this order: the detail page's target, then the selected
            // admin target, then whatever GetSelectedAdminPlayerId returns. For example, a detail
            // id of 0 and an admin target of 12 send the request for player 12.
            int targetId = _currentDetailTargetId > 0 ? _currentDetailTargetId : (_selectedAdminTargetId > 0 ? _selectedAdminTargetId : GetSelectedAdminPlayerId());
            if (targetId <= 0)
            {
                // The warning goes to the admin status label when it exists and to a message box
                // otherwise.
                if (_adminStatus != null) _adminStatus.Text = "Choose a player first.";
                else MessageBox.Show("Choose a player first.", "Admin Action", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The three check buttons are disabled while the request is in flight, so the same
            // check cannot be sent twice. They are re-enabled afterwards whether the request
            // succeeded or failed.
            if (_btnCheckProcesses != null) _btnCheckProcesses.Enabled = false;
            if (_btnCheckModules != null) _btnCheckModules.Enabled = false;
            if (_btnScanGtaFolder != null) _btnScanGtaFolder.Enabled = false;
            // Any type other than the three named ones is labelled as a process check, which
            // matches how the player's side handles unknown types.
            string label = checkType == "modules" ? "Requesting GTA module check..." : (checkType == "gta_folder" ? "Requesting GTA folder scan..." : (checkType == "compare_files" ? "Requesting file comparison..." : "Requesting process check..."));
            if (_adminStatus != null) _adminStatus.Text = label;

            BasicResponse res = await ServerAuth.RequestSecurityCheckAsync(_currentPlayer ?? "", _sessionKey ?? "", targetId, checkType);

            if (_btnCheckProcesses != null) _btnCheckProcesses.Enabled = true;
            if (_btnCheckModules != null) _btnCheckModules.Enabled = true;
            if (_btnScanGtaFolder != null) _btnScanGtaFolder.Enabled = true;

            // The server's message is preferred. The fallback text is chosen only when Message is
            // null.
            string msg = res.Message ?? (res.Success ? "Security check requested." : "Request failed.");
            if (_adminStatus != null) _adminStatus.Text = msg;
            MessageBox.Show(msg, "Security Request", MessageBoxButtons.OK, res.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            // Only a successful request schedules the later refresh of the detail view, with 7000
            // passed in, and that refresh is not awaited.
            if (res.Success) RefreshCurrentDetailLaterAsync(7000);
        }

        private async Task CheckAndUploadSecurityRequestAsync()
        {
            // Without a logged-in player and session key the method returns quietly, without
            // contacting the server.
            if (string.IsNullOrWhiteSpace(_currentPlayer) || string.IsNullOrWhiteSpace(_sessionKey)) return;
            SecurityCheckResponse pending = await ServerAuth.CheckSecurityRequestAsync(_currentPlayer, _sessionKey);
            // The method stops when the call fails, nothing is pending, or the request id is not
            // positive.
            if (!pending.Success || !pending.HasRequest || pending.RequestId <= 0) return;

            // A request addressed by name to another player is ignored. An empty target name is
            // accepted as meant for this player.
            if (!string.IsNullOrWhiteSpace(pending.TargetName) && !string.Equals(pending.TargetName, _currentPlayer, StringComparison.OrdinalIgnoreCase)) return;

            string result;
            // The report builder is chosen by check type. A null or unrecognised type produces a
            // process report, which is then uploaded with the type "unknown" when the check type
            // is null.
            if (pending.CheckType == "modules")
                result = BuildGtaModulesReport();
            else if (pending.CheckType == "gta_folder")
                result = BuildGtaFolderScanReport();
            else if (pending.CheckType == "compare_files")
                result = await BuildFileCompareReportAsync();
            else
                result = BuildProcessReport();

            // The risk level is derived from the finished report text, so error messages returned
            // by the builders are rated and uploaded as well.
            string risk = EstimateRisk(result);
            // The upload's response is not examined, so a failed upload goes unnoticed here.
            await ServerAuth.UploadSecurityResultAsync(_currentPlayer, _sessionKey, pending.RequestId, pending.CheckType ?? "unknown", risk, result);
        }

        private string BuildProcessReport()
        {
            try
            {
                // Each process becomes a line such as "chrome.exe | PID:4120 | C:\...\chrome.exe".
                // The lines are de-duplicated ignoring case, sorted, and capped at the first 350
                // in that order.
                IEnumerable<string> lines = Process.GetProcesses()
                    .Select(p =>
                    {
                        // Any other failure for a single process gives null, and the Where filter
                        // drops it, so one bad process does not stop the whole scan.
                        try
                        {
                            string name = p.ProcessName + ".exe";
                            string path = "path unavailable";
                            // Reading MainModule can throw for processes this one is not allowed
                            // to inspect. When that happens the "path unavailable" placeholder is
                            // kept and the process is still listed.
                            try { path = p.MainModule?.FileName ?? path; } catch { }
                            return $"{name} | PID:{p.Id} | {path}";
                        }
                        catch { return null; }
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .Take(350);
                // The header is placed only on a successful scan. Failures return the bare error
                // text below.
                return BuildSecurityReportHeader("PROCESS_SCAN") + string.Join(Environment.NewLine, lines);
            }
            catch (Exception ex)
            {
                // The error message is returned instead of thrown, so the caller still has text to
                // rate and upload.
                return "Failed to read processes: " + ex.Message;
            }
        }

        private string BuildGtaModulesReport()
        {
            try
            {
                // Only the first process named gta_sa is scanned when several are running.
                Process gta = Process.GetProcessesByName("gta_sa").FirstOrDefault();
                // These status strings have no report header, unlike a full scan.
                if (gta == null) return "gta_sa.exe not running.";
                List<string> lines = new List<string>();
                foreach (ProcessModule m in gta.Modules)
                {
                    string path = m.FileName;
                    // Each module file is hashed and its signature is checked from the path the
                    // module was loaded from.
                    string sha = SafeSha256(path);
                    string signed = HasAuthenticodeSignature(path) ? "signed" : "unsigned/unknown";
                    // Module lines begin with the module name, followed by the hash, the signature
                    // state and the full path.
                    lines.Add($"{m.ModuleName} | SHA256:{sha} | {signed} | {path}");
                }
                // An empty module list is reported as unavailable, not as an empty report.
                if (lines.Count == 0) return "gta_sa.exe running but modules unavailable.";
                // The lines are sorted as whole strings, which orders them by module name because
                // the name comes first.
                return BuildSecurityReportHeader("GTA_MODULE_SCAN") + string.Join(Environment.NewLine, lines.OrderBy(x => x));
            }
            catch (Exception ex)
            {
                return "Failed to read GTA modules: " + ex.Message;
            }
        }
    }
}
