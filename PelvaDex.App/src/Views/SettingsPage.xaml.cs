/*
 * Settings screen for a paired device. OnNavigatedTo fills its controls from App.Services settings
 * and session state, and change handlers write edits back to settings. Other handlers call the API
 * to set a parental code, clear progress, unpair, remove the device, and run a playlist refresh
 * that is polled until it ends. _initializing stops the handlers from writing while controls are
 * being seeded. A cancellation source and a debounce timer hold state that OnNavigatedFrom cancels
 * or flushes.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;

namespace PelvaDex.App.Views;

public sealed partial class SettingsPage : Page
{
    // 0 = Auto.
    private static readonly (string Label, int Cap)[] QualityOptions =
        { ("Auto (adaptive)", 0), ("Up to 480p", 480), ("Up to 720p", 720), ("Up to 1080p", 1080), ("Up to 4K", 2160) };

    /// <summary>
    /// True only during the synchronous seeding in OnNavigatedTo. Change handlers check it so that
    /// setting SelectedIndex, Text or IsOn there does not write the loaded values back into
    /// settings.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Owns the active refresh poll. A new refresh cancels the previous one, and OnNavigatedFrom
    /// cancels it so the loop stops updating this page's controls.
    /// </summary>
    private CancellationTokenSource? _refreshPollCts;

    public SettingsPage()
    {
        InitializeComponent();
        // Hooked here because the timer is a field initializer. Its tick performs the deferred
        // audio language save.
        _audioLanguageDebounce.Tick += OnAudioLanguageDebounceTick;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        _initializing = true;
        var settings = App.Services.Settings;
        // The account, playlist and trial lines are filled only when the session is Ready. In any
        // other state they keep their existing text.
        if (App.Services.Session.State is DeviceState.Ready ready)
        {
            AccountText.Text = "Paired to " + (ready.AccountEmail ?? "your account");
            PlaylistHostText.Text = ready.PlaylistHost == null ? string.Empty : "Playlist provider: " + ready.PlaylistHost;
            // Pluralizes the days: 1 gives "1 day left", 3 gives "3 days left", and 0 gives "0
            // days left".
            TrialText.Text = ready.TrialActive ? $"Trial: {ready.TrialDaysLeft} day{(ready.TrialDaysLeft == 1 ? "" : "s")} left" : string.Empty;
        }
        QualityPicker.ItemsSource = QualityOptions.Select(q => q.Label).ToList();
        var current = settings.VideoQualityCap();
        // Maps the stored cap back to a picker row. For example, 720 finds index 2, while a cap
        // not in the table, such as 900, yields -1 and falls back to row 0, Auto.
        var index = Array.FindIndex(QualityOptions, q => q.Cap == current);
        QualityPicker.SelectedIndex = index >= 0 ? index : 0;
        AudioLanguageBox.Text = settings.AudioLanguage() ?? string.Empty;
        ResumeChannelToggle.IsOn = settings.ResumeLastChannelOnLaunch();
        VersionText.Text = "PelvaDex for Windows " + AppConfig.AppVersion;
        ServerText.Text = "Server: " + AppConfig.BaseUrl;
        DeviceKeyText.Text = "Device: " + App.Services.DeviceKey;
        // Cleared before awaiting the network call, so edits the user makes while parental status
        // loads are saved.
        _initializing = false;
        await RefreshParentalPanelAsync();
    }

    private async System.Threading.Tasks.Task RefreshParentalPanelAsync()
    {
        var status = await App.Services.Api.ParentalStatusAsync(App.Services.DeviceKey);
        // A failed call and missing data both count as not configured, so the button then offers
        // "Set code…".
        var configured = status.IsSuccess && status.Data?.Configured == true;
        ParentalStatusText.Text = configured ? "A parental code is set." : "No parental code is set.";
        SetCodeButton.Content = configured ? "Change code…" : "Set code…";
    }

    private async void OnSetCodeClick(object sender, RoutedEventArgs e)
    {
        // Null means the user cancelled. PromptCodeAsync returns text only after its six-digit
        // check passes.
        var code = await PromptCodeAsync("Set parental code", "Choose a 6-digit code.");
        if (code == null) return;
        var result = await App.Services.Api.SetParentalCodeAsync(App.Services.DeviceKey, code);
        // Prefers the message in the response body and falls back to the result's own message.
        RefreshStatus.Text = result.IsSuccess ? "Parental code saved." : result.Data?.Message ?? result.Message;
        // Queries status again so the panel and button label match the server after the attempt,
        // whether it succeeded or not.
        await RefreshParentalPanelAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until FinishRefresh runs, which keeps refresh requests from
        // overlapping.
        RefreshButton.IsEnabled = false;
        RefreshProgress.IsActive = true;
        RefreshStatus.Text = "Requesting refresh…";

        var start = await App.Services.Api.RefreshPlaylistAsync(App.Services.DeviceKey);
        if (!start.IsSuccess || start.Data is not { } queued)
        {
            FinishRefresh(start.Message);
            return;
        }
        // Without a job id there is nothing to poll, so the queued response is treated as final.
        if (queued.JobId is not { } jobId)
        {
            FinishRefresh(queued.Message ?? "Refresh started.");
            return;
        }

        // Poll the job until it settles or we give up (~5 minutes).
        _refreshPollCts?.Cancel();
        // Each refresh gets a new source, and the previous one is cancelled first, so an old loop
        // cannot overwrite this refresh's status text.
        _refreshPollCts = new CancellationTokenSource();
        var ct = _refreshPollCts.Token;
        try
        {
            // 150 iterations with a 2-second delay limit polling to about 300 seconds plus request
            // time. After that the user is told the job is still running.
            for (var i = 0; i < 150; i++)
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2), ct);
                var poll = await App.Services.Api.RefreshJobAsync(App.Services.DeviceKey, jobId, ct);
                // Failed polls are skipped instead of ending the loop, so a passing error costs
                // one iteration.
                if (!poll.IsSuccess || poll.Data is not { } job) continue;
                if (job.State == IngestStates.Succeeded)
                {
                    // N0 adds group separators and no decimals; for example, 12345 shows as
                    // "12,345" in an English culture.
                    FinishRefresh(job.Inserted is { } inserted ? $"Done - {inserted:N0} entries imported." : "Done.");
                    return;
                }
                if (job.State == IngestStates.Failed)
                {
                    FinishRefresh(job.Message ?? "Refresh failed.");
                    return;
                }
                RefreshStatus.Text = "Refreshing…";
            }
            FinishRefresh("Still running in the background.");
        }
        catch (OperationCanceledException) { /* page left */ }
    }

    /// <summary>
    /// Shared exit for every refresh outcome: it re-enables the button, stops the spinner and shows
    /// the message.
    /// </summary>
    private void FinishRefresh(string message)
    {
        RefreshButton.IsEnabled = true;
        RefreshProgress.IsActive = false;
        RefreshStatus.Text = message;
    }

    private async void OnClearProgressClick(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("Clear Continue Watching?",
                "Every resume position on this account will be removed. This cannot be undone."))
            return;
        var result = await App.Services.Api.ClearPlaybackProgressAsync(App.Services.DeviceKey);
        RefreshStatus.Text = result.IsSuccess ? "Continue Watching cleared." : result.Message;
    }

    private async void OnUnpairClick(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("Unpair this device?",
                "This device will need to be paired again before it can play anything."))
            return;
        var result = await App.Services.Api.ResetPairingAsync(App.Services.DeviceKey);
        if (result.IsSuccess)
        {
            // Clearing the stored token and restarting the session sends the app back through
            // pairing.
            App.Services.Settings.SetDeviceToken(null);
            App.Services.Session.Start();
        }
        else RefreshStatus.Text = result.Message;
    }

    private async void OnDeleteAccountClick(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("Delete account",
                "This removes this device from your account and frees its subscription slot " +
                "for another device. Your account, other devices, favorites and history stay " +
                "intact. Full account deletion is available in the web dashboard."))
            return;
        var result = await App.Services.Api.DeleteAccountAsync(App.Services.DeviceKey);
        // Requires both success and an explicit Deleted flag. A successful call that reports
        // Deleted false shows the server's message instead.
        if (result.IsSuccess && result.Data?.Deleted == true)
        {
            App.Services.Settings.SetDeviceToken(null);
            App.Services.Session.Start();
        }
        else RefreshStatus.Text = result.Data?.Message ?? result.Message;
    }

    private void OnCopyDeviceKeyClick(object sender, RoutedEventArgs e)
    {
        // Places the device key on the clipboard as plain text.
        var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
        data.SetText(App.Services.DeviceKey);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        RefreshStatus.Text = "Device key copied.";
    }

    private async void OnLicensesClick(object sender, RoutedEventArgs e)
    {
        // WinUI 3 dialogs need the page's XamlRoot to know where to display.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Open-source licenses",
            Content = new ScrollViewer
            {
                MaxHeight = 420,
                Content = new TextBlock
                {
                    Text =
                        "PelvaDex for Windows uses the following open-source software:\r\n\r\n" +
                        "FFmpeg — Copyright (c) the FFmpeg developers.\r\n" +
                        "Licensed under the GNU Lesser General Public License (LGPL) v2.1 or\r\n" +
                        "later. FFmpeg is dynamically linked; the app contains no\r\n" +
                        "modifications to it. Library source: https://ffmpeg.org and the\r\n" +
                        "exact builds used: https://github.com/ffmpeginteropx/FFmpegInteropX\r\n\r\n" +
                        "FFmpegInteropX — Apache License 2.0.\r\n" +
                        "https://github.com/ffmpeginteropx/FFmpegInteropX\r\n\r\n" +
                        "CommunityToolkit.Mvvm — MIT License.\r\n" +
                        "https://github.com/CommunityToolkit/dotnet\r\n\r\n" +
                        "Windows App SDK / WinUI 3 — MIT License (SDK components).\r\n" +
                        "https://github.com/microsoft/WindowsAppSDK\r\n\r\n" +
                        ".NET Runtime and libraries — MIT License.\r\n" +
                        "https://github.com/dotnet/runtime",
                    TextWrapping = TextWrapping.Wrap,
                },
            },
            CloseButtonText = "Close",
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Returns true only for the primary button. Cancel, Escape and the default Close button all
    /// give false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmAsync(string title, string body, bool okOnly = false)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = body,
            PrimaryButtonText = okOnly ? "OK" : "Yes",
            CloseButtonText = okOnly ? null : "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async System.Threading.Tasks.Task<string?> PromptCodeAsync(string title, string body)
    {
        // MaxLength caps input at six characters, but spaces can be among them, so the handler
        // trims before checking.
        var input = new TextBox { PlaceholderText = "6 digits", MaxLength = 6 };
        var validation = new TextBlock
        {
            Text = "The code must be exactly 6 digits.",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 107, 107)),
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap,
        };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(input);
        panel.Children.Add(validation);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = panel,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Setting args.Cancel keeps the dialog open on invalid input and shows the validation
        // text. As a result, ShowAsync returns Primary only once the code is valid.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var text = input.Text.Trim();
            // Requires exactly six ASCII digits. "123456" passes, while "12345" and "12a456" fail,
            // and non-ASCII digits are also rejected.
            var valid = text.Length == 6 && text.All(char.IsAsciiDigit);
            validation.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
            args.Cancel = !valid;
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? input.Text.Trim() : null;
    }

    private void OnQualityChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when no row is selected, and indexing the table with it would throw.
        if (_initializing || QualityPicker.SelectedIndex < 0) return;
        // Stores the numeric cap from the table: "Up to 720p" saves 720, and Auto saves 0.
        App.Services.Settings.SetVideoQualityCap(QualityOptions[QualityPicker.SelectedIndex].Cap);
    }

    /// <summary>
    /// Saves the current text right away, without waiting for the debounce.
    /// </summary>
    private void OnAudioLanguageChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        App.Services.Settings.SetAudioLanguage(AudioLanguageBox.Text);
    }

    // Debounce typing so we don't write settings on every keystroke; the
    // change also lands immediately on LostFocus via OnAudioLanguageChanged.
    private readonly Microsoft.UI.Xaml.DispatcherTimer _audioLanguageDebounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(600),
    };

    /// <summary>
    /// Restarting the timer on every keystroke means the save happens 600 ms after the last
    /// keystroke, not the first.
    /// </summary>
    private void OnAudioLanguageTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_initializing) return;
        _audioLanguageDebounce.Stop();
        _audioLanguageDebounce.Start();
    }

    private void OnAudioLanguageDebounceTick(object? sender, object e)
    {
        // Stopped first because a DispatcherTimer repeats; without this, the same text would be
        // saved every 600 ms.
        _audioLanguageDebounce.Stop();
        App.Services.Settings.SetAudioLanguage(AudioLanguageBox.Text);
    }

    private void OnResumeChannelToggled(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        App.Services.Settings.SetResumeLastChannelOnLaunch(ResumeChannelToggle.IsOn);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancels the refresh poll, so its pending delay or request throws
        // OperationCanceledException, which the loop catches.
        _refreshPollCts?.Cancel();
        // Flush any pending debounced language edit before leaving the page.
        if (_audioLanguageDebounce.IsEnabled)
        {
            // An enabled timer means an edit has not been saved yet, so it is written now instead
            // of being dropped.
            _audioLanguageDebounce.Stop();
            App.Services.Settings.SetAudioLanguage(AudioLanguageBox.Text);
        }
    }
}
