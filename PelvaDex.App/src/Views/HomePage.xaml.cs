using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace PelvaDex.App.Views;

/// <summary>Home: the sections of /home as rows of titles.</summary>
public sealed partial class HomePage : Page
{
    public HomePage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        Busy.IsActive = true;
        ErrorPanel.Visibility = Visibility.Collapsed;

        var result = await App.Services.Api.HomeAsync(App.Services.DeviceKey);
        Busy.IsActive = false;
        if (result.IsSuccess && result.Data is { } home)
        {
            App.Services.CachedHome = home;
        }
        else if (App.Services.CachedHome is null)
        {
            // Nothing loaded yet to fall back on: the message and a way to retry.
            SectionsList.ItemsSource = null;
            ErrorText.Text = result.Message;
            ErrorPanel.Visibility = Visibility.Visible;
            return;
        }

        Show(App.Services.CachedHome);
    }

    private void Show(HomeResponse home)
    {
        // The favorites row keeps only what is still a favorite, so this session's toggles win.
        SectionsList.ItemsSource = home.Sections
            .Select(s => s.Kind == SectionKinds.Favorites
                ? s with { Items = s.Items.Where(i => FavoriteState.IsFavorite(home, i, App.Services.FavoriteOverrides)).ToList() }
                : s)
            .Where(s => s.Items.Count > 0)
            .ToList();
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not EntryItem entry) return;
        // The live items of the clicked row are the channel context for zapping.
        var live = ((sender as GridView)?.ItemsSource as IReadOnlyList<EntryItem>)?.Where(i => i.IsLive).ToList();
        Nav.OpenEntry(entry, live);
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e) => await LoadAsync();
}
