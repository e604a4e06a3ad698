using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace PelvaDex.App.Views;

// EPG guide in two modes.
//
// "On now" lays every channel's programmes on a shared time ruler, so a
// provider that exposes a rolling guide reads as a proper grid: what's on
// across all channels right now, and what's next. The programme grid scrolls
// both ways; the time ruler follows it horizontally and the channel column
// follows it vertically.
//
// "Catch up" is the catch-up programme table, filterable by day and hour.
// Provider archives only reach back, so the day picker is honest about when a
// range has nothing in it.
public sealed partial class GuidePage : Page
{
    // Five device-independent pixels per minute: a 3-hour window is 900px wide.
    private const double PixelsPerMinute = 5;
    /// <summary>
    /// Labels and programme rows share this height so the two columns stay aligned while vertical
    /// scrolling is mirrored.
    /// </summary>
    private const double RowHeight = 56;

    private DateTimeOffset _windowStart;
    private bool _nowLoaded;
    // The guide day whose load is in flight, or -1 when none is.
    private int _loadingDay = -1;
    private bool _syncingScroll;

    public GuidePage()
    {
        InitializeComponent();
        ModePicker.ItemsSource = new[] { "On now", "Catch up" };
        ModePicker.SelectedIndex = 0;
        GuideDayPicker.ItemsSource = new[] { "Today", "Yesterday", "2 days ago", "3 days ago" };
        GuideDayPicker.SelectedIndex = 0;
        DayPicker.ItemsSource = new[] { "Today", "Yesterday", "2 days ago", "3 days ago" };
        DayPicker.SelectedIndex = 0;
        HourPicker.ItemsSource = Enumerable.Range(0, 24).Select(h => $"{h:00}:00").ToList();
        // Defaults to the previous hour, which is more likely to be archived. Just after midnight
        // it stays at 00:00.
        HourPicker.SelectedIndex = Math.Max(0, DateTime.Now.Hour - 1);
    }

    // Which day the guide is showing: 0 = today, otherwise days back.
    private int GuideDay => Math.Max(0, GuideDayPicker?.SelectedIndex ?? 0);

    // Local midnight of the requested day, expressed in UTC; 0 = today.
    private static string DayStartUtc(int dayOffset)
    {
        // DateTime.Now.Date keeps the local kind, so this is local midnight converted to UTC. For
        // example, at UTC+1 today's start is 23:00Z on the previous calendar day.
        var start = new DateTimeOffset(DateTime.Now.Date.AddDays(-dayOffset)).ToUniversalTime();
        return start.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        if (!_nowLoaded)
        {
            await LoadNowGuideAsync();
        }
    }

    private async Task LoadNowGuideAsync()
    {
        // Setting SelectedIndex in the constructor raises the pickers' SelectionChanged handlers,
        // and OnNavigatedTo also loads. Overlapping calls for the day already loading return here,
        // so only one request runs for it; another day starts its own load, and the older load
        // drops its result.
        var day = GuideDay;
        if (_loadingDay == day)
        {
            return;
        }
        _loadingDay = day;
        try
        {
            await LoadNowGuideCoreAsync();
        }
        finally
        {
            if (_loadingDay == day)
            {
                _loadingDay = -1;
            }
        }
    }

