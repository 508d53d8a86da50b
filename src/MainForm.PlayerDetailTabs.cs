/*
 * Draws the four tabs of the admin player view into the shared body panel. Each tab method first
 * calls SetAdminTabActive, which highlights its tab button and clears the body, and then lays out
 * its own content. That content is overview rows, launcher and session rows, an evidence browser
 * or action buttons. The evidence tab creates a fresh evBody panel and category buttons that call
 * LoadEvidence with a category key.
 */
using System.Drawing;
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
    /// Exactly one of the four tab buttons ends up blue, and clearing the body here lets each tab
    /// draw onto an empty panel.
    /// </summary>
    private void SetAdminTabActive(Button active)
    {
        foreach (Button tab in new[] { tabOverview, tabLauncher, tabEvidence, tabActions })
            tab.BackColor = Color.Transparent;
        active.BackColor = Blue;
        body.Controls.Clear();
    }

    private void ShowAdminOverview(PlayerDetailResponse d, bool launcherOnline)
    {
        SetAdminTabActive(tabOverview);
        int y = 18;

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

    private void ShowAdminLauncher(PlayerDetailResponse d, bool launcherOnline)
    {
        SetAdminTabActive(tabLauncher);
        int y = 18;

        AddSectionTitle(body, "Launcher & Session Information", ref y);
        // The launcher status comes from the caller's flag, not from the detail response.
        AddDetailRow(body, "Launcher", launcherOnline ? "Online" : "Not running / no heartbeat", ref y);
        AddDetailRow(body, "Launcher Version", d.LauncherVersion, ref y);
        AddDetailRow(body, "Computer ID", d.ComputerId, ref y);
        AddDetailRow(body, "Windows", d.OsName, ref y);
        AddDetailRow(body, "PC Name", d.MachineName, ref y);
        AddDetailRow(body, "Windows User", d.WindowsUser, ref y);
        AddDetailRow(body, ".NET Runtime", d.DotnetVersion, ref y);
        AddDetailRow(body, "Last Heartbeat", d.LastHeartbeat, ref y);
        AddDetailRow(body, "Launcher IP", d.SessionIp, ref y);
        AddDetailRow(body, "GPCI", d.Gpci, ref y);
        // A blank hardware id is shown as UNKNOWN.
        AddDetailRow(body, "Hardware ID", string.IsNullOrWhiteSpace(d.HardwareID) ? "UNKNOWN" : d.HardwareID, ref y);
        AddDetailRow(body, "Last IP", d.Ip, ref y);
        AddDetailRow(body, "Last Online", d.LastOnline, ref y);
    }
    
    private void ShowAdminEvidence(PlayerDetailResponse d)
    {
        SetAdminTabActive(tabEvidence);

        FlowLayoutPanel tabs = new FlowLayoutPanel
        {
            Location = new Point(18, 15),
            Size = new Size(595, 68),
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };

        // evBody is replaced on each visit, and LoadEvidence draws into whichever panel the field
        // holds.
        evBody = new FlowLayoutPanel
        {
            Location = new Point(18, 90),
            Size = new Size(595, 313),
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };

        body.Controls.Add(tabs);
        body.Controls.Add(evBody);

        Button[] buttons =
        {
            EvidenceButton("Admin Screenshots", "screenshots"),
            EvidenceButton("Launching", "launching"),
            EvidenceButton("Random Captures", "random"),
            EvidenceButton("Button Presses", "buttons"),
            EvidenceButton("Modules", "modules"),
            EvidenceButton("Processes", "processes"),
            EvidenceButton("GTA Folder", "gta"),
            EvidenceButton("Compare", "compare")
        };
        foreach (Button b in buttons) tabs.Controls.Add(b);
        // Screenshots is the category requested when the tab opens.
        LoadEvidence("screenshots");
    }
    
    private Button EvidenceButton(string text, string key)
    {
        // Labels longer than 12 characters get a 145-pixel button and others 128: "Admin
        // Screenshots" has 17 characters, "Modules" has 7.
        Button button = BlueButton(text, Point.Empty, new Size(text.Length > 12 ? 145 : 128, 28));
        button.Margin = new Padding(0, 0, 8, 0);
        // Each button captures its own key.
        button.Click += (_, _) => LoadEvidence(key);
        return button;
    }
    
    /// <summary>
    /// Lists the security and moderation buttons, with Unban or Ban chosen by the ban flag. Unban
    /// builds a BannedPlayerItem from the detail's id and name and passes
    /// ReloadCurrentPlayerDetailAsync as its callback.
    /// </summary>
    private void ShowAdminActions(PlayerDetailResponse d)
    {
        SetAdminTabActive(tabActions);

        Label title = new Label { Text = "Security and moderation actions", ForeColor = TextSub, AutoSize = true, Location = new Point(22, 18) };
        body.Controls.Add(title);

        // AddActionButton advances x and y by reference, so buttons are placed one after another
        // from (22, 58).
        int x = 22, y = 58;
        AddActionButton("Screenshot", () => LogAction("Screenshot/Discord Report (placeholder)"), ref x, ref y);
        // The returned tasks are discarded, so a click does not wait for the request to finish.
        AddActionButton("Modules", () => _ = RequestSecurityCheckAsync("modules"), ref x, ref y);
        AddActionButton("Processes", () => _ = RequestSecurityCheckAsync("processes"), ref x, ref y);
        AddActionButton("GTA Folder", () => _ = RequestSecurityCheckAsync("gta_folder"), ref x, ref y);
        AddActionButton("Compare Files", () => _ = RequestSecurityCheckAsync("compare_files"), ref x, ref y);

        // Shows only one of Unban or Ban, depending on the ban flag.
        if (d.Banned > 0)
            AddActionButton("Unban", () => _ = ShowUnbanDialogAsync(new BannedPlayerItem { Id = d.Id, PlayerName = d.PlayerName }, ReloadCurrentPlayerDetailAsync), ref x, ref y);
        else
            AddActionButton("Ban", () => _ = ShowBanDialogAsync(d), ref x, ref y);

        AddActionButton("Flag", () => _ = ShowFlagPlayerDialogAsync(d.Id, d.PlayerName), ref x, ref y);
    }
}
