using PelvaDex.Core.Api;
using PelvaDex.Core.Storage;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PelvaDex.Tests;

/// <summary>One app session for the job tests: started, paired and given the test-only trial once.</summary>
public sealed class PairedApp : IAsyncLifetime
{
    public AppRun App { get; } = new();

    public async Task InitializeAsync()
    {
        await App.StartAsync();
        await App.PairAsync("viewer@example.com");
        await App.EntitleAsync("""{"status":"TRIAL","trialDaysLeft":5}""");
        // The first Home request after the trial shows the gate has opened; the pause lets the
        // Shell draw before any test clicks.
        await App.Answered("/home?");
        await Task.Delay(3000);
    }

    public Task DisposeAsync()
    {
        App.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Runs a class's tests in the order they are written, since they share one app session.</summary>
public sealed class WrittenOrder : ITestCaseOrderer
{
    /// <summary>
    /// Sorting by metadata token follows declaration order, so moving a test in the file changes
    /// the state the next test starts from.
    /// </summary>
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
}

/// <summary>
/// Each of the app's jobs, clicked through at the points of the 1024x640 window as a user would,
/// checked by what the stand-in answered and what the app saved.
/// </summary>
[Collection("App")]
[TestCaseOrderer("PelvaDex.Tests.WrittenOrder", "PelvaDex.Tests")]
public sealed class AppJobTests : IClassFixture<PairedApp>
{
    // The Shell's menu, at the left of the window.
    private const int MenuX = 70;
    /// <summary>
    /// Home to Search are 40 px apart, and Settings sits near the foot of the 640 px window; every
    /// test depends on this layout.
    /// </summary>
    private const int HomeY = 103, LiveY = 143, GuideY = 183, MoviesY = 223, SeriesY = 263, FavoritesY = 303, SearchY = 343, SettingsY = 615;

    private readonly AppRun _app;

    /// <summary>
    /// Every test gets the same AppRun, so the open page, favorites and saved progress carry over
    /// from one test to the next.
    /// </summary>
    public AppJobTests(PairedApp session) => _app = session.App;

    /// <summary>Opens a menu item from Home, so the item's selection always changes.</summary>
    private async Task Open(int y)
    {
        // Going through Home first also means each test starts from the same page, wherever the
        // previous test left the app.
        await _app.Click(MenuX, HomeY);
        await _app.Click(MenuX, y);
    }

    /// <summary>
    /// Tests that start playback end with this, so the next test starts in the Shell and not in the
    /// player.
    /// </summary>
    private Task LeavePlayer() => _app.Click(38, 37);

    [Fact]
    public async Task ShellMenuOpensEachPageAndBackReturns()
    {
        // Each pair is a menu row and the log fragment its page's load produces; they are clicked
        // one after another, without going back to Home.
        var pages = new (int Y, string Request)[]
        {
            (LiveY, "kind=live"), (GuideY, "playlist/guide?"), (MoviesY, "kind=movies"), (SeriesY, "kind=series"),
            (FavoritesY, "/home?"), (SettingsY, "/parental-code"),
        };
        foreach (var (y, request) in pages)
        {
            // Taking the count first keeps an earlier matching request from satisfying the wait.
            var before = _app.Requests(request);
            await _app.Click(MenuX, y);
            await _app.Answered(request, before);
        }

        // Back from Settings returns to Favorites, which loads /home again.
        var homes = _app.Requests("/home?");
        // This is the back button at the top left.
        await _app.Click(24, 23);
        await _app.Answered("/home?", homes);
    }

    [Fact]
    public async Task LiveChannelFilteredByTextPlaysAndIsRemembered()
    {
        await Open(LiveY);
        // The filter text narrows the list so that the first row, clicked next, is the channel
        // checked below.
        await _app.Click(480, 40);
        await _app.Type("itv");
        var clips = _app.Requests("/media/live.mp4");
        await _app.Click(374, 91);

        await _app.Answered("/media/live.mp4", clips);
        // The settings file is read from outside the app, so the probe sees only what the app has
        // written to disk.
        var settings = new SettingsStore(new JsonFileKeyValueStore(Path.Combine(_app.Data, "settings.json")));
        await AppRun.Eventually("ITV News saved as the last channel", () => settings.LastLiveChannel()?.Id == 2);
        await LeavePlayer();
    }

    [Fact]
    public async Task GuideProgrammeThatHasEndedPlaysAsCatchUp()
    {
        await Open(GuideY);
        // This opens the day picker and chooses a past day, which is fetched with fetchHours=24;
        // today, at 567,22, uses fetchHours=4.
        await _app.Click(596, 40);
        await _app.Click(567, 86);
        await _app.Answered("fetchHours=24");
        // The " - 200" suffix counts only resolves that succeeded.
        var resolved = _app.Requests("playback/resolve - 200");
        await _app.Click(650, 125);

        await _app.Answered("playback/resolve - 200", resolved);
        // Catch-up playback asks for the clip with a utc= query.
        await _app.Answered("/media/live.mp4?utc=");
        await LeavePlayer();
    }

    [Fact]
    public async Task GuideDayPickedWhileAnotherDayLoadsIsTheOneShown()
    {
        await Open(GuideY);
        await _app.Click(596, 40);
        // Today is picked first, so the later pick of today is a change.
        await _app.Click(567, 22);
        var todays = _app.Requests("fetchHours=4");
        var pastDays = _app.Requests("fetchHours=24");
        // The relay holds matching requests for 6 s, so yesterday's answer arrives after today's.
        _app.Slow = "fetchHours=24";
        await _app.Click(596, 40);
        await _app.Click(567, 86);
        await _app.Click(596, 40);
        await _app.Click(567, 22);

        // Today is asked for while yesterday is still on its way, and yesterday's late answer is not shown.
        await _app.Answered("fetchHours=4", todays);
        await _app.Answered("fetchHours=24", pastDays);
        _app.Slow = null;
        await Task.Delay(1000);
        // The pause lets the late answer land before the click.
        var resolved = _app.Requests("playback/resolve");
        var clips = _app.Requests("/media/live.mp4");
        await _app.Click(650, 125);
        await _app.Answered("/media/live.mp4", clips);
        // A programme from today's grid plays without a resolve; if yesterday's late answer had
        // replaced the grid, the click would go through playback/resolve as in the catch-up test.
        Assert.Equal(resolved, _app.Requests("playback/resolve"));
        await LeavePlayer();
    }

    [Fact]
    public async Task CatalogCategoryAsksForThatGroup()
    {
        await Open(MoviesY);
        // This opens the group picker, then picks Drama.
        await _app.Click(577, 44);
        await _app.Click(497, 166);

        await _app.Answered("kind=movies&group=Drama");
    }

    [Fact]
    public async Task DetailsFavoriteToggleReachesTheServer()
    {
        await Open(MoviesY);
        // Opening the first movie looks up its metadata by name, with the space sent as %20.
        await _app.Click(393, 102);
        await _app.Answered("metadata/lookup?name=The%20Long%20Road");
        var toggles = _app.Requests("favorites/toggle - 200");
        // The check then reads the favorites section of Home through a separate client holding the
        // device token.
        await _app.Click(520, 310);

        await _app.Answered("favorites/toggle - 200", toggles);
        var home = await (await _app.DeviceApiAsync()).HomeAsync(_app.DeviceKey);
        Assert.Contains(home.Data!.Sections!.Single(s => s.Kind == "favorites").Items!, e => e.Name == "The Long Road");
    }

    [Fact]
    public async Task SeriesListsEpisodesAndPlaysOne()
    {
        await Open(SeriesY);
        await _app.Click(375, 101);
        await _app.Answered("playlist/series/coastline");
        var clips = _app.Requests("/media/episode.mp4");
        await _app.Click(387, 164);

        await _app.Answered("/media/episode.mp4", clips);
        await LeavePlayer();
    }

    [Fact]
    public async Task FavoriteRemovedWithRightClickLeavesTheServer()
    {
        var api = await _app.DeviceApiAsync();
        // This blocks on .Result at each probe and returns the favorites section's count.
        long Favorites() => api.HomeAsync(_app.DeviceKey).Result.Data!.Sections!.Single(s => s.Kind == "favorites").Count;
        // Adding entry 104 through the API first ensures there is a favorite to remove, whatever
        // earlier tests left.
        await api.ToggleFavoriteAsync(_app.DeviceKey, new FavoriteToggleRequest { EntryId = 104, Favorite = true });
        var before = Favorites();
        await Open(FavoritesY);
        // Button 3 is a right click, which opens the row's menu; the next click is its remove
        // item.
        await _app.Click(380, 23, button: 3);
        await _app.Click(430, 42);

        await AppRun.Eventually("one favorite less on the server", () => Favorites() == before - 1);
    }

    [Fact]
    public async Task SearchShowsTheNewestTermWhenAnEarlierAnswerComesLate()
    {
        await Open(SearchY);
        await _app.Click(600, 41);
        var harbor = _app.Requests("metadata/lookup?name=Harbor");
        // The "harbor" search is held back 6 s, and ctrl+a selects the field's text so that "fix"
        // replaces it while that answer is still pending.
        _app.Slow = "q=harbor";
        await _app.Key("ctrl+a");
        await _app.Type("harbor");
        await _app.Key("ctrl+a");
        await _app.Type("fix");
        await _app.Answered("q=harbor");
        _app.Slow = null;
        await Task.Delay(1000);

        await _app.Click(389, 103);
        await _app.Answered("metadata/lookup?name=Quick%20Fix");
        // An unchanged Harbor lookup count shows that the first result came from the newer term.
        Assert.Equal(harbor, _app.Requests("metadata/lookup?name=Harbor"));
    }

    [Fact]
    public async Task SearchEnterSearchesAndRecordsTheTerm()
    {
        await Open(SearchY);
        await _app.Click(600, 41);
        await _app.Type("road");
        // Typing alone already sends searches, so the count is taken after typing and only the
        // search sent by Enter raises it.
        var searches = _app.Requests("q=road");
        await _app.Key("Return");

        await _app.Answered("q=road", searches);
        // The exact match shows that only this term is stored.
        Assert.Equal("road", _app.Setting("recent_searches"));
    }

    [Fact]
    public async Task PlayerBackSavesTheProgress()
    {
        var api = await _app.DeviceApiAsync();
        // 10 s of 40 puts entry 103 into Continue watching; going to Search and then Home forces a
        // fresh Home load.
        await api.SaveProgressAsync(_app.DeviceKey, new PlaybackProgressRequest { EntryId = 103, ResumeSeconds = 10, DurationSeconds = 40 });
        // Home afresh, so that Continue watching starts with the resume point just saved.
        var homes = _app.Requests("/home?");
        await Open(SearchY);
        await _app.Click(MenuX, HomeY);
        await _app.Answered("/home?", homes);
        await _app.Click(389, 82);
        var clips = _app.Requests("/media/movie.mp4");
        await _app.Click(407, 229);
        await _app.Answered("/media/movie.mp4", clips);
        // Playing for a few seconds gives a position to save, and leaving the player triggers the
        // save.
        await Task.Delay(3000);
        var saves = _app.Requests("playback/progress - 200");
        await LeavePlayer();

        await _app.Answered("playback/progress - 200", saves);
    }

    [Fact]
    public async Task SettingsParentalCodeNeedsSixDigitsAndUnpairReturnsToPairing()
    {
        await Open(SettingsY);
        await _app.Click(390, 561);
        await _app.Click(511, 314);
        await _app.Type("12345");
        await _app.Click(442, 396);
        // Five digits send nothing; the count covers the whole log, so it holds only if nothing
        // earlier in the session sent a PUT.
        Assert.Equal(0, _app.Requests("PUT"));
        await _app.Click(600, 298);
        // End moves the caret behind the five digits, so typing 6 makes six.
        await _app.Key("End");
        await _app.Type("6");
        await _app.Click(442, 412);
        await _app.Answered("PUT " + _app.BaseUrl + $"/api/tv/devices/{_app.DeviceKey}/parental-code - 200");

        // Unpair, at the foot of the page: the pairing is reset and the pairing screen asks for a new code.
        var codes = _app.Requests("/pairing-code");
        // Dragging the scrollbar at the right edge scrolls Settings to the bottom; the next clicks
        // are Unpair and its confirmation.
        await _app.Drag(1017, 100, 639);
        await _app.Click(519, 598);
        await _app.Click(396, 383);
        await _app.Answered("/reset-pairing - 200");
        await _app.Answered("/pairing-code", codes);

        // Paired again, with a subscription again: a new Shell loads Home afresh.
        var homes = _app.Requests("/home?");
        // PairAsync fetches the code now issued for the same device key, and a new trial is
        // granted so the gate opens again.
        await _app.PairAsync("another@example.com");
        await _app.EntitleAsync("""{"status":"TRIAL","trialDaysLeft":5}""");
        await _app.Answered("/home?", homes);
    }
}
