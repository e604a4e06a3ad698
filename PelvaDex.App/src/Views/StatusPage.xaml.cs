/*
 * Shows the device session's current state as one of three panels: a loading panel, a pairing
 * panel with a code, QR image and countdown, or a message panel for missing playlist, ingesting,
 * no entitlement or error. While the page is shown, it renders each session state change on the UI
 * thread and unsubscribes when navigated away. A one-second timer counts down the pairing code's
 * expiry.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaDex.App.Services;
using PelvaDex.Core.Domain;

namespace PelvaDex.App.Views;

public sealed partial class StatusPage : Page
{
    private readonly DispatcherTimer _countdown = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    /// <summary>
    /// Seconds still shown on the countdown; each tick lowers it by one, never below zero.
    /// </summary>
    private long _secondsRemaining;
    private Action<DeviceState>? _listener;
    /// <summary>
    /// Pairing code now on screen, compared against each new Unpaired state to decide whether the
    /// whole panel must be rebuilt.
    /// </summary>
    private string? _renderedPairingCode;

    public StatusPage()
    {
        InitializeComponent();
        _countdown.Tick += (_, _) => TickCountdown();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // State changes may arrive off the UI thread, so rendering is queued onto the dispatcher;
        // the delegate is kept so the same instance can be removed in OnNavigatedFrom.
        _listener = state => DispatcherQueue.TryEnqueue(() => Render(state));
        App.Services.Session.StateChanged += _listener;
        // Draws the state that already holds instead of waiting for the next StateChanged.
        Render(App.Services.Session.State);
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Unsubscribing and stopping the timer keeps a page that has been left from rendering or
        // ticking.
        if (_listener != null) App.Services.Session.StateChanged -= _listener;
        _countdown.Stop();
    }

    // ---- rendering --------------------------------------------------

    private void Render(DeviceState state)
    {
        // A refresh() with an unchanged code still republishes Unpaired with a
        // fresher expiry - re-render only the countdown, not the QR image.
        if (state is DeviceState.Unpaired same && same.Code == _renderedPairingCode
            && PairingPanel.Visibility == Visibility.Visible)
        {
            // TickCountdown decrements before drawing, so one is added first: with
            // SecondsRemaining 90 this becomes 91, and the tick shows "1:30".
            _secondsRemaining = same.SecondsRemaining + 1;
            TickCountdown();
            return;
        }
        // Any state other than Unpaired forgets the code, so a later Unpaired builds the pairing
        // panel in full.
        if (state is not DeviceState.Unpaired) _renderedPairingCode = null;

        // Every panel, the progress ring and the timer are reset before the switch, so only the
        // case that matches turns its own parts back on.
        LoadingPanel.Visibility = Visibility.Collapsed;
        PairingPanel.Visibility = Visibility.Collapsed;
        MessagePanel.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;
        MessageProgress.Visibility = Visibility.Collapsed;
        MessageProgress.IsActive = false;
        _countdown.Stop();

        switch (state)
        {
            case DeviceState.Loading:
                LoadingPanel.Visibility = Visibility.Visible;
                break;

            case DeviceState.Unpaired u:
                PairingPanel.Visibility = Visibility.Visible;
                _renderedPairingCode = u.Code;
                // Dashes stand in while no code has been issued.
                PairingCodeText.Text = u.Code ?? "------";
                PairingUrlText.Text = u.PairingUrl ?? string.Empty;
                QrImage.Source = string.IsNullOrWhiteSpace(u.QrImageUrl)
                    ? null
                    : new BitmapImage(new Uri(u.QrImageUrl));
                _secondsRemaining = u.SecondsRemaining;
                TickCountdown();
                _countdown.Start();
                break;

            case DeviceState.NoPlaylist n:
                ShowMessage("\uE8F1", "No playlist yet",
                    n.Message ?? ("Your account (" + (n.AccountEmail ?? "-") +
                                  ") has no playlist. Add one from the web dashboard and " +
                                  "it will appear here."));
                break;

            case DeviceState.Ingesting i:
                ShowMessage("\uE895", "Preparing your playlist",
                    i.Message ?? "Downloading and indexing your channels. Large playlists can take a few minutes.");
                MessageProgress.Visibility = Visibility.Visible;
                MessageProgress.IsActive = true;
                break;

            case DeviceState.NotEntitled ne:
                ShowMessage("\uE72E",
                    ne.Reason == "SUBSCRIPTION_EXPIRED"
                        ? "Your subscription has ended"
                        : "This device needs a subscription",
                    (ne.Message ?? (ne.ExpiresAt == null
                        ? "This device's access has expired. Renew it on your account and it will pick up right where it left off."
                        : "This device's access expired on " + ne.ExpiresAt + ". Renew it on your account and it will pick up right where it left off.")) +
                    "\n\nManage it at pelvadex.example");
                break;

            case DeviceState.Error err:
                ShowMessage("\uE783", "Something went wrong", err.Message);
                // The Retry button appears only for retryable errors; pressing it calls
                // Session.Retry.
                if (err.CanRetry) RetryButton.Visibility = Visibility.Visible;
                break;
        }
    }

    private void ShowMessage(string glyph, string title, string body)
    {
        MessagePanel.Visibility = Visibility.Visible;
        MessageIcon.Glyph = glyph;
        MessageTitle.Text = title;
        MessageBody.Text = body;
    }

    private void TickCountdown()
    {
        if (_secondsRemaining > 0) _secondsRemaining--;
        TimeSpan t = TimeSpan.FromSeconds(_secondsRemaining);
        // The m:ss format turns 75 seconds into "1:15"; at zero the text says a new code is
        // coming.
        ExpiryText.Text = _secondsRemaining > 0
            ? $"Code expires in {t:m\\:ss}"
            : "Code expired - a fresh one is on its way.";
    }

    // ---- actions ----------------------------------------------------

    private void OnRetryClick(object sender, RoutedEventArgs e)
    {
        App.Services.Session.Retry();
    }
}
