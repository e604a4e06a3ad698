/*
 * Loads the live catalogue page by page into memory, labels each channel with a country once,
 * fills the country and category filter lists, and then rebuilds the visible grid from those
 * cached lists whenever the search text or a filter changes. The _loaded flag keeps ApplyFilters
 * idle until a load has succeeded. A failed page shows its message with a retry button that reruns
 * the whole load. Clicking a channel starts playback with the currently shown list as its context.
 */
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace PelvaDex.App.Views;

/// <summary>The live-TV browse page: the whole live catalogue in a filterable channel grid.</summary>
public sealed partial class LivePage : Page
{
    /// <summary>
    /// Each sentinel heads its filter list, and ApplyFilters treats a selection equal to it as no
    /// filter.
    /// </summary>
    private const string AllCountries = "All countries";
    private const string AllGroups = "All categories";

    private const int PageSize = 200;
    /// <summary>
    /// The cap is checked before each request and pages are appended whole, so with full 200-item
    /// pages the loop stops after 25 pages at exactly 5000.
    /// </summary>
    private const int MaxChannels = 5000;

    private List<EntryItem> _channels = [];
    private Dictionary<EntryItem, string?> _countries = new();
    private bool _loaded;

    public LivePage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // A return visit keeps the cached channels and filter selections instead of refetching,
        // while a failed load leaves _loaded false so the next visit tries again.
        if (_loaded)
        {
            return;
        }
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        Busy.IsActive = true;
        EmptyPanel.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;

        var channels = new List<EntryItem>();
        var page = 0;
        while (channels.Count < MaxChannels)
        {
            var result = await App.Services.Api.EntriesAsync(
                App.Services.DeviceKey, page, PageSize, "live");
            // Items from earlier pages are dropped, and _channels, _countries and _loaded keep
            // their previous values.
            if (!result.IsSuccess || result.Data is null)
            {
                Busy.IsActive = false;
                EmptyText.Text = result.Message;
                RetryButton.Visibility = Visibility.Visible;
                EmptyPanel.Visibility = Visibility.Visible;
                return;
            }
            channels.AddRange(result.Data.Items);
            if (!result.Data.HasMore)
            {
                break;
            }
            page++;
        }

        _channels = channels;
        // Labelling once here spares the filter from reclassifying. Channels whose label is null
        // appear only under the all-countries choice.
        _countries = channels.ToDictionary(c => c, CountryClassifier.LabelFor);
        _loaded = true;

        CountryFilter.ItemsSource = new[] { AllCountries }
            .Concat(_countries.Values.OfType<string>().Distinct().OrderBy(c => c)).ToList();
        CountryFilter.SelectedIndex = 0;

        GroupFilter.ItemsSource = new[] { AllGroups }
            .Concat(channels.Select(c => c.GroupTitle).Where(g => !string.IsNullOrWhiteSpace(g))
                .Distinct().OrderBy(g => g)).ToList();
        GroupFilter.SelectedIndex = 0;

        Busy.IsActive = false;
        ApplyFilters();
    }

    /// <summary>Recomputes the visible channels from the search box and both filters.</summary>
    private void ApplyFilters()
    {
        if (!_loaded)
        {
            return;
        }

        var text = SearchBox.Text?.Trim() ?? string.Empty;
        var country = CountryFilter.SelectedItem as string;
        var group = GroupFilter.SelectedItem as string;

        var filtered = _channels.AsEnumerable();
        if (country is not null && country != AllCountries)
        {
            // Every channel is a key, so a null label simply never equals a chosen country.
            filtered = filtered.Where(c => _countries.GetValueOrDefault(c) == country);
        }
        if (group is not null && group != AllGroups)
        {
            filtered = filtered.Where(c => c.GroupTitle == group);
        }
        if (text.Length > 0)
        {
            filtered = filtered.Where(c =>
                c.DisplayTitle.Contains(text, StringComparison.OrdinalIgnoreCase));
        }

        // The list is materialised once, so the empty check and the playback context see the same
        // snapshot.
        var results = filtered.ToList();
        ChannelList.ItemsSource = results;
        EmptyText.Text = "No channels match.";
        RetryButton.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnFilterChanged(object sender, object e) => ApplyFilters();

    private async void OnRetryClick(object sender, RoutedEventArgs e) => await LoadAsync();

    private void OnChannelClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not EntryItem entry)
        {
            return;
        }
        // The grid's current filtered list becomes the playback context, with the full catalogue
        // used when ItemsSource is not a list of entries.
        var context = ChannelList.ItemsSource as IReadOnlyList<EntryItem> ?? _channels;
        Nav.Play(new PlaybackRequest { Entry = entry, ChannelContext = context });
    }
}
