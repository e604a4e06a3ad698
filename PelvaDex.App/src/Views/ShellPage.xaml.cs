using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;
using PelvaDex.Core.Storage;
using NavigationViewItem = Microsoft.UI.Xaml.Controls.NavigationViewItem;
using Page = Microsoft.UI.Xaml.Controls.Page;

namespace PelvaDex.App.Views;

public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Set on the first OnNavigatedTo so the last-channel resume runs once per shell instance, not
    /// on every return to it.
    /// </summary>
    private bool _launchedOnce;

    public ShellPage()
    {
        InitializeComponent();
        // Registers the frame before the first Navigate so navigation requests made while HomePage
        // loads have a target.
        Services.Nav.Content = ContentFrame;
        // The back arrow is enabled while the content frame has a page to go back to.
        ContentFrame.Navigated += (_, _) => NavView.IsBackEnabled = ContentFrame.CanGoBack;
        ContentFrame.Navigate(typeof(HomePage));

        // Connectivity shows a banner rather than an error wall - the user
        // is told exactly why the app is quiet, once.
        Services.Connectivity.Changed += online =>
            DispatcherQueue.TryEnqueue(() => OfflineBar.IsOpen = !online);

        // The root frame keeps one Shell through trips to the player. Leaving Ready ends this Shell:
        // it leaves the frame's cache, so the next Ready opens a new Shell that loads afresh.
        App.Services.Session.StateChanged += state => DispatcherQueue.TryEnqueue(() =>
        {
            if (state is not DeviceState.Ready) NavigationCacheMode = NavigationCacheMode.Disabled;
        });
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Re-register throughout the app: Status navigates the whole frame
        // away on sign-in and re-establishes it when the shell comes back.
        Services.Nav.Content = ContentFrame;

        // Syncs the banner on each arrival, since Changed only fires on transitions and may have
        // fired while the shell was away.
        OfflineBar.IsOpen = !Services.Connectivity.IsOnline;

        // Resume only on the initial arrival - never on a return from the
        // full-screen player.
        if (_launchedOnce) return;
        _launchedOnce = true;

        SettingsStore settings = App.Services.Settings;
        if (!settings.ResumeLastChannelOnLaunch()) return;
        EntryItem? last = settings.LastLiveChannel();
        // Nothing is played when no last channel was stored. The root frame is still navigating
        // here, so the player is opened once that navigation has finished.
        if (last != null) DispatcherQueue.TryEnqueue(() => Services.Nav.Play(new PlaybackRequest { Entry = last }));
    }

    // ---- shortcuts --------------------------------------------------

    private void OnBackRequested(NavigationView sender, NavigationViewBackRequestedEventArgs args)
    {
        if (ContentFrame.CanGoBack) ContentFrame.GoBack();
    }

    private void OnEscapeInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // With no back history, Escape is left unhandled so other handlers can still see it.
        if (!ContentFrame.CanGoBack) return;
        ContentFrame.GoBack();
        args.Handled = true;
    }

    // ---- nav ---------------------------------------------------------

    private void OnSelectionChanged(NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        if (args.IsSettingsSelected)
        {
            ContentFrame.Navigate(typeof(SettingsPage));
            return;
        }
        string? tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;
        // Movies and Series share CatalogPage; the tag picks which catalog it shows.
        Type? pageType = tag switch
        {
            "home" => typeof(HomePage),
            "live" => typeof(LivePage),
            "guide" => typeof(GuidePage),
            "movies" => typeof(CatalogPage),
            "series" => typeof(CatalogPage),
            "favorites" => typeof(FavoritesPage),
            "search" => typeof(SearchPage),
            _ => null
        };
        // Unknown or missing tags leave the current page in place, and so does the Home item's first
        // selection, since the constructor has opened Home already.
        if (pageType == null || (pageType == typeof(HomePage) && ContentFrame.Content is HomePage)) return;
        if (pageType == typeof(CatalogPage))
            ContentFrame.Navigate(typeof(CatalogPage), tag == "movies" ? "movies" : "series");
        else
            ContentFrame.Navigate(pageType);
    }
}
