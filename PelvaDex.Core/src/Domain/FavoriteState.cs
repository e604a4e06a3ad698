using PelvaDex.Core.Api;

namespace PelvaDex.Core.Domain;

/// <summary>
/// Favorite state for the Home favorites row. Toggles made during the session are
/// kept as an overlay on top of the loaded dashboard and take precedence over it.
/// A key is the series key for series tiles and the id for plain titles, so a
/// favorited series keeps its toggled state when a later episode becomes the
/// row's entry.
/// </summary>
public static class FavoriteState
{
    /// <summary>
    /// Series tiles get a "series:" prefix so a series key can never collide with a plain numeric
    /// id; a non-series entry without an id has no key.
    /// </summary>
    public static string? KeyFor(EntryItem entry) => entry.IsSeries
        ? "series:" + entry.SeriesKey
        : entry.Id?.ToString();

    public static bool IsFavorite(HomeResponse? home, EntryItem entry,
        IReadOnlyDictionary<string, bool>? sessionOverrides = null)
    {
        var key = KeyFor(entry);
        // A session toggle wins even when it is false, so an unfavorite hides an item still in the
        // loaded row.
        if (key is not null && sessionOverrides is not null && sessionOverrides.TryGetValue(key, out var o))
            return o;

        var fav = home?.Sections.FirstOrDefault(s => s.Kind == SectionKinds.Favorites)?.Items;
        // Matches on id or on a non-empty series key, so any episode of a favorited series counts.
        return fav is not null && fav.Any(i =>
            (entry.Id is { } eid && i.Id == eid)
            || (!string.IsNullOrEmpty(entry.SeriesKey) && i.SeriesKey == entry.SeriesKey));
    }
}
