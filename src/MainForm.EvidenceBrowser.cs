/*
 * Fills the evidence area of the admin player view with one category of captures fetched from the
 * server. Image categories become a wrapping grid of image cards. Text categories become a single
 * column of text cards, except modules, which are sorted first and shown as one module grid.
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
    // ==================== EVIDENCE PAGE ====================
    private async void LoadEvidence(string key)
    {
        // Returns early when the evidence panel does not exist yet or this category is already
        // shown. The key is recorded before any await, so clicking the same tab again while it
        // loads does nothing.
        if (evBody is null || key == currentEvidenceTab) return;
        currentEvidenceTab = key; evBody.Controls.Clear();
        FlowLayoutPanel grid = new FlowLayoutPanel { Location = new Point(0,0), Size = new Size(595, 307), AutoScroll=true, BackColor=Color.Transparent, WrapContents=true, FlowDirection=FlowDirection.LeftToRight };
        evBody.Controls.Add(grid); IReadOnlyList<EvidenceItem> items;
        // These four keys go to the image endpoint and lay out left to right with wrapping; every
        // other key goes to the text list endpoint below.
        if (key=="screenshots" || key=="launching" || key=="random" || key=="buttons")
        {
            var images = await ServerAuth.GetEvidenceImagesAsync(_currentPlayer??"", _sessionKey??"", key); if (!images.Success){Notice(images.Message??"Unable to load evidence.");return;} Notice($"Loading {images.Items.Count} images...");
            foreach (var item in images.Items) grid.Controls.Add(MakeImageEvidenceCard(item));
            grid.Controls.RemoveAt(0); return;
        }
        var res = await ServerAuth.ListEvidenceAsync(_currentPlayer??"", _sessionKey??"", key); if(!res.Success){Notice(res.Message??"Unable to load evidence.");return;}
        items = res.Items; if(items.Count==0){Notice("No captures.");return;}
        if (key=="modules") SortModules(items);
        // Text captures stack in one non-wrapping column, unlike the image grid set up above.
        grid.FlowDirection=FlowDirection.TopDown; grid.WrapContents=false;
        if (key=="modules") grid.Controls.Add(ModuleGrid(items)); else foreach (var item in items) grid.Controls.Add(TextCard(item));
    }
}