    private async Task LoadNowGuideCoreAsync()
    {
        Busy.IsActive = true;
        EmptyText.Visibility = Visibility.Collapsed;
        // The previous day's grid goes at once, so a failed or empty load shows no stale programmes.
        RulerHost.Children.Clear();
        LabelsHost.Children.Clear();
        ProgramsHost.Children.Clear();

        // Day 0 asks for the rolling window; any other day asks for the
        // whole day starting at its midnight.
        var day = GuideDay;
        var result = day > 0
            ? await App.Services.Api.GuideAsync(App.Services.DeviceKey, 4, 24, 160,
                DayStartUtc(day), ct: default)
            : await App.Services.Api.GuideAsync(App.Services.DeviceKey, 4, 4, 160,
                ct: default);
        // A day picked meanwhile has its own load under way, so this result is dropped.
        if (day != GuideDay)
        {
            return;
        }
        // The spinner is cleared before the result is checked, so it also stops on failure.
        Busy.IsActive = false;

        var guide = result.Data;
        if (!result.IsSuccess || guide is null)
        {
            ShowEmpty(result.Message);
            return;
        }
        if (!guide.EpgAvailable || guide.Items.Count == 0)
        {
            ShowEmpty("No programme guide is available for this playlist.");
            return;
        }

        // For an earlier day the returned window must fall inside that day
        // (allowing for a 30-minute boundary); otherwise nothing is stored
        // for it.
        _windowStart = ParseUtc(guide.WindowStartUtc) ?? DateTimeOffset.UtcNow;
        if (day > 0)
        {
            var dayStart = ParseUtc(DayStartUtc(day));
            // The window must start no earlier than 30 minutes before that local midnight and
            // before the next midnight. Anything outside this range is treated as no data for the
            // day.
            if (dayStart is null
                || _windowStart < dayStart.Value.AddMinutes(-30)
                || _windowStart >= dayStart.Value.AddDays(1))
            {
                ShowEmpty("No guide is stored for that day. The provider's EPG only reaches back so far.");
                return;
            }
        }
        // Past days always span 24 hours. The rolling window uses the provider's viewport, with a
        // floor of one hour. A 3-hour viewport gives 180 minutes, which is six ruler marks and
        // 900px.
        var windowMinutes = Math.Max(60, (day > 0 ? 24 : guide.ViewportHours) * 60);
        BuildRuler(windowMinutes);

        // One row per channel: a label plus a row of programmes positioned
        // by time.
        foreach (var channel in guide.Items.GroupBy(i => i.TvgId ?? i.Name ?? string.Empty))
        {
            var first = channel.First();
            LabelsHost.Children.Add(new Border
            {
                Height = RowHeight,
                Padding = new Thickness(4, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = first.DisplayTitle,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandTextBrush"]
                }
            });

            var row = new Grid { Height = RowHeight };
            foreach (var programme in channel)
            {
                var start = ParseUtc(programme.ProgramStartAt);
                var end = ParseUtc(programme.ProgramEndAt);
                if (start is null || end is null || end <= start)
                {
                    continue;
                }

                // Programmes that began before the window are pinned to its left edge and keep
                // only their visible remainder. One starting 20 minutes early and ending 40
                // minutes in gets left 0 and width 40 × 5 = 200px.
                var left = Math.Max(0, (start.Value - _windowStart).TotalMinutes);
                var clampedStart = start.Value < _windowStart ? _windowStart : start.Value;
                // The 24px minimum keeps very short programmes tappable.
                var width = Math.Max(24, (end.Value - clampedStart).TotalMinutes * PixelsPerMinute);
                // Programmes starting after the window's end are dropped. One starting exactly at
                // the end is still drawn.
                if (left * PixelsPerMinute > windowMinutes * PixelsPerMinute)
                {
                    continue;
                }

                var cell = new Border
                {
                    Width = width - 2,
                    Margin = new Thickness(left * PixelsPerMinute, 4, 0, 4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    CornerRadius = new CornerRadius(6),
                    Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandSurfaceBrush"],
                    Padding = new Thickness(8, 4, 8, 4),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text = programme.ProgramTitle ?? "-",
                                FontSize = 13,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandTextBrush"]
                            },
                            new TextBlock
                            {
                                Text = $"{start.Value.ToLocalTime():HH:mm} - {end.Value.ToLocalTime():HH:mm}",
                                FontSize = 11,
                                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandMutedBrush"]
                            }
                        }
                    }
                };
                // The tap handler reads the programme back from Tag.
                cell.Tag = programme;
                cell.Tapped += OnProgrammeTapped;
                row.Children.Add(cell);
            }
            ProgramsHost.Children.Add(row);
        }

        // Set only after a full build, so an empty or failed load is retried on the next
        // navigation or switch back to this mode.
        _nowLoaded = true;
    }

    // Local-time ruler, one mark every 30 minutes, sitting directly above the
    // programme grid so the two scroll together horizontally.
    private void BuildRuler(int windowMinutes)
    {
        RulerHost.Children.Clear();
        var local = _windowStart.ToLocalTime();
        for (var m = 0; m < windowMinutes; m += 30)
        {
            RulerHost.Children.Add(new TextBlock
            {
                Width = 30 * PixelsPerMinute,
                Text = local.AddMinutes(m).ToString("HH:mm", CultureInfo.InvariantCulture),
                FontSize = 12,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrandMutedBrush"]
            });
        }
    }

    private void OnProgrammeTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not EntryItem programme)
        {
            return;
        }
        // A programme counts as catch-up only once its end time has passed. One still running, or
        // with an unparsable end, plays live.
        var isCatchUp = (ParseUtc(programme.ProgramEndAt) is { } end && end < DateTimeOffset.UtcNow);
        Nav.Play(new PlaybackRequest { Entry = programme, IsCatchUp = isCatchUp });
    }

    private void OnProgramsViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        // ChangeView raises ViewChanged on the other viewer, so this flag stops the two handlers
        // from echoing each other back and forth.
        if (_syncingScroll)
        {
            return;
        }
        _syncingScroll = true;
        // The channel column follows only vertical scrolling and the ruler follows only horizontal
        // scrolling. Neither can be scrolled directly, because their own scroll modes are disabled
        // or hidden.
        LabelsScroll.ChangeView(null, ProgramsScroll.VerticalOffset, null, true);
        RulerScroll.ChangeView(ProgramsScroll.HorizontalOffset, null, null, true);
        _syncingScroll = false;
    }

    private void OnLabelsViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        if (_syncingScroll)
        {
            return;
        }
        _syncingScroll = true;
        ProgramsScroll.ChangeView(null, LabelsScroll.VerticalOffset, null, true);
        _syncingScroll = false;
    }

    // ---- Catch up ---------------------------------------------------------

    private async Task LoadCatchUpAsync()
    {
        Busy.IsActive = true;
        EmptyText.Visibility = Visibility.Collapsed;
        CatchUpList.ItemsSource = null;

        var dayOffset = DayPicker.SelectedIndex;
        var hour = HourPicker.SelectedIndex;
        // A single request of up to 500 entries. Nothing beyond that count is fetched for the
        // hour.
        var result = await App.Services.Api.EntriesAsync(App.Services.DeviceKey, 0, 500, "live",
            null, null, false, dayOffset, hour, false);
        // A day or hour picked meanwhile has its own request under way, so this reply is dropped.
        if (dayOffset != DayPicker.SelectedIndex || hour != HourPicker.SelectedIndex)
        {
            return;
        }
        Busy.IsActive = false;

        if (!result.IsSuccess || result.Data is null)
        {
            ShowEmpty(result.Message);
            return;
        }

        // Only entries with a programme title are listed. Plain channels without archive data are
        // left out.
        var guide = result.Data.Items.Where(i => !string.IsNullOrWhiteSpace(i.ProgramTitle)).ToList();
        if (guide.Count == 0)
        {
            ShowEmpty("No archived programmes in that hour.");
            return;
        }

        CatchUpList.ItemsSource = guide;
    }

    private void OnCatchUpItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is EntryItem entry)
        {
            Nav.Play(new PlaybackRequest { Entry = entry, IsCatchUp = true });
        }
    }

    private async void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // The constructor sets SelectedIndex, so this handler can run while the page is still
        // initialising. It waits until the guide grid exists.
        if (NowGuide == null)
        {
            return;
        }
        var isCatchUp = ModePicker.SelectedIndex == 1;
        NowGuide.Visibility = isCatchUp ? Visibility.Collapsed : Visibility.Visible;
        CatchUpList.Visibility = isCatchUp ? Visibility.Visible : Visibility.Collapsed;
        CatchUpPickers.Visibility = isCatchUp ? Visibility.Visible : Visibility.Collapsed;
        GuideDayPicker.Visibility = isCatchUp ? Visibility.Collapsed : Visibility.Visible;
        EmptyText.Visibility = Visibility.Collapsed;

        if (isCatchUp)
        {
            await LoadCatchUpAsync();
        }
        else if (!_nowLoaded)
        {
            await LoadNowGuideAsync();
        }
    }

    // A different guide day needs a fresh load.
    private async void OnGuideDayChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NowGuide == null || ModePicker.SelectedIndex != 0)
        {
            return;
        }
        // The cached flag is cleared so the load below rebuilds for the new day.
        _nowLoaded = false;
        await LoadNowGuideAsync();
    }

    private async void OnCatchUpPickerChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CatchUpList == null || ModePicker.SelectedIndex != 1)
        {
            return;
        }
        await LoadCatchUpAsync();
    }

    private void ShowEmpty(string? message)
    {
        EmptyText.Text = message;
        EmptyText.Visibility = Visibility.Visible;
    }

    private static DateTimeOffset? ParseUtc(string? value)
    {
        // Strings without an offset are read as UTC. Null or unparsable input yields null rather
        // than throwing.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }
}
