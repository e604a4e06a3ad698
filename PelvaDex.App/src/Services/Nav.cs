using Microsoft.UI.Xaml.Navigation;
using PelvaDex.App.Views;
using PelvaDex.Core.Api;

namespace PelvaDex.App.Services;

/// <summary>Static navigation helper: Content frame for details↔list, Root frame for player.</summary>
public static class Nav
{
    /// <summary>
    /// Both frames must be assigned first; while either is null, calls using it silently do
    /// nothing.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Frame? Root { get; set; }
    public static Microsoft.UI.Xaml.Controls.Frame? Content { get; set; }

    public static void OpenEntry(EntryItem entry, IReadOnlyList<EntryItem>? liveContext = null, bool playDirect = false)
    {
        // Series wins over live: an entry flagged as both opens its episode list.
        if (entry.IsSeries)
        {
            Content?.Navigate(typeof(SeriesPage), entry);
        }
        else if (entry.IsLive)
        {
            // Live channels play directly — no DetailsPage gate.
            Play(new PlaybackRequest { Entry = entry, ChannelContext = liveContext });
        }
        else if (playDirect)
        {
            // playDirect commits straight to playback; everything else lands on DetailsPage first.
            Play(new PlaybackRequest { Entry = entry });
        }
        else Content?.Navigate(typeof(DetailsPage), entry);
    }

    public static void Play(PlaybackRequest request) => Root?.Navigate(typeof(PlayerPage), request);

    /// <summary>Leave the player if it is showing, else go back in the content frame.</summary>
    public static void Back()
    {
        // The player check comes first, so Back leaves playback instead of unwinding the content
        // history beneath it.
        if (Root?.Content is PlayerPage && Root.CanGoBack) Root.GoBack();
        else if (Content?.CanGoBack == true) Content.GoBack();
    }
}
