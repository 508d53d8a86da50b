/*
 * Builds the admin-area screens of the main form: compact history rows for security checks and
 * screenshots, a dashboard of server statistics with recent log entries, and the reference-file
 * pages, plus a file-compare report for the game executable. Every server call goes through
 * ServerAuth with the current player name and session key, and a null for either is sent as an
 * empty string. The reference-file flow runs from the overview tab, through a category page, to
 * table rows. The overview's FlowLayoutPanel and a shared group dictionary are passed down so that
 * uploads, refreshes and deletes can rebuild the overview from the server. Each screen replaces
 * the contents of _adminTabBody, so at most one of these pages is on screen at a time.
 */
using SAMPLauncher.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Collections;
namespace SAMPLauncher
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Writes a value into a stat card by searching the card's whole control tree for a control
        /// named "value". If no such control exists, or it is not a Label, the call does nothing
        /// and the card keeps its old text.
        /// </summary>
        private void SetStatCardValue(Panel card, string value)
        {
            var lbl = card.Controls.Find("value", true).FirstOrDefault() as Label;
            if (lbl != null) lbl.Text = value;
        }

        /// <summary>
        /// Builds a fixed-size 88×30 flat tab button with its border removed. Only the active tab
        /// gets the Blue background; inactive tabs are transparent over their parent.
        /// </summary>
        private Button SmallTabButton(string text, Point loc, bool active)
        {
            var b = new Button
            {
                Text = text,
                Location = loc,
                Size = new Size(88, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = active ? Blue : Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }
        /// <summary>
        /// Placeholder label for an empty list, with an 8px top margin so it sits below any header
        /// in a flow layout.
        /// </summary>
        private Label EmptyText(string text)
        {
            return new Label
            {
                Text = text,
                ForeColor = TextSub,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };
        }

        /// <summary>
        /// One 560×52 row for a security-check history entry: a risk badge, a one-line summary and
        /// a View button that opens the stored result by its Id.
        /// </summary>
        private Panel CompactSecurityRow(SecurityHistoryItem x)
        {
            Panel row = new Panel
            {
                Size = new Size(560, 52),
                BackColor = Color.FromArgb(42, 44, 46),
                Margin = new Padding(0, 0, 0, 8)
            };

            // A missing risk level is shown as LOW. Upper-casing means "high" and "HIGH" both
            // become HIGH before RiskColor picks the colour.
            string risk = (x.Risk ?? "LOW").ToUpperInvariant();
            Color riskColor = RiskColor(risk);

            row.Controls.Add(new Label
            {
                Text = risk,
                ForeColor = riskColor,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Location = new Point(10, 8),
                Size = new Size(78, 20)
            });

            row.Controls.Add(new Label
            {
                Text = $"{x.CheckType} • by {x.AdminName} • {x.CompletedAt}",
                ForeColor = Color.White,
                Location = new Point(90, 8),
                Size = new Size(350, 22),
                AutoEllipsis = true
            });

            Button view = BlueButton("View", new Point(470, 11), new Size(70, 28));
            // The handler captures this row's item, so each View button opens its own entry even
            // after the list is rebuilt.
            view.Click += async (s, e) =>
            {
                await ViewSecurityResultAsync(x.Id);
            };
            row.Controls.Add(view);

            return row;
        }

        /// <summary>
        /// One 560×74 row for a screenshot history entry: a 78×56 thumbnail area, destination and
        /// capture-type labels, the admin and time, and a button that hands the whole item to
        /// ViewScreenshot.
        /// </summary>
        private Panel CompactScreenshotRow(ScreenshotHistoryItem x)
        {
            Panel row = new Panel
            {
                Size = new Size(560, 74),
                BackColor = Color.FromArgb(42, 44, 46),
                Margin = new Padding(0, 0, 0, 8)
            };

            PictureBox preview = new PictureBox
            {
                Location = new Point(10, 9),
                Size = new Size(78, 56),
                BackColor = Color.FromArgb(18, 20, 22),
                SizeMode = PictureBoxSizeMode.Zoom
            };

            // Screenshots sent to Discord are never fetched for a preview; they only get a text
            // badge. This comparison ignores case, as do the colour and button-text checks below.
            if (!string.Equals(x.Destination, "discord", StringComparison.OrdinalIgnoreCase))
            {
                // The image is fetched or read at once, while the row is being built. A null
                // Destination also takes this path, because the case-insensitive compare with
                // "discord" fails for null.
                Image img = TryLoadPreviewImage(x.OpenUrl);

                if (img != null)
                {
                    preview.Image = img;
                }
                else
                {
                    preview.Controls.Add(new Label
                    {
                        Text = "No Preview",
                        ForeColor = TextSub,
                        Font = new Font("Segoe UI", 7.5F),
                        AutoSize = false,
                        Size = preview.Size,
                        TextAlign = ContentAlignment.MiddleCenter
                    });
                }
            }
            else
            {
                preview.Controls.Add(new Label
                {
                    Text = "Discord",
                    ForeColor = Color.FromArgb(140, 160, 255),
                    Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                    AutoSize = false,
                    Size = preview.Size,
                    TextAlign = ContentAlignment.MiddleCenter
                });
            }

            // Defaults apply only when a field is null: a missing destination shows as API, and a
            // missing capture type counts as "gta".
            string dest = (x.Destination ?? "api").ToUpperInvariant();
            string capture = (x.CaptureType ?? "gta").ToLowerInvariant();
            // Only desktop, launching and random get their own text. Any other value, including
            // the "gta" default, shows as "GTA Only"; for example "Random" is lowered to "random"
            // and gives "Random Capture".
            string captureText = capture == "desktop" ? "Desktop" :
                                 capture == "launching" ? "Launching" :
                                 capture == "random" ? "Random Capture" :
                                 "GTA Only";

            row.Controls.Add(new Label
            {
                Text = dest,
                ForeColor = dest == "DISCORD" ? Color.FromArgb(120, 150, 255) : Color.LimeGreen,
                Font = new Font("Segoe UI", 8.3F, FontStyle.Bold),
                Location = new Point(100, 8),
                Size = new Size(75, 18)
            });

            row.Controls.Add(new Label
            {
                Text = captureText + " screenshot",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.2F, FontStyle.Bold),
                Location = new Point(100, 27),
                Size = new Size(250, 20),
                AutoEllipsis = true
            });

            row.Controls.Add(new Label
            {
                Text = "by " + x.AdminName + " • " + x.CompletedAt,
                ForeColor = TextSub,
                Font = new Font("Segoe UI", 8.1F),
                Location = new Point(100, 48),
                Size = new Size(340, 18),
                AutoEllipsis = true
            });

            // Only the caption changes for DISCORD entries. Both captions run the same
            // ViewScreenshot handler.
            Button view = BlueButton(dest == "DISCORD" ? "Open" : "View", new Point(470, 23), new Size(70, 28));
            view.Click += (s, e) =>
            {
                ViewScreenshot(x);
            };

            row.Controls.AddRange(new Control[]
            {
                preview,
                view
            });

            return row;
        }

        /// <summary>
        /// Loads a thumbnail from a URL or a local path and returns null on any failure. A null
        /// result makes CompactScreenshotRow show the "No Preview" label.
        /// </summary>
        private Image TryLoadPreviewImage(string openUrl)
        {
            if (string.IsNullOrWhiteSpace(openUrl))
                return null;

            try
            {
                byte[] bytes;

                if (openUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    openUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    using (WebClient wc = new WebClient())
                        bytes = wc.DownloadData(openUrl);
                }
                else
                {
                    bytes = File.ReadAllBytes(openUrl);
                }

                // Image.FromStream needs its stream to stay open for as long as the image is used.
                // Copying into a new Bitmap gives an image that no longer depends on the stream,
                // so both usings can dispose their objects on return.
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image img = Image.FromStream(ms))
                {
                    return new Bitmap(img);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One 410×44 row for an admin log entry: the action in a colour chosen by its wording, the
        /// time aligned right, and "admin → target" underneath.
        /// </summary>
        private Panel RecentActivityCard(AdminLogItem l)
        {
            Panel row = new Panel
            {
                Size = new Size(410, 44),
                BackColor = Color.FromArgb(42, 44, 46),
                Margin = new Padding(0, 0, 0, 6)
            };

            // Underscores become spaces before upper-casing; for example "player_ban" is shown as
            // "PLAYER BAN", and a null action is shown as "ACTION".
            string action = (l.Action ?? "ACTION")
                .Replace("_", " ")
                .ToUpperInvariant();

            // UNBAN also contains BAN, so the first test excludes it. For example "USER UNBAN"
            // fails the first test and matches the second, which gives green instead of red.
            // Actions with no BAN, UNBAN or FLAG in them stay white.
            Color actionColor =
                action.Contains("BAN") && !action.Contains("UNBAN") ? Color.FromArgb(255, 95, 95) :
                action.Contains("UNBAN") ? Color.LimeGreen :
                action.Contains("FLAG") ? Color.Orange :
                Color.White;

            row.Controls.Add(new Label
            {
                Text = action,
                ForeColor = actionColor,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Location = new Point(10, 5),
                Size = new Size(150, 16),
                AutoEllipsis = true
            });

            row.Controls.Add(new Label
            {
                Text = l.CreatedAt,
                ForeColor = TextSub,
                Font = new Font("Segoe UI", 7.8F),
                Location = new Point(265, 5),
                Size = new Size(130, 16),
                TextAlign = ContentAlignment.TopRight
            });

            row.Controls.Add(new Label
            {
                Text = l.AdminName + " → " + (string.IsNullOrWhiteSpace(l.TargetName) ? "-" : l.TargetName),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5F),
                Location = new Point(10, 23),
                Size = new Size(385, 16),
                AutoEllipsis = true
            });

            return row;
        }

        /// <summary>
        /// Fills the six dashboard stat cards from the server overview and lists up to five recent
        /// admin log entries. An exception at any step ends the method without a message, and
        /// whatever had been updated by then stays on screen.
        /// </summary>
        private async Task LoadAdminAboutDashboardAsync(
        Panel players,
        Panel moderation,
        Panel security,
        Panel evidence,
        Panel staff,
        Panel risk,
        FlowLayoutPanel recent)
        {
            try
            {
                var s = await ServerAuth.GetAdminOverviewAsync(_currentPlayer ?? "", _sessionKey ?? "");

                // On an unsuccessful overview the cards keep their previous text, and the log
                // request below still runs.
                if (s.Success)
                {
                    SetStatCardValue(players, $"{s.TotalPlayers} total / {s.OnlinePlayers} online");
                    SetStatCardValue(moderation, $"{s.BannedPlayers} bans / {s.FlaggedPlayers} flags");
                    SetStatCardValue(security, $"{s.ModuleChecks} mod / {s.ProcessChecks} proc");
                    SetStatCardValue(evidence, $"{s.Screenshots} screenshots");
                    SetStatCardValue(staff, $"{s.Admins} admins / {s.Helpers} helpers");
                    SetStatCardValue(risk, $"{s.CriticalRisks} critical / {s.HighRisks} high");
                }

                var logs = await ServerAuth.GetAdminLogsAsync(_currentPlayer ?? "", _sessionKey ?? "");

                // The recent list is cleared only after the log request returns, so the old
                // entries stay visible while it is pending.
                recent.Controls.Clear();

                foreach (var l in logs.Logs.Take(5))
                {
                    recent.Controls.Add(RecentActivityCard(l));
                }

                // Zero controls here means the log list was empty, since each log adds exactly one
                // card.
                if (recent.Controls.Count == 0)
                {
                    recent.Controls.Add(EmptyText("No recent activity."));
                }
            }
            catch
            {
                // silent
            }
        }

        // ================= REFERENCE FILES TAB =================

        private async Task ShowReferenceFilesTabAsync()
        {
            if (_adminTabBody == null) return;

            _adminTabBody.Controls.Clear();

            Label title = new Label
            {
                Text = "Reference Files",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(0, 0)
            };

            Label sub = new Label
            {
                Text = "Trusted hashes used for file comparison. Choose a category to view or delete references.",
                ForeColor = TextSub,
                AutoSize = true,
                Location = new Point(0, 30)
            };

            Button upload = BlueButton("Upload Reference", new Point(0, 62), new Size(150, 32));
            Button refresh = BlueButton("Refresh", new Point(160, 62), new Size(95, 32));

            FlowLayoutPanel list = new FlowLayoutPanel
            {
                Location = new Point(0, 110),
                Size = new Size(638, 410),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = true
            };

            _adminTabBody.Controls.AddRange(new Control[]
            {
        title, sub, upload, refresh, list
            });

            // Shared by the upload, refresh and initial loads. Each load clears it and fills it
            // with the latest groups, so all three always work on the same dictionary instance.
            var currentGroups = new Dictionary<string, List<ReferenceFileItem>>();

            // Upload flow: pick a file, name the reference (defaulting to the file's name), add
            // optional notes, hash the file locally, then send the name, file name, hash, size and
            // notes to the server.
            upload.Click += async (s, e) =>
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Select cheat/mod file to compare";
                    ofd.Filter = "All files (*.*)|*.*";

                    if (ofd.ShowDialog() != DialogResult.OK)
                        return;

                    string name = PromptText("Reference File", "Reference Name", Path.GetFileName(ofd.FileName));
                    // A blank or cancelled name stops the upload before anything is hashed or
                    // sent.
                    if (string.IsNullOrWhiteSpace(name))
                        return;

                    string notes = PromptText("Reference File", "Notes (optional)", "");
                    string sha = ScanFeatures.Sha256File(ofd.FileName);

                    var res = await ServerAuth.AddReferenceFileAsync(
                        _currentPlayer ?? "",
                        _sessionKey ?? "",
                        name,
                        Path.GetFileName(ofd.FileName),
                        sha,
                        new FileInfo(ofd.FileName).Length,
                        notes ?? ""
                    );

                    // A message from the server takes priority; otherwise a default text is chosen
                    // from the success flag.
                    MessageBox.Show(res.Message ?? (res.Success ? "Reference uploaded." : "Failed."), "Reference Files");

                    // The overview is reloaded only after a successful upload, so the category
                    // counts reflect the new entry.
                    if (res.Success)
                        await LoadReferenceGroupsAsync(list, currentGroups);
                }
            };

            refresh.Click += async (s, e) =>
            {
                await LoadReferenceGroupsAsync(list, currentGroups);
            };

            // Runs after both handlers are attached, so the buttons work as soon as the first load
            // has filled the panel.
            await LoadReferenceGroupsAsync(list, currentGroups);
        }

        /// <summary>
        /// Fetches all reference files, sorts them into categories and rebuilds the category cards
        /// in the given panel. It also refills the shared currentGroups dictionary with the same
        /// lists the cards use.
        /// </summary>
        private async Task LoadReferenceGroupsAsync(
    FlowLayoutPanel list,
    Dictionary<string, List<ReferenceFileItem>> currentGroups)
        {
            var res = await ServerAuth.GetReferenceFilesAsync(_currentPlayer ?? "", _sessionKey ?? "");
            // The panel and dictionary are cleared before the success check. On failure the old
            // cards are gone, and the error is shown both in a message box and as text in the
            // panel.
            list.Controls.Clear();
            currentGroups.Clear();

            if (!res.Success)
            {
                MessageBox.Show(res.Message ?? "Failed to load references.", "Reference Files");
                list.Controls.Add(EmptyText(res.Message ?? "Failed to load references."));
                return;
            }

            var files = res.Files ?? new List<ReferenceFileItem>();
            var groups = BuildReferenceGroups(files);

            foreach (var kv in groups)
                currentGroups[kv.Key] = kv.Value;

            foreach (var g in groups)
            {
                // Per-iteration locals, so each card's click handler opens its own category and
                // file list.
                string catName = g.Key;
                var catFiles = g.Value;

                list.Controls.Add(ReferenceCategoryCard(
                    catName,
                    catFiles.Count,
                    () => ShowReferenceCategoryPage(
                        catName,
                        catFiles,
                        async () => await LoadReferenceGroupsAsync(list, currentGroups)
                    )
                ));
            }
        }

        /// <summary>
        /// Sorts reference files into five fixed categories by file extension. All five keys are
        /// always present, so an empty category still gets a card showing zero.
        /// </summary>
        private Dictionary<string, List<ReferenceFileItem>> BuildReferenceGroups(List<ReferenceFileItem> files)
        {
            var groups = new Dictionary<string, List<ReferenceFileItem>>()
            {
                { ".EXE Files", new List<ReferenceFileItem>() },
                { ".DLL Files", new List<ReferenceFileItem>() },
                { ".ASI Files", new List<ReferenceFileItem>() },
                { ".CS Files", new List<ReferenceFileItem>() },
                { "Others", new List<ReferenceFileItem>() }
            };

            foreach (var f in files ?? new List<ReferenceFileItem>())
            {
                // Extensions are compared in lower case; for example "Mod.DLL" gives ".dll" and
                // lands in ".DLL Files". A file with no extension gives "" and goes to Others.
                string ext = (Path.GetExtension(f.FileName ?? "") ?? "").ToLowerInvariant();

                if (ext == ".exe") groups[".EXE Files"].Add(f);
                else if (ext == ".dll") groups[".DLL Files"].Add(f);
                else if (ext == ".asi") groups[".ASI Files"].Add(f);
                else if (ext == ".cs" || ext == ".csx") groups[".CS Files"].Add(f);
                else groups["Others"].Add(f);
            }

            return groups;
        }

        /// <summary>
        /// A 300×94 rounded card for one category, showing its name, a count line and a View button
        /// that runs the given open action.
        /// </summary>
        private Panel ReferenceCategoryCard(string title, int count, Action open)
        {
            Panel card = RoundedPanel(new Size(300, 94), new Point(0, 0), Color.FromArgb(31, 33, 35));
            card.Margin = new Padding(0, 0, 14, 14);

            Label name = new Label
            {
                Text = title,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Location = new Point(14, 12),
                Size = new Size(210, 24)
            };

            Label sub = new Label
            {
                Text = count == 0 ? "No references yet" : $"{count} trusted reference(s)",
                ForeColor = TextSub,
                Location = new Point(14, 40),
                Size = new Size(200, 20)
            };

            Button view = BlueButton("View", new Point(210, 30), new Size(70, 30));
            view.Click += (s, e) => open();

            card.Controls.AddRange(new Control[] { name, sub, view });
            return card;
        }

        /// <summary>
        /// Replaces the tab body with one category's reference table, a search box and a sort
        /// selector. The given items list is filtered and sorted again on each change, and reload
        /// is called after a successful delete.
        /// </summary>
        private void ShowReferenceCategoryPage(
    string category,
    List<ReferenceFileItem> items,
    Func<Task> reload)
        {
            if (_adminTabBody == null) return;

            _adminTabBody.Controls.Clear();

            Button back = new Button
            {
                Text = "← Reference Files",
                ForeColor = TextSub,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                Location = new Point(0, 0),
                Cursor = Cursors.Hand
            };
            back.FlatAppearance.BorderSize = 0;

            // Going back rebuilds the whole overview, which fetches the references from the server
            // again.
            back.Click += async (s, e) =>
            {
                await ShowReferenceFilesTabAsync();
            };

            Label title = new Label
            {
                Text = category,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(0, 36)
            };

            TextBox search = new TextBox
            {
                Location = new Point(0, 72),
                Size = new Size(260, 28),
                BackColor = Color.FromArgb(20, 22, 24),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10F)
            };

            ComboBox sort = new ComboBox
            {
                Location = new Point(275, 72),
                Size = new Size(130, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(20, 22, 24),
                ForeColor = Color.White
            };

            sort.Items.AddRange(new object[] { "Newest", "Oldest", "File Name" });
            // Set before the SelectedIndexChanged handler is attached, so this does not trigger a
            // filter pass; the explicit call at the end does the first render.
            sort.SelectedIndex = 0;

            FlowLayoutPanel listPanel = new FlowLayoutPanel
            {
                Location = new Point(0, 112),
                Size = new Size(638, 400),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };

            _adminTabBody.Controls.AddRange(new Control[]
            {
        back, title, search, sort, listPanel
            });

            // Rebuilds the table from items. It keeps entries whose reference name, file name,
            // hash or uploader contains the trimmed query, ignoring case, then orders them by the
            // selected sort.
            void ApplyFilter()
            {
                string q = (search.Text ?? "").Trim().ToLowerInvariant();
                string order = sort.SelectedItem?.ToString() ?? "Newest";

                IEnumerable<ReferenceFileItem> filtered = items ?? new List<ReferenceFileItem>();

                if (!string.IsNullOrWhiteSpace(q))
                {
                    filtered = filtered.Where(x =>
                        (x.ReferenceName ?? "").ToLowerInvariant().Contains(q) ||
                        (x.FileName ?? "").ToLowerInvariant().Contains(q) ||
                        (x.Sha256 ?? "").ToLowerInvariant().Contains(q) ||
                        (x.UploadedBy ?? "").ToLowerInvariant().Contains(q)
                    );
                }

                // Newest is the fallback for any selection other than Oldest or File Name. Both
                // date sorts order by CreatedAt as stored, and File Name sorts ascending.
                if (order == "Oldest")
                    filtered = filtered.OrderBy(x => x.CreatedAt);
                else if (order == "File Name")
                    filtered = filtered.OrderBy(x => x.FileName);
                else
                    filtered = filtered.OrderByDescending(x => x.CreatedAt);

                // Old rows are cleared and disposed before the header row is added again at the
                // top.
                ClearAndDispose(listPanel);
                listPanel.Controls.Add(ReferenceTableHeader());

                // Wraps reload so that a null reload is skipped instead of being invoked.
                Func<Task> afterDeleteReload = async () =>
                {
                    if (reload != null)
                        await reload();
                };

                // A deleted reference leaves this page's list too, since the reload only refills
                // the overview.
                foreach (var rf in filtered)
                    listPanel.Controls.Add(ReferenceTableRow(rf, async () => { items?.Remove(rf); ApplyFilter(); await afterDeleteReload(); }));

                // A count of 1 means only the header was added, so no item passed the filter.
                if (listPanel.Controls.Count == 1)
                    listPanel.Controls.Add(EmptyText("No matching references."));
            }

            search.TextChanged += (s, e) => ApplyFilter();
            sort.SelectedIndexChanged += (s, e) => ApplyFilter();

            ApplyFilter();
        }

        /// <summary>
        /// Column header row whose label x-positions (8, 52, 205, 378) match the columns in
        /// ReferenceTableRow.
        /// </summary>
        private Panel ReferenceTableHeader()
        {
            Panel head = new Panel
            {
                Size = new Size(610, 28),
                BackColor = Color.FromArgb(24, 26, 28),
                Margin = new Padding(0, 0, 0, 4)
            };

            head.Controls.Add(new Label { Text = "ID", ForeColor = TextSub, Location = new Point(8, 6), Size = new Size(40, 18) });
            head.Controls.Add(new Label { Text = "File Name", ForeColor = TextSub, Location = new Point(52, 6), Size = new Size(150, 18) });
            head.Controls.Add(new Label { Text = "SHA256", ForeColor = TextSub, Location = new Point(205, 6), Size = new Size(170, 18) });
            head.Controls.Add(new Label { Text = "Added By", ForeColor = TextSub, Location = new Point(378, 6), Size = new Size(85, 18) });

            return head;
        }

        /// <summary>
        /// One 610×48 table row for a reference file, with a View button that shows every field and
        /// a Delete button that asks for confirmation, deletes on the server, then runs
        /// afterDelete.
        /// </summary>
        private Panel ReferenceTableRow(ReferenceFileItem rf, Func<Task> afterDelete)
        {
            Panel row = new Panel
            {
                Size = new Size(610, 48),
                BackColor = Color.FromArgb(42, 44, 46),
                Margin = new Padding(0, 0, 0, 6)
            };

            // Long hashes are cut to their first 18 characters plus "..."; a 64-character SHA-256
            // hex string shows 18 characters and "...". A hash of 18 characters or fewer is shown
            // whole, and a blank one is shown as "-".
            string shortSha = string.IsNullOrWhiteSpace(rf.Sha256)
                ? "-"
                : rf.Sha256.Length > 18 ? rf.Sha256.Substring(0, 18) + "..." : rf.Sha256;

            row.Controls.Add(new Label
            {
                Text = rf.Id.ToString(),
                ForeColor = TextSub,
                Location = new Point(8, 15),
                Size = new Size(40, 18)
            });

            row.Controls.Add(new Label
            {
                Text = rf.FileName,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(52, 8),
                Size = new Size(150, 18),
                AutoEllipsis = true
            });

            row.Controls.Add(new Label
            {
                Text = $"{rf.FileSize} bytes",
                ForeColor = TextSub,
                Font = new Font("Segoe UI", 8F),
                Location = new Point(52, 26),
                Size = new Size(150, 16),
                AutoEllipsis = true
            });

            row.Controls.Add(new Label
            {
                Text = shortSha,
                ForeColor = TextSub,
                Location = new Point(205, 15),
                Size = new Size(170, 18),
                AutoEllipsis = true
            });

            row.Controls.Add(new Label
            {
                Text = rf.UploadedBy,
                ForeColor = TextSub,
                Location = new Point(378, 15),
                Size = new Size(80, 18),
                AutoEllipsis = true
            });

            Button view = BlueButton("View", new Point(462, 10), new Size(60, 28));
            // The full, uncut hash and the notes appear only in this dialog, not in the row
            // itself.
            view.Click += (s, e) =>
            {
                MessageBox.Show(
                    $"ID: {rf.Id}\n" +
                    $"File: {rf.FileName}\n" +
                    $"Reference: {rf.ReferenceName}\n" +
                    $"SHA256: {rf.Sha256}\n" +
                    $"Size: {rf.FileSize} bytes\n" +
                    $"Added By: {rf.UploadedBy}\n" +
                    $"Date: {rf.CreatedAt}\n" +
                    $"Notes: {rf.Notes}",
                    "Reference File",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            };

            Button delete = new Button
            {
                Text = "Delete",
                Location = new Point(530, 10),
                Size = new Size(70, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(120, 45, 45),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            delete.FlatAppearance.BorderSize = 0;

            delete.Click += async (s, e) =>
            {
                // Any answer other than Yes, including closing the dialog, cancels the delete
                // before a server call is made.
                if (MessageBox.Show(
                    "Delete reference '" + rf.ReferenceName + "' permanently?",
                    "Delete Reference",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                ) != DialogResult.Yes)
                {
                    return;
                }

                // The delete is sent by the reference's numeric Id, not by its name or hash.
                var res = await ServerAuth.DeleteReferenceFileAsync(_currentPlayer ?? "", _sessionKey ?? "", rf.Id);
                MessageBox.Show(
                    res.Message ?? (res.Success ? "Reference deleted." : "Failed."),
                    "Reference Files",
                    MessageBoxButtons.OK,
                    res.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning
                );

                // The afterDelete callback, which removes the item locally and reloads, runs only
                // when the server reports success.
                if (res.Success && afterDelete != null)
                    await afterDelete();
            };

            row.Controls.AddRange(new Control[] { view, delete });
            return row;
        }

        /// <summary>
        /// Hashes the player's gta_sa.exe in the game folder and compares it with the reference
        /// hashes the server holds for that file name, returning a text report. Every outcome,
        /// including early exits and exceptions, is returned as report text under the FILE_COMPARE
        /// header.
        /// </summary>
        private async Task<string> BuildFileCompareReportAsync()
        {
            try
            {
                string gta = SAMP.GetGamePath();
                if (string.IsNullOrWhiteSpace(gta) || !Directory.Exists(gta))
                    return BuildSecurityReportHeader("FILE_COMPARE") + "GTA folder not found.";

                string filePath = Path.Combine(gta, "gta_sa.exe");

                if (!File.Exists(filePath))
                    return BuildSecurityReportHeader("FILE_COMPARE") + "gta_sa.exe not found in GTA folder.";

                string hash = SafeSha256(filePath);
                long size = new FileInfo(filePath).Length;
                // Stays "unknown" when version info cannot be read or has no FileVersion.
                string version = "unknown";

                try
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filePath);
                    version = fvi.FileVersion ?? "unknown";
                }
                catch { }

                // Asks only for references registered under the file name "gta_sa.exe", so
                // references uploaded under other file names are not compared here.
                var refs = await ServerAuth.GetReferenceHashesAsync(
                    _currentPlayer ?? "",
                    _sessionKey ?? "",
                    "gta_sa.exe"
                );

                var sb = new List<string>();

                sb.Add("File: gta_sa.exe");
                sb.Add("Path: " + filePath);
                sb.Add($"Size: {size}");
                sb.Add("Version: " + version);
                sb.Add("SHA256: " + hash);
                sb.Add("----------------------------------------");

                // The report body has three outcomes: REFERENCE_ERROR when the request fails,
                // NO_REFERENCES when none exist, or a list of MATCH or NO_REFERENCE_MATCH lines.
                if (!refs.Success)
                {
                    sb.Add("REFERENCE_ERROR | Unable to load reference hashes: " + (refs.Message ?? "unknown"));
                }
                else if (refs.References.Count == 0)
                {
                    sb.Add("NO_REFERENCES | No trusted gta_sa.exe references uploaded yet.");
                }
                else
                {
                    // Hashes are compared ignoring case, so uppercase and lowercase hex forms of
                    // the same digest still match. Every matching reference is listed, not just
                    // the first.
                    var matches = refs.References
                        .Where(r => string.Equals(r.Sha256, hash, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (matches.Count > 0)
                    {
                        foreach (var m in matches)
                        {
                            sb.Add($"MATCH | {m.ReferenceName} | SHA256:{m.Sha256} | UploadedBy:{m.UploadedBy} | {m.CreatedAt}");
                        }
                    }
                    else
                    {
                        sb.Add("NO_REFERENCE_MATCH | Player gta_sa.exe does not match any trusted reference hash.");

                        // When nothing matches, at most ten references are listed for comparison.
                        foreach (var r in refs.References.Take(10))
                        {
                            sb.Add($"REFERENCE | {r.ReferenceName} | SHA256:{r.Sha256} | UploadedBy:{r.UploadedBy} | {r.CreatedAt}");
                        }
                    }
                }

                // The collected lines are joined with the platform newline and appended after the
                // header.
                return BuildSecurityReportHeader("FILE_COMPARE") + string.Join(Environment.NewLine, sb);
            }
            catch (Exception ex)
            {
                return BuildSecurityReportHeader("FILE_COMPARE") + "Failed to compare file: " + ex.Message;
            }
        }
    }
}
