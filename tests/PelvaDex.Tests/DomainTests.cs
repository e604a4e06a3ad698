/*
 * Tests pure domain helpers. CountryClassifier picks a country label from an item's group title,
 * name or tvg id. FavoriteState decides favorite status from the home response's favorites
 * section, with per-session overrides keyed by id or by "series:" plus the series key. EntryItem
 * computes its display title, episode badge and resume percentage.
 */
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;

namespace PelvaDex.Tests;

public class DomainTests
{
    /// <summary>
    /// "Bus Channel" gives null, so the "us" inside "Bus" is not matched as a word; all-null input
    /// also gives null.
    /// </summary>
    [Theory]
    [InlineData("UK | Entertainment", "BBC One HD", null, "UK")]
    [InlineData("Noticias", "TV Globo", "us.cnn", "Brazil")]
    [InlineData("Music", "Bus Channel", null, null)]
    [InlineData("España", "Canal", null, "Spain")]
    [InlineData(null, null, null, null)]
    public void CountryComesFromTheFirstMatchingWordInGroupNameOrTvgId(string? group, string? name, string? tvgId, string? country)
    {
        Assert.Equal(country, CountryClassifier.LabelFor(new EntryItem { GroupTitle = group, Name = name, TvgId = tvgId }));
    }

    [Fact]
    public void FavoriteStateFollowsTheHomeRowUnlessTheSessionToggledIt()
    {
        var home = new HomeResponse
        {
            Sections = new[]
            {
                new HomeSection { Kind = "movies", Items = new[] { new EntryItem { Id = 3 } } },
                new HomeSection { Kind = "favorites", Items = new[] { new EntryItem { Id = 1 }, new EntryItem { Id = 50, SeriesKey = "show" } } },
            },
        };
        // Episode 51 is not in the favorites row, but it shares SeriesKey "show" with item 50, so
        // it counts as a favorite through its series.
        var movie = new EntryItem { Id = 1, Kind = "movies" };
        var episode = new EntryItem { Id = 51, Kind = "series", SeriesKey = "show" };
        var other = new EntryItem { Id = 3 };

        Assert.True(FavoriteState.IsFavorite(home, movie));
        Assert.True(FavoriteState.IsFavorite(home, episode));
        Assert.False(FavoriteState.IsFavorite(home, other));
        Assert.False(FavoriteState.IsFavorite(null, movie));

        // Override keys are the id as text for single items and "series:" plus the series key for
        // episodes; they win over the home row in both directions.
        var overrides = new Dictionary<string, bool> { ["1"] = false, ["series:show"] = false, ["3"] = true };
        Assert.False(FavoriteState.IsFavorite(home, movie, overrides));
        Assert.False(FavoriteState.IsFavorite(home, episode, overrides));
        Assert.True(FavoriteState.IsFavorite(home, other, overrides));
        // A movie with no Id has no override key, so KeyFor returns null.
        Assert.Null(FavoriteState.KeyFor(new EntryItem { Kind = "movies" }));
    }

    [Fact]
    public void EntryItemDerivedMembers()
    {
        // 1800 of 3600 seconds gives 50 percent; the title comes from SeriesTitle, and with no
        // season set the badge shows S1.
        var episode = new EntryItem { Name = "Pilot", SeriesTitle = "Show", Kind = "series", SeriesKey = "show", EpisodeNumber = 4, ResumeSeconds = 1800, DurationSeconds = 3600 };
        Assert.Equal("Show", episode.DisplayTitle);
        Assert.Equal("S1 E4", episode.EpisodeBadge);
        Assert.Equal(50, episode.ResumePercent);

        // A blank name gives "Untitled", and with no episode number the badge is empty; resume
        // past the duration clamps to 100, and with no duration the percentage is 0.
        var untitled = new EntryItem { Name = " ", Kind = "series", ResumeSeconds = 90, DurationSeconds = 60 };
        Assert.Equal("Untitled", untitled.DisplayTitle);
        Assert.Equal(string.Empty, untitled.EpisodeBadge);
        Assert.Equal(100, untitled.ResumePercent);
        Assert.Equal(0, new EntryItem { ResumeSeconds = 10 }.ResumePercent);
    }
}
