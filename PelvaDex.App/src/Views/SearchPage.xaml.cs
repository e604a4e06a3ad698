/*
 * Searches entries through the API from a text box and shows the matches in a grid. A search
 * starts in one of three ways: a pause in typing lets the timer fire a type-ahead search that
 * leaves history alone, Enter searches and records the term, and a recent-search button does the
 * same with its own text. All three paths run SearchAsync, which numbers each call so that a
 * slower earlier reply cannot overwrite a newer one. Clicking a result opens it along with the
 * live items of the current results.
 */
using System.Linq;
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace PelvaDex.App.Views;

public sealed partial class SearchPage : Page
{
    private readonly DispatcherTimer _typeDebounce = new() { Interval = TimeSpan.FromMilliseconds(400) };
    // Counts the searches started; only the newest one's reply is shown.
    private int _searchCount;

    public SearchPage()
    {
        InitializeComponent();
        _typeDebounce.Tick += async (_, _) =>
        {
            // Stopping first makes each pause fire a single search; otherwise the timer would
            // repeat the same query every 400 ms.
            _typeDebounce.Stop();
            await SearchAsync(QueryBox.Text, false);   // type-ahead: results only, no history
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) => RefreshRecents();

    /// <summary>
    /// Stops a pending type-ahead search from running after the page is left.
    /// </summary>
    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) => _typeDebounce.Stop();

    private void RefreshRecents() => RecentHost.ItemsSource = App.Services.Settings.RecentSearches();

    // Each keystroke restarts the debounce timer; the search fires once the user pauses,
    // so only committed queries end up in the recent-search list.
    private void OnQueryTextChanged(object sender, TextChangedEventArgs e)
    {
        _typeDebounce.Stop();
        // Fewer than two trimmed characters, such as " a ", only cancels the timer; Enter can
        // still search any non-empty term.
        if (QueryBox.Text.Trim().Length >= 2)
            _typeDebounce.Start();
    }

    private async void OnQueryKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Cancels a pending type-ahead search that would otherwise repeat this one without
        // recording it.
        _typeDebounce.Stop();
        await SearchAsync(QueryBox.Text, recordRecent: true);
    }

    private async void OnRecentClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Content is string q)
        {
            QueryBox.Text = q;
            // Cancels any type-ahead search still pending from earlier typing.
            _typeDebounce.Stop();
            await SearchAsync(q, recordRecent: true);
        }
    }

    private async System.Threading.Tasks.Task SearchAsync(string query, bool recordRecent)
    {
        var term = query.Trim();
        // Whitespace-only input returns before touching the spinner or the grid.
        if (term.Length == 0) return;

        if (recordRecent)                           // only committed searches enter history
        {
            App.Services.Settings.AddRecentSearch(term);
            RefreshRecents();
        }

        Busy.IsActive = true;
        EmptyText.Visibility = Visibility.Collapsed;
        // Clears the old results so they are not shown while the new request runs.
        ResultsGrid.ItemsSource = null;

        // For example, search 1 is still waiting when search 2 sets the count to 2, so search 1's
        // reply fails the check below and is ignored.
        var search = ++_searchCount;
        var res = await App.Services.Api.EntriesAsync(App.Services.DeviceKey, query: term, size: 100, collapse: true);
        // A newer search started meanwhile owns the grid and the spinner, so this reply is dropped.
        if (search != _searchCount) return;
        Busy.IsActive = false;

        if (!res.IsSuccess || res.Data is null)
        {
            EmptyText.Text = res.Message;
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        if (res.Data.Items.Count == 0)
        {
            EmptyText.Text = $"Nothing found for \"{term}\".";
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        ResultsGrid.ItemsSource = res.Data.Items;
    }

    private void OnResultClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not EntryItem entry) return;
        // Siblings are null unless the grid holds an IReadOnlyList of entries, and only live items
        // are passed on.
        var siblings = (ResultsGrid.ItemsSource as System.Collections.Generic.IReadOnlyList<EntryItem>)?
            .Where(i => i.IsLive).ToList();
        Nav.OpenEntry(entry, siblings);
    }
}
