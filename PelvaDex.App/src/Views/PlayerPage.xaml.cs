/*
 * Plays one item at a time from a PlaybackRequest: live channels, catch-up programmes and
 * on-demand titles. TuneAsync runs every switch of item in a fixed order: it saves the outgoing
 * item's progress, detaches the old source, resolves a URL and opens it through an adaptive,
 * FFmpeg or plain MediaSource. The page keeps one MediaPlayer for its whole visit. Audio,
 * subtitle, quality and speed menus are rebuilt from the current _playbackItem, and their choices
 * are written back to App.Services.Settings. A one-second timer drives both chrome auto-hide and
 * the sleep timer, while a separate timer saves resume positions for non-live, non-catch-up items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FFmpegInteropX;
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using PelvaDex.Core.Storage;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;
using Windows.System;

namespace PelvaDex.App.Views;

/// <summary>Live TV, replay/catch-up and VOD playback via MediaPlayerElement
/// with a custom chrome and keyboard/pointer handling. Progress is saved every 15 s.</summary>
public sealed partial class PlayerPage : Page
{
    /// <summary>Quality steps for adaptive streams: label, height cap and the
    /// matching bitrate ceiling (0 means no cap).</summary>
    private static readonly (string Label, int Height, uint BitrateBps)[] QualitySteps =
    {
        ("Auto", 0, 0),
        ("Up to 480p", 480, 1_500_000),
        ("Up to 720p", 720, 3_500_000),
        ("Up to 1080p", 1080, 6_500_000),
        ("Up to 4K", 2160, 16_000_000),
    };

    /// <summary>
    /// Offered playback rates. BuildSpeedMenu checks the entry within 0.01 of the session's current
    /// rate.
    /// </summary>
    private static readonly double[] Speeds = { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 };
    /// <summary>
    /// Sleep-timer choices in minutes. BuildSleepMenu adds an "Off" item before them.
    /// </summary>
    private static readonly int[] SleepSteps = { 30, 60, 90, 120 };

    /// <summary>
    /// Interval of the resume-position timer created by StartProgressTimer.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Idle time before the chrome hides. It is only tested on the one-second _chromeTimer tick, so
    /// hiding happens between 3 and 4 seconds after the last pointer activity.
    /// </summary>
    private static readonly TimeSpan ChromeIdleTimeout = TimeSpan.FromSeconds(3);

    // Session-only mute/volume memory shared across player instances —
    // deliberately not persisted, so relaunching the app always starts unmuted.
    private static double _sessionVolume = 1.0;
    /// <summary>
    /// Written by the player's IsMutedChanged handler and read when a new MediaPlayer is created,
    /// so the next PlayerPage inherits the mute state.
    /// </summary>
    private static bool _sessionMuted;

    /// <summary>
    /// Starts as an empty item so it is never null, and TuneAsync replaces it. SaveProgressAsync
    /// and the connectivity retry always act on this current entry, not on the request's original
    /// one.
    /// </summary>
    private EntryItem _entry = new();
    /// <summary>
    /// Created lazily by the first successful OpenAsync, reused across tunes, and disposed only in
    /// Teardown.
    /// </summary>
    private MediaPlayer? _player;
    private MediaPlaybackItem? _playbackItem;
    /// <summary>
    /// Non-null only when an .m3u8/.m3u URL produced an AdaptiveMediaSource. That decides whether
    /// the quality menu exists.
    /// </summary>
    private AdaptiveMediaSource? _adaptiveSource;
    /// <summary>
    /// Owned by this page and disposed in DetachSource whenever the item changes or the page is
    /// left.
    /// </summary>
    private FFmpegMediaSource? _ffmpegSource;
    private DispatcherTimer? _progressTimer;
    private PlaybackRequest? _request;
    /// <summary>
    /// True only for live entries that are not opened as catch-up. It disables seeking, the speed
    /// menu and progress saving, and enables channel zapping.
    /// </summary>
    private bool _isLive;
    /// <summary>
    /// Set when playback reaches the end, so later periodic or navigation saves cannot overwrite
    /// the completed record with a position. TuneAsync clears it after its own save.
    /// </summary>
    private bool _ended;
    private DateTime _lastPointerActivity = DateTime.UtcNow;
    /// <summary>
    /// Started in OnNavigatedTo and stopped in OnNavigatedFrom. Its one-second tick serves both
    /// chrome hiding and the sleep deadline.
    /// </summary>
    private readonly DispatcherTimer _chromeTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _isFullscreen;
    private bool _isCompact;
    /// <summary>
    /// Absolute UTC deadline of the sleep timer, or null when off.
    /// </summary>
    private DateTime? _sleepAt;
    /// <summary>
    /// Which sleep choice is checked in the menu; 0 means Off.
    /// </summary>
    private int _sleepChoiceMinutes;
    /// <summary>
    /// Kept so OnNavigatedFrom can unsubscribe the same delegate instance it subscribed.
    /// </summary>
    private Action<bool>? _connectivityListener;
    // Cached episode list per series, shared by auto-advance and the
    // prev/next-episode buttons.
    private List<EntryItem>? _seriesEpisodes;
    /// <summary>
    /// The series key the cached list was loaded for. The cache is reused only when the key
    /// matches.
    /// </summary>
    private string? _seriesEpisodesKey;

    public PlayerPage()
    {
        InitializeComponent();
        _chromeTimer.Tick += (_, _) => { HideChromeIfIdle(); CheckSleepTimer(); };
        // Built once here because the sleep menu does not depend on the loaded media.
        BuildSleepMenu();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Any other navigation parameter leaves the page inert: no timer, no connectivity listener
        // and no playback.
        if (e.Parameter is not PlaybackRequest request) return;
        _request = request;
        _chromeTimer.Start();
        // The listener hops onto the page's DispatcherQueue before touching ErrorText and tuning.
        _connectivityListener = online => DispatcherQueue.TryEnqueue(async () =>
        {
            // Auto-reload once the network is back, but only if playback had
            // failed with an error.
            if (online && ErrorText.Visibility == Visibility.Visible)
            {
                await TuneAsync(_entry);
            }
        });
        Connectivity.Changed += _connectivityListener;
        await TuneAsync(request.Entry);
    }

    /// <summary>
    /// Order matters here. Timers stop first so no tick saves during teardown, the window presenter
    /// returns to Default, and progress is saved while _player still exists. SaveProgressAsync
    /// returns early once Teardown has nulled it.
    /// </summary>
    protected override async void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        _progressTimer?.Stop();
        _chromeTimer.Stop();
        if (_connectivityListener != null) Connectivity.Changed -= _connectivityListener;
        // ToggleFullscreen flips back to the Default presenter, so the window is not left
        // fullscreen or compact after leaving.
        if (_isFullscreen) ToggleFullscreen();
        if (_isCompact) ToggleCompactOverlay();
        // Restores the arrow cursor, which HideChromeIfIdle may have cleared in fullscreen.
        ShowChrome();
        await SaveProgressAsync(completed: false);
        Teardown();
    }

    // Only ever called from OnNavigatedFrom (a full leave of the player), never
    // from TuneAsync — switching items keeps the same MediaPlayer and just swaps
    // its source.
    private void Teardown()
    {
        DetachSource();
        if (_player != null)
        {
            // The element is detached from the player before the player is disposed.
            PlayerElement.SetMediaPlayer(null);
            _player.Dispose();
            _player = null;
        }
    }

    // Drops whatever is currently loaded into the long-lived MediaPlayer
    // (IMediaPlaybackSource covers both MediaPlaybackItem and FFmpegInteropX's
    // MediaSource) along with its adaptive/FFmpeg backing sources — shared by
    // Teardown and the start of each new TuneAsync.
    private void DetachSource()
    {
        // The source is cleared from the player before the FFmpeg source it may be reading from is
        // disposed.
        if (_player != null) _player.Source = null;
        _adaptiveSource = null;
        _ffmpegSource?.Dispose();
        _ffmpegSource = null;
        _playbackItem = null;
    }

    /// <summary>
    /// Switches playback to an entry without recreating the player. Progress is saved before
    /// _entry, _isLive and _ended are reassigned, because SaveProgressAsync reads them for the
    /// outgoing item. After auto-advance, _ended is still true at this point, so the non-completed
    /// save is skipped.
    /// </summary>
    private async Task TuneAsync(EntryItem entry)
    {
        await SaveProgressAsync(false);
        DetachSource();
        _entry = entry;
        _ended = false;
        // A catch-up programme on a live channel is treated as seekable, non-live media.
        _isLive = entry.IsLive && _request?.IsCatchUp != true;
        TitleText.Text = entry.DisplayTitle;
        // Catch-up shows the programme title. Otherwise the episode badge is shown, or the group
        // title when the badge is empty. For example, a movie with no badge in group "Drama" gets
        // "Drama".
        SubtitleText.Text = _request?.IsCatchUp == true
            ? entry.ProgramTitle ?? string.Empty
            : (entry.EpisodeBadge.Length == 0
                ? entry.GroupTitle ?? string.Empty : entry.EpisodeBadge);
        // Hiding the error also stops the connectivity listener from retrying until a new error
        // appears.
        ErrorText.Visibility = Visibility.Collapsed;
        Busy.IsActive = true;

        var url = await ResolveUrlAsync(entry);
        // ResolveUrlAsync has already shown the error and stopped the spinner, so nothing further
        // runs for this entry.
        if (url == null) return;
        // OpenAsync reports its own failures through ShowError and does not throw, so the button
        // and timer setup below still runs.
        await OpenAsync(url);
        if (_isLive)
        {
            App.Services.Settings.SetLastLiveChannel(entry);
            // Zap buttons appear only when the launch context holds at least two channels.
            PrevChannelButton.Visibility = ZapContext() != null ? Visibility.Visible : Visibility.Collapsed;
            NextChannelButton.Visibility = PrevChannelButton.Visibility;
        }
        else
        {
            PrevChannelButton.Visibility = Visibility.Collapsed;
            NextChannelButton.Visibility = Visibility.Collapsed;
        }
        SpeedButton.Visibility = _isLive ? Visibility.Collapsed : Visibility.Visible;
        await UpdateEpisodeButtonsAsync();
        // Replaces any previous progress timer, so only one ticks per page.
        StartProgressTimer();
    }

    // The channel list the player was launched from; null when there is
    // nothing to zap to.
    private IReadOnlyList<EntryItem>? ZapContext()
    {
        var ctx = _request?.ChannelContext;
        // A context with a single channel gives null, the same as no context.
        return ctx is { Count: > 1 } ? ctx : null;
    }

    // Live and VOD carry their stream URL; only catch-up needs a resolve
    // round trip.
    private async Task<string?> ResolveUrlAsync(EntryItem entry)
    {
        // Non-catch-up entries use their own stream URL directly. A blank URL is an error rather
        // than an attempt to open it.
        if (_request?.IsCatchUp != true)
        {
            if (string.IsNullOrWhiteSpace(entry.StreamUrl))
            {
                ShowError("This item has no stream URL.");
                return null;
            }
            return entry.StreamUrl;
        }

        // Catch-up sends the entry id plus the programme's title and start and end times, and
        // receives a playable archive URL.
        var result = await App.Services.Api.ResolvePlaybackAsync(App.Services.DeviceKey, new PlaybackResolveRequest
        {
            EntryId = entry.Id,
            ProgramTitle = entry.ProgramTitle,
            ProgramStartAt = entry.ProgramStartAt,
            ProgramEndAt = entry.ProgramEndAt
        });
        // Requires transport success, a payload reporting success, and a non-empty URL.
        if (result is { IsSuccess: true, Data.Success: true } &&
            !string.IsNullOrEmpty(result.Data.StreamUrl))
        {
            return result.Data.StreamUrl;
        }
        // A transport failure shows the call's message. A refused payload shows its own message,
        // or a generic archive text when it has none.
        ShowError(result.IsSuccess
            ? result.Data?.Message ?? "This programme is not available in the archive."
            : result.Message);
        return null;
    }

    private async Task OpenAsync(string url)
    {
        try
        {
            // Relative or malformed URLs are rejected before any source is built.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                ShowError("The stream URL is invalid.");
                return;
            }

            // Reset before the extension check, so a non-playlist URL always ends with the quality
            // menu hidden.
            _adaptiveSource = null;
            if (uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase))
            {
                // If adaptive creation fails, the URL is still handed to the platform as a plain
                // media source.
                var result = await AdaptiveMediaSource.CreateFromUriAsync(uri);
                if (result.Status == AdaptiveMediaSourceCreationStatus.Success)
                {
                    _adaptiveSource = result.MediaSource;
                    // The stored quality cap is applied to the adaptive source before playback
                    // starts.
                    ApplyQualityCap(App.Services.Settings.VideoQualityCap());
                    _playbackItem = new MediaPlaybackItem(MediaSource.CreateFromAdaptiveMediaSource(_adaptiveSource));
                }
                else
                {
                    _playbackItem = new MediaPlaybackItem(MediaSource.CreateFromUri(uri));
                }
            }
            else
            {
                // Media Foundation cannot play every container (MKV/AVI/.ts are
                // common on IPTV); FFmpegInteropX demuxes those itself and hands
                // back a MediaPlaybackItem.
                try
                {
                    // FFmpeg is tried first for every non-playlist URL. Any exception falls back
                    // to a plain MediaSource and leaves _ffmpegSource null.
                    _ffmpegSource = await FFmpegMediaSource.CreateFromUriAsync(uri.AbsoluteUri, new MediaSourceConfig());
                    _playbackItem = _ffmpegSource.CreateMediaPlaybackItem();
                }
                catch
                {
                    _playbackItem = new MediaPlaybackItem(MediaSource.CreateFromUri(uri));
                }
            }

            // Each new item gets its own handlers, which rebuild the menus through the dispatcher
            // whenever the item's track lists change.
            _playbackItem.AudioTracksChanged += (_, _) => DispatcherQueue.TryEnqueue(BuildAudioMenu);
            _playbackItem.TimedMetadataTracksChanged += (_, _) => DispatcherQueue.TryEnqueue(BuildSubtitleMenu);

            // Player setup and its event subscriptions happen once per page visit. Later tunes
            // only swap Source below.
            if (_player == null)
            {
                _player = new MediaPlayer
                {
                    AutoPlay = true,
                    Volume = _sessionVolume,
                    IsMuted = _sessionMuted,
                };
                _player.MediaOpened += (_, _) => DispatcherQueue.TryEnqueue(OnMediaOpened);
                _player.MediaEnded += (_, _) => DispatcherQueue.TryEnqueue(OnMediaEnded);
                _player.MediaFailed += (_, args) =>
                    DispatcherQueue.TryEnqueue(() => ShowError("Playback failed: " + args.ErrorMessage));
                // Volume and mute changes are written back to the static fields so the next player
                // instance starts with them.
                _player.VolumeChanged += (p, _) => _sessionVolume = p.Volume;
                _player.IsMutedChanged += (p, _) => _sessionMuted = p.IsMuted;
                PlayerElement.SetMediaPlayer(_player);
            }
            // Real-time playback and the hidden seek bar are set per item, because one player
            // alternates between live and seekable content.
            _player.RealTimePlayback = _isLive;
            _player.Source = _playbackItem;
            PlayerElement.TransportControls.IsSeekBarVisible = !_isLive;
            PlayerElement.TransportControls.IsSeekEnabled = !_isLive;
            // The quality menu depends on _adaptiveSource, just set above. The speed menu reflects
            // the reused player's current rate.
            BuildQualityMenu();
            BuildSpeedMenu();
            ApplySystemMediaInfo();
        }
        catch (Exception ex)
        {
            ShowError("Playback failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Publishes title, subtitle and channel logo to the system media controls. It relies on
    /// TuneAsync having already filled SubtitleText. The logo is used only when TvgLogo is an
    /// absolute URI.
    /// </summary>
    private void ApplySystemMediaInfo()
    {
        if (_playbackItem == null) return;
        try
        {
            var display = _playbackItem.GetDisplayProperties();
            display.Type = Windows.Media.MediaPlaybackType.Video;
            display.VideoProperties.Title = _entry.DisplayTitle;
            display.VideoProperties.Subtitle = SubtitleText.Text;
            if (Uri.TryCreate(_entry.TvgLogo, UriKind.Absolute, out var logo))
            {
                display.Thumbnail = Windows.Storage.Streams.RandomAccessStreamReference.CreateFromUri(logo);
            }
            _playbackItem.ApplyDisplayProperties(display);
        }
        catch
        {
            // Best effort - system media transport controls are cosmetic.
        }
    }

    /// <summary>
    /// Runs on the UI thread after the media opens. Saved positions apply only to non-live items,
    /// so live playback always starts at the live point.
    /// </summary>
    private void OnMediaOpened()
    {
        Busy.IsActive = false;
        if (!_isLive && _entry.HasResume && _player != null)
            _player.PlaybackSession.Position = TimeSpan.FromSeconds(_entry.ResumeSeconds!.Value);
        // Preferences are applied before the menus are built, so the menus show the preferred
        // tracks as checked.
        ApplyAudioPreference();
        ApplySubtitlePreference();
        BuildAudioMenu();
        BuildSubtitleMenu();
    }

    /// <summary>
    /// Marks the item finished and records completion before deciding what plays next. _ended stays
    /// true through TuneAsync's opening save, so that save cannot undo the completion.
    /// </summary>
    private async void OnMediaEnded()
    {
        _ended = true;
        await SaveProgressAsync(completed: true);
        // Series auto-advance: the episode that just finished is remembered for
        // the series, then the next episode plays — or, when there is none, the
        // playback screen closes.
        if (_entry.SeriesKey is { Length: > 0 } seriesKey)
        {
            App.Services.Settings.SetLastFinishedEpisode(seriesKey, _entry.SeasonNumber, _entry.EpisodeNumber);
            var next = await NeighborEpisodeAsync(seriesKey, 1);
            if (next != null)
            {
                await TuneAsync(next);
                return;
            }
        }
        // Reached for non-series items, for a failed episode lookup, and after a series' last
        // episode.
        Nav.Back();
    }

    /// <summary>
    /// Fetches and caches the series' episodes in play order. Missing seasons sort as 1 and missing
    /// episode numbers as 0, so S1E2, (no season)E1 and S2E1 become [E1, S1E2, S2E1]. A failed call
    /// returns null and leaves the old cache in place, so later calls retry.
    /// </summary>
    private async Task<List<EntryItem>?> SeriesEpisodesAsync(string seriesKey)
    {
        if (_seriesEpisodesKey == seriesKey && _seriesEpisodes != null) return _seriesEpisodes;
        var result = await App.Services.Api.SeriesDetailsAsync(App.Services.DeviceKey, seriesKey);
        if (!result.IsSuccess || result.Data is not { } page) return null;
        _seriesEpisodesKey = seriesKey;
        _seriesEpisodes = page.Items
            .OrderBy(i => i.SeasonNumber ?? 1).ThenBy(i => i.EpisodeNumber ?? 0).ToList();
        return _seriesEpisodes;
    }

    /// <summary>
    /// Finds the playing entry by Id first. When no Id matches, it falls back to season (missing =
    /// 1) plus episode number, in which two missing episode numbers count as equal. It returns -1
    /// when neither finds anything.
    /// </summary>
    private int CurrentEpisodeIndex(List<EntryItem> episodes)
    {
        var index = episodes.FindIndex(e => e.Id != null && e.Id == _entry.Id);
        if (index < 0)
        {
            index = episodes.FindIndex(e =>
                (e.SeasonNumber ?? 1) == (_entry.SeasonNumber ?? 1) &&
                e.EpisodeNumber == _entry.EpisodeNumber);
        }
        return index;
    }

    /// <summary>
    /// Returns the episode offset positions away, or null when the current episode is not found or
    /// the neighbour is out of range. With 5 episodes at index 4 and offset 1, 5 is not below 5, so
    /// the result is null.
    /// </summary>
    private async Task<EntryItem?> NeighborEpisodeAsync(string seriesKey, int offset)
    {
        var episodes = await SeriesEpisodesAsync(seriesKey);
        if (episodes == null) return null;
        var index = CurrentEpisodeIndex(episodes);
        var neighbor = index + offset;
        return index >= 0 && neighbor >= 0 && neighbor < episodes.Count ? episodes[neighbor] : null;
    }

    // Prev/next episode buttons within a series. They only show for episode
    // playback (never live or catch-up), and stay hidden until the series'
    // episode list loads — offline, they simply never appear.
    private async Task UpdateEpisodeButtonsAsync()
    {
        string? seriesKey = _entry.SeriesKey;
        List<EntryItem>? episodes = null;
        var visible = Visibility.Collapsed;
        var prevEnabled = false;
        var nextEnabled = false;
        // The assignment inside the condition means the series list is only fetched after the
        // live, catch-up and series-key checks pass.
        if (!_isLive && _request?.IsCatchUp != true && seriesKey is { Length: > 0 } &&
            (episodes = await SeriesEpisodesAsync(seriesKey)) != null)
        {
            var index = CurrentEpisodeIndex(episodes);
            if (index >= 0)
            {
                visible = Visibility.Visible;
                // At index 0 of 8, Prev is disabled and Next is enabled; at index 7, the reverse.
                prevEnabled = index > 0;
                nextEnabled = index < episodes.Count - 1;
            }
        }
        PrevEpisodeButton.Visibility = visible;
        NextEpisodeButton.Visibility = visible;
        PrevEpisodeButton.IsEnabled = prevEnabled;
        NextEpisodeButton.IsEnabled = nextEnabled;
    }

    private async Task JumpEpisodeAsync(int offset)
    {
        // Without a series key, or without a neighbour, the click does nothing.
        if (_entry.SeriesKey is not { Length: > 0 } seriesKey) return;
        if (await NeighborEpisodeAsync(seriesKey, offset) is { } next) await TuneAsync(next);
    }

    private async void OnPrevEpisodeClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await JumpEpisodeAsync(-1);
    private async void OnNextEpisodeClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await JumpEpisodeAsync(1);

    /// <summary>
    /// A visible ErrorText is also what the connectivity listener checks before retrying.
    /// </summary>
    private void ShowError(string message)
    {
        Busy.IsActive = false;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void StartProgressTimer()
    {
        // The old timer is stopped even when no new one is created, so live items never keep
        // saving.
        _progressTimer?.Stop();
        if (_isLive || _request?.IsCatchUp == true) return; // live and archive have no resumable position
        _progressTimer = new DispatcherTimer { Interval = ProgressInterval };
        _progressTimer.Tick += async (_, _) => await SaveProgressAsync(completed: false);
        _progressTimer.Start();
    }

    /// <summary>
    /// Saves the current position, or a completion record, for the current entry. Position and
    /// duration are truncated to whole seconds: 125.7 s of 2700.2 s sends 125 and 2700. A
    /// non-completed save needs both to be positive, which skips media that has not started or has
    /// no known duration.
    /// </summary>
    private async Task SaveProgressAsync(bool completed)
    {
        if (_isLive || _request?.IsCatchUp == true || _player == null) return;
        if (_ended && !completed) return;

        var session = _player.PlaybackSession;
        var seconds = (int)session.Position.TotalSeconds;
        var duration = (int)session.NaturalDuration.TotalSeconds;
        // Completed saves go through even with a zero duration, and they always send ResumeSeconds
        // 0.
        if (!completed && (seconds <= 0 || duration <= 0)) return;

        await App.Services.Api.SaveProgressAsync(App.Services.DeviceKey, new PlaybackProgressRequest
        {
            EntryId = _entry.Id,
            Name = _entry.Name,
            TvgLogo = _entry.TvgLogo,
            GroupTitle = _entry.GroupTitle,
            StreamUrl = _entry.StreamUrl,
            Kind = _entry.Kind,
            SeriesKey = _entry.SeriesKey,
            SeriesTitle = _entry.SeriesTitle,
            SeasonNumber = _entry.SeasonNumber,
            EpisodeNumber = _entry.EpisodeNumber,
            ResumeSeconds = completed ? 0 : seconds,
            DurationSeconds = duration,
            Completed = completed
        });
    }

    /// <summary>
    /// Lists every audio track, labelled by Label, then Language, then a 1-based "Track n". The
    /// loop variable is copied into index because every closure would otherwise share the final
    /// value of i. A click selects the track, stores its language when it has one, and rebuilds the
    /// menu to move the check mark.
    /// </summary>
    private void BuildAudioMenu()
    {
        AudioFlyout.Items.Clear();
        if (_playbackItem == null) return;
        for (var i = 0; i < _playbackItem.AudioTracks.Count; i++)
        {
            var track = _playbackItem.AudioTracks[i];
            var index = i;
            var label = !string.IsNullOrWhiteSpace(track.Label) ? track.Label
                      : !string.IsNullOrWhiteSpace(track.Language) ? track.Language
                      : $"Track {i + 1}";
            var item = new ToggleMenuFlyoutItem
            {
                Text = label,
                IsChecked = _playbackItem.AudioTracks.SelectedIndex == i
            };
            item.Click += (_, _) =>
            {
                _playbackItem.AudioTracks.SelectedIndex = index;
                var language = _playbackItem.AudioTracks[index].Language;
                if (!string.IsNullOrWhiteSpace(language)) App.Services.Settings.SetAudioLanguage(language);
                BuildAudioMenu();
            };
            AudioFlyout.Items.Add(item);
        }
        // The button is shown only when there is a real choice, meaning two or more tracks.
        AudioButton.Visibility = _playbackItem.AudioTracks.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Selects the first track whose language starts with the stored preference, ignoring case, so
    /// "en" matches "en-US". With no preference or no match, the item's default track stays
    /// selected.
    /// </summary>
    private void ApplyAudioPreference()
    {
        if (_playbackItem == null) return;
        var preferred = App.Services.Settings.AudioLanguage();
        if (string.IsNullOrWhiteSpace(preferred)) return;
        for (var i = 0; i < _playbackItem.AudioTracks.Count; i++)
        {
            if (_playbackItem.AudioTracks[i].Language?.StartsWith(preferred, StringComparison.OrdinalIgnoreCase) == true)
            {
                _playbackItem.AudioTracks.SelectedIndex = i;
                break;
            }
        }
    }

    /// <summary>
    /// Rebuilds the subtitle menu: "Off" first, then only subtitle, image-subtitle and caption
    /// tracks. Each item keeps its index in the full timed-metadata list, not its menu position,
    /// because SetSubtitleTrack addresses tracks by that index. "Off" is checked only when no
    /// listed track is presented.
    /// </summary>
    private void BuildSubtitleMenu()
    {
        SubtitleFlyout.Items.Clear();
        if (_playbackItem == null) return;

        var offItem = new ToggleMenuFlyoutItem { Text = "Off" };
        offItem.Click += (_, _) =>
        {
            SetSubtitleTrack(null);
            App.Services.Settings.SetSubtitlePreference(SettingsStore.SubtitlesOff);
            BuildSubtitleMenu();
        };
        SubtitleFlyout.Items.Add(offItem);

        var anyEnabled = false;
        for (var i = 0; i < _playbackItem.TimedMetadataTracks.Count; i++)
        {
            var track = _playbackItem.TimedMetadataTracks[i];
            if (track.TimedMetadataKind is not TimedMetadataKind.Subtitle
                and not TimedMetadataKind.ImageSubtitle
                and not TimedMetadataKind.Caption) continue;
            var index = i;
            var label = !string.IsNullOrWhiteSpace(track.Label) ? track.Label
                      : !string.IsNullOrWhiteSpace(track.Language) ? track.Language
                      : $"Subtitles {i + 1}";
            var enabled = _playbackItem.TimedMetadataTracks.GetPresentationMode((uint)i)
                          == TimedMetadataTrackPresentationMode.PlatformPresented;
            anyEnabled |= enabled;
            var item = new ToggleMenuFlyoutItem { Text = label, IsChecked = enabled };
            item.Click += (_, _) =>
            {
                SetSubtitleTrack(index);
                var language = _playbackItem.TimedMetadataTracks[index].Language;
                // A track without a language stores null, which ApplySubtitlePreference treats as
                // never chosen, so the next title falls back to its default track.
                App.Services.Settings.SetSubtitlePreference(string.IsNullOrWhiteSpace(language) ? null : language);
                BuildSubtitleMenu();
            };
            SubtitleFlyout.Items.Add(item);
        }
        offItem.IsChecked = !anyEnabled;
        // More than one item means at least one subtitle track was listed besides "Off".
        SubtitleButton.Visibility = SubtitleFlyout.Items.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Presents at most one track. Null disables all of them, including non-subtitle metadata
    /// tracks, because the loop covers the whole list.
    /// </summary>
    private void SetSubtitleTrack(int? selected)
    {
        if (_playbackItem == null) return;
        for (var i = 0; i < _playbackItem.TimedMetadataTracks.Count; i++)
        {
            _playbackItem.TimedMetadataTracks.SetPresentationMode((uint)i,
                i == selected
                    ? TimedMetadataTrackPresentationMode.PlatformPresented
                    : TimedMetadataTrackPresentationMode.Disabled);
        }
    }

    /// <summary>
    /// Unlike the menu, this matches the preferred language prefix against every timed-metadata
    /// track, not only the subtitle kinds, and the first match wins.
    /// </summary>
    private void ApplySubtitlePreference()
    {
        if (_playbackItem == null) return;
        var preferred = App.Services.Settings.SubtitlePreference();
        if (preferred == null) return; // never chosen: follow the title's default track
        if (preferred == SettingsStore.SubtitlesOff)
        {
            SetSubtitleTrack(null); // off
            return;
        }
        for (var i = 0; i < _playbackItem.TimedMetadataTracks.Count; i++)
        {
            if (_playbackItem.TimedMetadataTracks[i].Language?.StartsWith(preferred, StringComparison.OrdinalIgnoreCase) == true)
            {
                SetSubtitleTrack(i);
                return;
            }
        }
    }

    /// <summary>
    /// The menu exists only for adaptive sources. The item whose height equals the stored cap is
    /// checked; a stored value matching no step leaves nothing checked.
    /// </summary>
    private void BuildQualityMenu()
    {
        QualityFlyout.Items.Clear();
        QualityButton.Visibility = _adaptiveSource == null ? Visibility.Collapsed : Visibility.Visible;
        if (_adaptiveSource == null) return;
        var current = App.Services.Settings.VideoQualityCap();
        foreach (var (label, height, _) in QualitySteps)
        {
            var item = new ToggleMenuFlyoutItem { Text = label, IsChecked = current == height };
            item.Click += (_, _) =>
            {
                App.Services.Settings.SetVideoQualityCap(height);
                ApplyQualityCap(height);
                BuildQualityMenu();
            };
            QualityFlyout.Items.Add(item);
        }
    }

    /// <summary>
    /// Maps a height cap to its bitrate ceiling: 720 gives 3,500,000 bps. Auto, or any height not
    /// in QualitySteps, yields the default tuple with bitrate 0, which clears the cap to null.
    /// </summary>
    private void ApplyQualityCap(int heightCap)
    {
        if (_adaptiveSource == null) return;
        var step = QualitySteps.FirstOrDefault(q => q.Height == heightCap);
        _adaptiveSource.DesiredMaxBitrate = step.BitrateBps > 0 ? step.BitrateBps : null;
    }

    /// <summary>
    /// Labels use up to two decimals: 0.75 shows "0.75x" and 1.0 shows "1x". Without a player, 1.0
    /// counts as the current rate.
    /// </summary>
    private void BuildSpeedMenu()
    {
        SpeedFlyout.Items.Clear();
        foreach (var rate in Speeds)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = $"{rate:0.##}x",
                IsChecked = Math.Abs((_player?.PlaybackSession.PlaybackRate ?? 1.0) - rate) < 0.01
            };
            item.Click += (_, _) =>
            {
                if (_player != null) _player.PlaybackSession.PlaybackRate = rate;
                BuildSpeedMenu();
            };
            SpeedFlyout.Items.Add(item);
        }
    }

    /// <summary>
    /// Choosing a duration restarts the countdown from now, so choosing 60 again later pushes the
    /// deadline forward. "Off" clears both the deadline and the check mark.
    /// </summary>
    private void BuildSleepMenu()
    {
        SleepFlyout.Items.Clear();
        var off = new ToggleMenuFlyoutItem { Text = "Off", IsChecked = _sleepChoiceMinutes == 0 };
        off.Click += (_, _) => { _sleepChoiceMinutes = 0; _sleepAt = null; BuildSleepMenu(); };
        SleepFlyout.Items.Add(off);
        foreach (var minutes in SleepSteps)
        {
            var item = new ToggleMenuFlyoutItem { Text = $"{minutes} min", IsChecked = _sleepChoiceMinutes == minutes };
            item.Click += (_, _) =>
            {
                _sleepChoiceMinutes = minutes;
                _sleepAt = DateTime.UtcNow.AddMinutes(minutes);
                BuildSleepMenu();
            };
            SleepFlyout.Items.Add(item);
        }
    }

    /// <summary>
    /// Polled by the one-second chrome tick, so the page leaves within about a second after the
    /// deadline.
    /// </summary>
    private void CheckSleepTimer()
    {
        if (_sleepAt is { } at && DateTime.UtcNow >= at)
        {
            _sleepAt = null;
            _sleepChoiceMinutes = 0;
            Nav.Back();
        }
    }

    /// <summary>
    /// Moves to the neighbouring channel in the launch context, wrapping at both ends. With 10
    /// channels, index 0 and direction -1 give (0 - 1 + 10) % 10 = 9; index 9 and +1 give 0. It
    /// does nothing when not live, without a context, or when the current Id is not in the list.
    /// </summary>
    private async Task ZapAsync(int direction)
    {
        var ctx = ZapContext();
        if (!_isLive || ctx == null) return;
        var index = -1;
        for (var i = 0; i < ctx.Count; i++)
        {
            if (ctx[i].Id == _entry.Id) { index = i; break; }
        }
        if (index < 0) return;
        var next = ctx[(index + direction + ctx.Count) % ctx.Count];
        await TuneAsync(next);
    }

    private async void OnPrevChannelClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await ZapAsync(-1);
    private async void OnNextChannelClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await ZapAsync(1);

    /// <summary>
    /// PageUp zaps forward (+1) and PageDown zaps back. Escape first leaves fullscreen and only
    /// navigates back when not fullscreen.
    /// </summary>
    private async void OnPageKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.PageUp:
                e.Handled = true;
                await ZapAsync(1);
                break;
            case VirtualKey.PageDown:
                e.Handled = true;
                await ZapAsync(-1);
                break;
            case VirtualKey.F11:
                e.Handled = true;
                ToggleFullscreen();
                break;
            case VirtualKey.Escape:
                e.Handled = true;
                if (_isFullscreen) ToggleFullscreen();
                else Nav.Back();
                break;
        }
    }

    private void OnBackClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Nav.Back();

    private void OnFullscreenClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ToggleFullscreen();

    private void OnDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e) => ToggleFullscreen();

    // Real fullscreen: hides the title bar and fills the whole monitor via
    // AppWindowPresenterKind.FullScreen. Mutually exclusive with compact/PiP.
    private void ToggleFullscreen()
    {
        // Without an app window nothing changes, so _isFullscreen stays in step with the actual
        // presenter. The icon glyph is swapped to match the new state.
        var appWindow = App.Window?.AppWindow;
        if (appWindow == null) return;
        if (_isCompact) ToggleCompactOverlay(); // never both at once
        _isFullscreen = !_isFullscreen;
        appWindow.SetPresenter(_isFullscreen
            ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Default);
        FullscreenIcon.Glyph = _isFullscreen ? "\uE73F" : "\uE740";
    }

    // Picture-in-picture: compact always-on-top window.
    private void OnPipClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ToggleCompactOverlay();

    /// <summary>
    /// The mutual calls with ToggleFullscreen end after one hop: each flips its own flag before
    /// setting the presenter, so the other side sees the flag already false.
    /// </summary>
    private void ToggleCompactOverlay()
    {
        var appWindow = App.Window?.AppWindow;
        if (appWindow == null) return;
        if (_isFullscreen) ToggleFullscreen(); // never both at once
        _isCompact = !_isCompact;
        appWindow.SetPresenter(_isCompact
            ? AppWindowPresenterKind.CompactOverlay : AppWindowPresenterKind.Default);
    }

    /// <summary>
    /// Any pointer activity restarts the idle clock and brings back hidden chrome.
    /// </summary>
    private void OnPointerActivity(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _lastPointerActivity = DateTime.UtcNow;
        if (ChromeBar.Visibility == Visibility.Collapsed) ShowChrome();
    }

    private void ShowChrome()
    {
        ChromeBar.Visibility = Visibility.Visible;
        ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.Arrow);
    }

    /// <summary>
    /// Hides the chrome only after ChromeIdleTimeout of no pointer activity while actually playing.
    /// A null player compares as not Playing, so the chrome stays. The cursor is removed only in
    /// fullscreen, and ShowChrome brings it back.
    /// </summary>
    private void HideChromeIfIdle()
    {
        if (DateTime.UtcNow - _lastPointerActivity < ChromeIdleTimeout) return;
        if (_player?.PlaybackSession.PlaybackState != MediaPlaybackState.Playing) return; // keep chrome while paused/loading/ended
        if (ChromeBar.Visibility == Visibility.Collapsed) return;
        ChromeBar.Visibility = Visibility.Collapsed;
        if (_isFullscreen) ProtectedCursor = null; // hidden until the next pointer move
    }
}
