/*
 * Shows one catalog entry passed in as the navigation parameter: title, group, poster, a metadata
 * line, version choices, a favorite toggle and a Play or Resume button. Opening the page fills the
 * static fields at once, then starts two async loads, variant siblings and metadata, and each
 * drops its result if another entry has opened meanwhile. _entry and _activeVariant decide which
 * entry Play sends. The favorite button updates the UI before the server answers, then applies the
 * returned state or reverts it.
 */
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System.Linq;
using System.Threading.Tasks;

namespace PelvaDex.App.Views;

/// <summary>
/// Title details page: poster, metadata facts, version choice, a favorite
/// toggle, and the Play/Resume action.
/// </summary>
public sealed partial class DetailsPage : Page
{
    private EntryItem? _entry;
    /// <summary>
    /// Null means Play uses _entry itself; set only by a version button's Checked handler.
    /// </summary>
    private EntryItem? _activeVariant;
    /// <summary>
    /// Mirrors what SetFavoriteUi last displayed, so a click flips the visible state.
    /// </summary>
    private bool _favorite;

    public DetailsPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Any other parameter leaves the previous entry's state and UI in place.
        if (e.Parameter is not EntryItem entry)
        {
            return;
        }
        _entry = entry;
        // Cleared so a version picked on an earlier entry cannot be played for this one.
        _activeVariant = null;
        // Not awaited, so variants load alongside the metadata lookup below.
        _ = LoadVariantsAsync(entry);

        TitleText.Text = entry.DisplayTitle;
        GroupText.Text = entry.GroupTitle ?? string.Empty;
        // Cleared first so the previous entry's metadata is not shown while the lookup runs.
        MetaText.Text = string.Empty;
        PlayLabel.Text = entry.HasResume ? "Resume" : "Play";

        // A logo that is not an absolute URI leaves the existing poster unchanged.
        if (System.Uri.TryCreate(entry.TvgLogo, System.UriKind.Absolute, out var poster))
        {
            Poster.Source = new BitmapImage(poster);
        }

        SetFavoriteUi(FavoriteState.IsFavorite(App.Services.CachedHome, entry, App.Services.FavoriteOverrides));

        var lookup = await App.Services.Api.MetadataLookupAsync(App.Services.DeviceKey, entry.DisplayTitle, entry.Kind);
        // A lookup that ends after another title has opened is dropped.
        if (lookup.IsSuccess && lookup.Data is { Available: true } meta && _entry == entry)
        {
            // Blank parts are dropped, so year "2019", no runtime and rating "7.8" give "2019  ·
            // IMDb 7.8".
            MetaText.Text = string.Join("  ·  ", new[]
            {
                meta.Year,
                meta.Runtime,
                meta.ImdbRating is null ? null : $"IMDb {meta.ImdbRating}"
            }.Where(v => !string.IsNullOrWhiteSpace(v)));
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        Nav.Back();
    }

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        var entry = _activeVariant ?? _entry;
        if (entry is not null)
        {
            Nav.Play(new PlaybackRequest { Entry = entry });
        }
    }

    private async Task LoadVariantsAsync(EntryItem entry)
    {
        VersionPanel.Visibility = Visibility.Collapsed;
        VersionButtons.Children.Clear();
        // A null VariantCount fails the check too, so the panel stays hidden.
        if (entry.VariantCount is not > 1 || string.IsNullOrEmpty(entry.VariantGroup))
        {
            return;
        }
        // Fetch the variant siblings by variant key.
        var result = await App.Services.Api.EntriesAsync(
            App.Services.DeviceKey, page: 0, size: 24, kind: "movies", variantsOf: entry.VariantGroup);
        // A single-item result is not shown, and the id check discards results that arrive after
        // another entry opened.
        if (!result.IsSuccess || result.Data is not { Items.Count: > 1 } page
            || _entry?.Id != entry.Id)
        {
            return;
        }
        foreach (var version in page.Items)
        {
            var selected = version.Id == (_activeVariant ?? _entry)?.Id;
            var button = new ToggleButton
            {
                Content = string.IsNullOrEmpty(version.VariantLabel)
                    ? "Standard" : version.VariantLabel,
                IsChecked = selected,
                Tag = version,
                Margin = new Thickness(0, 0, 8, 8),
            };
            // The buttons are not grouped, so this handler unchecks the others to keep one
            // selection.
            button.Checked += (_, _) =>
            {
                _activeVariant = (EntryItem)button.Tag;
                PlayLabel.Text = _activeVariant.HasResume ? "Resume" : "Play";
                foreach (var other in VersionButtons.Children.OfType<ToggleButton>())
                {
                    if (!ReferenceEquals(other, button)) other.IsChecked = false;
                }
            };
            button.Unchecked += (_, _) =>
            {
                // Re-checks the button of the current choice, so clicking the selected version
                // again does not clear it.
                if ((_activeVariant ?? _entry)?.Id == ((EntryItem)button.Tag).Id) button.IsChecked = true;
            };
            VersionButtons.Children.Add(button);
        }
        // When no button matched, checking the first one fires its Checked handler, which sets
        // _activeVariant.
        if (!VersionButtons.Children.OfType<ToggleButton>().Any(b => b.IsChecked == true) &&
            VersionButtons.Children.FirstOrDefault() is ToggleButton first)
        {
            first.IsChecked = true;
        }
        VersionPanel.Visibility = Visibility.Visible;
    }

    private async void OnFavoriteClick(object sender, RoutedEventArgs e)
    {
        if (_entry is null)
        {
            return;
        }
        var desired = !_favorite;
        SetFavoriteUi(desired);
        var result = await App.Services.Api.ToggleFavoriteAsync(App.Services.DeviceKey, new FavoriteToggleRequest
        {
            EntryId = _entry.Id,
            Name = _entry.Name,
            TvgLogo = _entry.TvgLogo,
            GroupTitle = _entry.GroupTitle,
            StreamUrl = _entry.StreamUrl,
            Kind = _entry.Kind,
            SeriesKey = _entry.SeriesKey,
            SeriesTitle = _entry.SeriesTitle,
            Favorite = desired
        });
        // A successful reply decides the final state, even if it differs from the one requested.
        if (result.IsSuccess && result.Data is not null)
        {
            SetFavoriteUi(result.Data.Favorite);
            var key = FavoriteState.KeyFor(_entry);
            if (key is not null)
            {
                // Stored so later FavoriteState.IsFavorite calls, which take these overrides, see
                // the change.
                App.Services.FavoriteOverrides[key] = result.Data.Favorite;
            }
        }
        else
        {
            // On failure the state shown before the click comes back.
            SetFavoriteUi(!desired); // revert
        }
    }

    private void SetFavoriteUi(bool favorite)
    {
        _favorite = favorite;
        FavoriteIcon.Glyph = favorite ? "\uE735" : "\uE734";
        FavoriteLabel.Text = favorite ? "In favorites" : "Add to favorites";
    }
}
