/*
 * Shows launcher name and URL changes on an admin page, fetched from the server and kept in a
 * shared five-minute cache. The page builds a search box and a result list and first loads the
 * unfiltered changes. Each explicit search clears the cache time so the loader goes to the server.
 * The loader keeps only NAME and URL entries, upper-cased, and renders each as a change card.
 */
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using SAMPLauncher.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace SAMPLauncher;

public partial class MainForm : Form
{
    /// <summary>
    /// While the cache is under five minutes old, the cached list is shown and the search text is
    /// not used at all; otherwise the server is asked with the trimmed search.
    /// </summary>
    private async Task LoadNameURLChangesAsync(
        FlowLayoutPanel results,
        string search)
    {
        results.Controls.Clear();

        results.Controls.Add(NoticeLabel("Loading..."));

        // =====================
        // GLOBAL CACHE CHECK
        // =====================
        if (_cachedChanges is not null &&
            (DateTime.Now - _cacheTime).TotalMinutes < 5)
        {
            results.Controls.Clear();

            foreach (var c in _cachedChanges)
            {
                results.Controls.Add(
                    ChangeCard(
                        $"{c.Player} changed {c.Type} from {c.Old} to {c.New}",
                        c.Type,
                        c.Time
                    )
                );
            }

            return;
        }

        var response =
            await ServerAuth.GetNameURLChangesAsync(
                _currentPlayer ?? "",
                _sessionKey ?? "",
                search.Trim()
            );

        results.Controls.Clear();

        // On failure the previous cache and its time are left as they were.
        if (!response.Success)
        {
            results.Controls.Add(
                NoticeLabel(
                    response.Message ??
                    "Unable to load launcher changes."
                )
            );

            return;
        }

        // =====================
        // FILTER ONLY NAME / URL
        // =====================
        _cachedChanges.Clear();

        // Types are compared upper-cased, so "url" and "Url" both count and are stored as "URL";
        // every other type is dropped.
        foreach (var c in response.Changes)
        {
            var type = (c.Type ?? "").ToUpper();

            if (type != "NAME" && type != "URL")
                continue;

            _cachedChanges.Add(
                new PlayerChangeItem
                {
                    Player = c.Player,
                    Type = type,
                    Old = c.Old,
                    New = c.New,
                    Time = c.Time
                }
            );
        }

        // The time is stamped after a successful fetch even when no entry passed the filter.
        _cacheTime = DateTime.Now;

        // =====================
        // NO DATA
        // =====================
        if (_cachedChanges.Count == 0)
        {
            // The empty message depends on whether a search was given.
            results.Controls.Add(
                NoticeLabel(
                    search.Trim() != ""
                        ? "No matching changes."
                        : "No changes."
                )
            );

            return;
        }

        // =====================
        // DISPLAY RESULTS
        // =====================
        foreach (var c in _cachedChanges)
        {
            results.Controls.Add(
                ChangeCard(
                    $"{c.Player} changed {c.Type} from {c.Old} to {c.New}",
                    c.Type,
                    c.Time
                )
            );
        }
    }
    
    /// <summary>
    /// Builds the page and loads the unfiltered list, which may come from the cache.
    /// </summary>
    private async Task ShowNameURLChangesPageAsync()
    {
        ResetAdminBodyScroll();
        body.Controls.Clear();
        activeNavButton = null; // no nav button will show as active
        
        AddAdminPanelTopback(ShowModerationHub, "Name & URL Changes");

        int y = 56;
        TextBox search = AddInput("Player / name / URL", "", ref y);
        // The Search button is placed at a fixed y of 56, beside the search box.
        Button find = BlueButton("Search", new Point(408, 56), new Size(92, 30));
        FlowLayoutPanel results = new FlowLayoutPanel { Location = new Point(23, y + 8), Size = new Size(593, 420), BackColor = Color.Transparent, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        body.Controls.AddRange(new Control[] { find, results });

        // A search asked for by the admin goes to the server, past the five-minute cache, and a
        // narrowed list is not kept in place of the full one.
        async Task Search()
        {
            _cacheTime = DateTime.MinValue;
            await LoadNameURLChangesAsync(results, search.Text);
            if (search.Text.Trim() != "") _cacheTime = DateTime.MinValue;
        }
        find.Click += async (_, _) => await Search();
        search.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await Search(); } };

        await LoadNameURLChangesAsync(results, "");
    }
}
