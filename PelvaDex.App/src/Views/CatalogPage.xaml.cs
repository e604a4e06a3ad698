/*
 * Shows every catalog entry of one kind, movies or series, in a grid that can be narrowed to one
 * category picked from a drop-down built from the cached Home sections. Navigation sets the kind,
 * fills the drop-down and calls Reload. Reload swaps in a new incremental collection that fetches
 * PageSize items per page from the API when the collection asks for them. Changing the category
 * and pressing retry also go through Reload, so the grid is rebuilt each time rather than updated
 * in place.
 */
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Collections.Generic;
using System.Linq;

namespace PelvaDex.App.Views;

/// <summary>
/// Full Movies/Series page: every catalog entry of one kind with category
/// filtering and incremental loading.
/// </summary>
public sealed partial class CatalogPage : Page
{
    private const string AllGroups = "All categories";
    private const int PageSize = 60;

    private string _kind = "movies"; // "movies" | "series"
    private string? _group;          // null = all categories
    private bool _initializing;      // suppress the filter event while composing it

    public CatalogPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // A missing or non-string parameter falls back to movies.
        var kind = e.Parameter as string ?? "movies";
        if (kind == _kind && EntriesGrid.ItemsSource != null)
            return; // back navigation — keep the loaded list and scroll position

        _kind = kind;
        TitleText.Text = _kind == "movies" ? "Movies" : "Series";
        // Filling the drop-down sets SelectedIndex to 0, which raises OnGroupChanged; the flag
        // makes that handler return, so Reload runs once, below, after _group is reset.
        _initializing = true;
        PopulateGroups();
        _initializing = false;
        _group = null;
        Reload();
    }

    /// <summary>Category filter options for this kind, from the cached Home
    /// groups.</summary>
    private void PopulateGroups()
    {
        // With no cached Home data, or no section of this kind, the drop-down holds only the "All
        // categories" option.
        var groups = App.Services.CachedHome?.Sections
            .FirstOrDefault(s => s.Kind == _kind)?.Groups ?? new List<string>();
        GroupFilter.ItemsSource = new[] { AllGroups }.Concat(groups).ToList();
        GroupFilter.SelectedIndex = 0;
    }

    private void Reload()
    {
        EmptyPanel.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;
        Busy.IsActive = true;
        // The loader captures these locals, so every page it fetches keeps the filter it was built
        // with even if the fields change later.
        var kind = _kind;
        var group = _group;
        var coll = new IncrementalEntryCollection(async page =>
        {
            var result = await App.Services.Api.EntriesAsync(
                App.Services.DeviceKey, page: page, size: PageSize,
                kind: kind, group: group,
                collapse: kind == "movies"); // movies show one row per title, not per version
            // A failed call or missing data surfaces as an exception carrying the API message.
            if (!result.IsSuccess || result.Data == null)
                throw new System.InvalidOperationException(result.Message);
            var data = result.Data;

            // Controls are changed through the dispatcher queue rather than directly from inside
            // the loader.
            DispatcherQueue.TryEnqueue(() =>
            {
                Busy.IsActive = false;
                // Only an empty first page counts as empty; with a category set the text is
                // "Nothing in this category." for either kind.
                if (page == 0 && data.Items.Count == 0)
                {
                    EmptyText.Text = group != null ? "Nothing in this category."
                        : kind switch
                        {
                            "movies" => "Your playlist doesn't include movies. If you " +
                                        "expected them, ask your playlist provider.",
                            "series" => "Your playlist doesn't include series. If you " +
                                        "expected them, ask your playlist provider.",
                            _ => "Nothing here yet.",
                        };
                    EmptyPanel.Visibility = Visibility.Visible;
                }
            });
            return (data.Items, data.HasMore);
        });
        // The error message takes the place of the empty text and shows the retry button; Reload
        // hides both again.
        coll.LoadFailed += message => DispatcherQueue.TryEnqueue(() =>
        {
            Busy.IsActive = false;
            EmptyText.Text = message;
            RetryButton.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Visible;
        });
        EntriesGrid.ItemsSource = coll;
    }

    private void OnGroupChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing)
            return;
        var sel = GroupFilter.SelectedItem as string;
        // "All categories" or no selection both mean no filter; an unchanged choice on a loaded
        // grid is ignored.
        var group = (sel == null || sel == AllGroups) ? null : sel;
        if (group == _group && EntriesGrid.ItemsSource != null)
            return;
        _group = group;
        Reload();
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is EntryItem entry)
            Nav.OpenEntry(entry);
    }

    private void OnRetryClick(object sender, RoutedEventArgs e) => Reload();
}
