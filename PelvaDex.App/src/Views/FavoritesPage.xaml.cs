/*
 * Shows the user's favorites in a grid, taking them from the favorites section of the home payload
 * that the API returns for the device key. Loading runs on each navigation to the page and also
 * caches the whole home payload in the shared services. Clicking an entry opens it, with the
 * grid's live entries passed along as the list. Right-tapping offers removal, which drops the
 * entry from the grid first, then sends the toggle and records the result in the shared favorite
 * overrides, or reloads everything when the request fails.
 */
using System;
using System.Linq;
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace PelvaDex.App.Views;

/// <summary>Favorites page.</summary>
public sealed partial class FavoritesPage : Page
{
    public FavoritesPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every navigation to the page, so the grid is refetched each time rather than kept.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e) => await LoadAsync();

    // Favorites live inside the home payload.
    private async System.Threading.Tasks.Task LoadAsync()
    {
        Busy.IsActive = true;
        EmptyText.Visibility = Visibility.Collapsed;

        var result = await App.Services.Api.HomeAsync(App.Services.DeviceKey);
        Busy.IsActive = false;
        // A failed call, or a success with no data, shows the result's message in place of the
        // grid.
        if (!result.IsSuccess || result.Data is not { } home)
        {
            EmptyText.Text = result.Message;
            EmptyText.Visibility = Visibility.Visible;
            return;
        }
        App.Services.CachedHome = home;

        // A missing favorites section gives an empty array, which then shows the empty-state text.
        var favorites = home.Sections.FirstOrDefault(s => s.Kind == SectionKinds.Favorites)?.Items
                        ?? Array.Empty<EntryItem>();
        FavoritesGrid.ItemsSource = favorites;

        if (favorites.Count == 0)
        {
            EmptyText.Text = "No favorites yet. Star a movie, series or channel and it will appear here.";
            EmptyText.Visibility = Visibility.Visible;
        }
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not EntryItem item) return;
        // Only the live entries of the grid go along as the channel list.
        var list = (FavoritesGrid.ItemsSource as System.Collections.Generic.IReadOnlyList<EntryItem>)
            ?.Where(i => i.IsLive).ToList();
        // The list is null when the items source is not a read-only list; both the array and the
        // List assigned by this page are read-only lists.
        Services.Nav.OpenEntry(item, list, false);
    }

    // Right-tap → "Remove from favorites".
    private void OnItemRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The tapped element's data context finds the entry, so taps outside an item's template do
        // nothing.
        var entry = (e.OriginalSource as FrameworkElement)?.DataContext as EntryItem;
        if (entry is null) return;

        var remove = new MenuFlyoutItem
        {
            Text = "Remove from favorites",
            Icon = new FontIcon { Glyph = "\uE74D" },
        };
        remove.Click += async (_, _) => await RemoveAsync(entry);

        var flyout = new MenuFlyout { Items = { remove } };
        flyout.ShowAt(FavoritesGrid, e.GetPosition(FavoritesGrid));
    }

    // Removes the entry from the grid at once, then sends the toggle with favorite=false.
    private async System.Threading.Tasks.Task RemoveAsync(EntryItem entry)
    {
        // Reference equality removes only this instance, even when other items carry the same
        // field values. The new list is assigned so the grid rebinds.
        var remaining = (FavoritesGrid.ItemsSource as System.Collections.Generic.IReadOnlyList<EntryItem>)
            ?.Where(i => !ReferenceEquals(i, entry)).ToList()
            ?? new System.Collections.Generic.List<EntryItem>();
        FavoritesGrid.ItemsSource = remaining;
        if (remaining.Count == 0)
        {
            EmptyText.Text = "No favorites yet. Star a movie, series or channel and it will appear here.";
            EmptyText.Visibility = Visibility.Visible;
        }

        var result = await App.Services.Api.ToggleFavoriteAsync(App.Services.DeviceKey, new FavoriteToggleRequest
        {
            EntryId = entry.Id,
            Name = entry.Name,
            TvgLogo = entry.TvgLogo,
            GroupTitle = entry.GroupTitle,
            StreamUrl = entry.StreamUrl,
            Kind = entry.Kind,
            SeriesKey = entry.SeriesKey,
            SeriesTitle = entry.SeriesTitle,
            Favorite = false,
        });
        if (result.IsSuccess && result.Data is { } toggled)
        {
            var key = FavoriteState.KeyFor(entry);
            // Entries for which no key can be built get no override.
            if (key is not null) App.Services.FavoriteOverrides[key] = toggled.Favorite;
        }
        else await LoadAsync();   // the request failed: reload
    }
}
