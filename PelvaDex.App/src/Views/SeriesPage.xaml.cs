/*
 * Shows one series' episodes season by season after the page is navigated to with a series entry.
 * LoadAsync fetches and sorts the episodes, fills the season picker and picks an up-next episode.
 * Setting the picker's index then runs OnSeasonChanged, which filters the stored episodes by the
 * chosen label. Episode clicks and the up-next button both hand a PlaybackRequest to Nav.Play.
 */
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PelvaDex.App.Views;

/// <summary>Episode picker for a series hub: pick a season, start or resume an episode.</summary>
public sealed partial class SeriesPage : Page
{
    // Fields, not locals: SeasonPicker.SelectedIndex is set at the end of LoadAsync,
    // after an awaited network call, and the SelectionChanged handler runs on the next
    // dispatcher tick — by then a method-scoped local would already be gone.
    private List<EntryItem> _episodes = new();
    /// <summary>
    /// Set by LoadAsync and read when the up-next button is clicked.
    /// </summary>
    private EntryItem? _upNext;
    /// <summary>
    /// FindUpNext reads its SeriesKey to look up the last finished episode.
    /// </summary>
    private EntryItem? _series;

    public SeriesPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Any other parameter leaves the page blank.
        if (e.Parameter is not EntryItem series) return;
        _series = series;
        TitleText.Text = series.DisplayTitle;
        // A missing or relative logo leaves the poster unset.
        if (Uri.TryCreate(series.TvgLogo, UriKind.Absolute, out var uri))
            Poster.Source = new BitmapImage(uri);

        await LoadAsync(series);
    }

    private async Task LoadAsync(EntryItem series)
    {
        Busy.IsActive = true;
        var res = await App.Services.Api.SeriesDetailsAsync(App.Services.DeviceKey, series.SeriesKey);
        Busy.IsActive = false;

        if (!res.IsSuccess || res.Data is null || res.Data.Items.Count == 0)
        {
            // A successful reply with no items reads "No episodes found."; a failed one shows the
            // API message.
            EmptyText.Text = res.IsSuccess ? "No episodes found." : res.Message;
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        // A missing season counts as 1 and a missing episode as 0, so unnumbered episodes sort to
        // the front of season 1.
        _episodes = res.Data.Items
            .OrderBy(i => i.SeasonNumber ?? 1).ThenBy(i => i.EpisodeNumber ?? 0)
            .ToList();

        var seasons = _episodes.Select(e => e.SeasonNumber ?? 1).Distinct().OrderBy(s => s).ToList();
        // For example, one season of eight episodes reads "1 season · 8 episodes".
        SubtitleText.Text = $"{seasons.Count} season{(seasons.Count == 1 ? "" : "s")} · {_episodes.Count} episodes";
        SeasonPicker.ItemsSource = seasons.Select(s => $"Season {s}").ToList();

        _upNext = FindUpNext();
        if (_upNext is not null)
        {
            UpNextButton.Visibility = Visibility.Visible;
            UpNextLabel.Text = _upNext.HasResume ? $"Resume {_upNext.EpisodeBadge}" : $"Continue {_upNext.EpisodeBadge}";
        }

        // seasons has at least one entry because the empty case returned earlier; Math.Max turns a
        // not-found index of -1 into 0.
        var startSeason = _upNext is null ? seasons.First() : _upNext.SeasonNumber ?? 1;
        SeasonPicker.SelectedIndex = Math.Max(0, seasons.IndexOf(startSeason));
    }

    // A resumable episode wins. Otherwise the episode after the most recently
    // finished one, or null when nothing has been watched.
    private EntryItem? FindUpNext()
    {
        // Takes the first resumable episode in sort order, so the earliest season and episode
        // wins.
        var inProgress = _episodes.FirstOrDefault(e => e.HasResume);
        if (inProgress is not null) return inProgress;

        var seriesKey = _series?.SeriesKey;
        if (seriesKey is null) return null;
        var last = App.Services.Settings.LastFinishedEpisode(seriesKey);
        if (last is null) return null;

        // The list spans all seasons, so after the last episode of season 1 this returns season
        // 2's first episode. After the final episode it returns null.
        var idx = _episodes.FindIndex(e =>
            (e.SeasonNumber ?? 1) == last.Value.Season && e.EpisodeNumber == last.Value.Episode);
        return idx >= 0 && idx + 1 < _episodes.Count ? _episodes[idx + 1] : null;
    }

    private void OnSeasonChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SeasonPicker.SelectedItem is not string s) return;
        // Undoes the "Season {s}" label format; a label that doesn't parse falls back to season 1.
        var season = int.TryParse(s.Replace("Season ", ""), out var n) ? n : 1;
        EpisodeList.ItemsSource = _episodes.Where(i => (i.SeasonNumber ?? 1) == season).ToList();
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => Nav.Back();

    private void OnEpisodeClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is EntryItem entry)
            Nav.Play(new PlaybackRequest { Entry = entry });
    }

    private void OnUpNextClick(object sender, RoutedEventArgs e)
    {
        if (_upNext is not null)
            Nav.Play(new PlaybackRequest { Entry = _upNext });
    }
}
