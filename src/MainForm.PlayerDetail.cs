/*
 * Loads one player's detail from the server into a results list, replacing its contents. On
 * success it adds an optional ban banner and one row per field, then shows the caller's player bar
 * with the name and id. On failure only the error notice remains.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using SAMPLauncher.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace SAMPLauncher;

public partial class MainForm : Form
{
    // ================= PLAYER DETAIL =================
    private async Task LoadPlayerDetailAsync(
        string name,
        FlowLayoutPanel results,
        Panel player,
        Label playerTitle,
        Button searchAgain)
    {
        // The loading notice is replaced once the request returns.
        results.Controls.Clear();
        results.Controls.Add(NoticeLabel("Loading player details..."));

        // The name is trimmed before it is sent.
        var detail = await ServerAuth.GetPlayerDetailAsync(
            _currentPlayer ?? "",
            _sessionKey ?? "",
            name.Trim()
        );

        results.Controls.Clear();

        if (!detail.Success)
        {
            results.Controls.Add(NoticeLabel(detail.Message ?? "Unable to load player details."));
            return;
        }

        // A Banned value above zero adds a red banner as the first entry, above the rows.
        if (detail.Banned > 0)
        {
            Panel banned = new Panel
            {
                Size = new Size(565, 34),
                BackColor = Color.FromArgb(45, 48, 50)
            };

            Label text = new Label
            {
                Text = $"⛔ BANNED • {detail.BanReason}",
                ForeColor = Color.FromArgb(255, 95, 95),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(12, 8),
                Size = new Size(540, 18),
                AutoEllipsis = true
            };

            banned.Controls.Add(text);
            results.Controls.Add(banned);
        }
        
        
        // Rows are appended in display order because the list stacks top to bottom; unlike the
        // overview tab, this view also lists the client IP, last online time and GPCI.
        results.Controls.Add(Row("ID", detail.Id.ToString()));
        results.Controls.Add(Row("Name", detail.PlayerName));
        results.Controls.Add(Row("Level", detail.Level.ToString()));
        results.Controls.Add(Row("Admin Power", detail.Power.ToString()));
        results.Controls.Add(Row("Helper", detail.Helper.ToString()));
        results.Controls.Add(Row("Team/Faction", detail.TeamName));
        results.Controls.Add(Row("Rank", detail.RankName));
        results.Controls.Add(Row("Premium", detail.Premium.ToString()));
        results.Controls.Add(Row("Discord ID", detail.DiscordID));
        results.Controls.Add(Row("Email", detail.Email));
        results.Controls.Add(Row("Client IP", detail.Ip));
        results.Controls.Add(Row("Last Online", detail.LastOnline));
        results.Controls.Add(Row("GPCI", detail.Gpci));

        // The player bar is shown only on success, above the detail rows; on failure the results
        // list shows the error.
        player.Visible = true;
        playerTitle.Text = $"{detail.PlayerName}  •  ID {detail.Id}";
        searchAgain.Text = "< Search Again";
    }

}
