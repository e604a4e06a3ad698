/*
 * Tests persistence. JsonFileKeyValueStore writes a JSON file under a per-test temp folder.
 * SettingsStore keeps typed settings on any key-value store and passes the device token through an
 * ISecretProtector. DeviceIdentity derives a 32-character upper-case hex device key, falling back
 * to a generated key kept in settings. Unreadable or corrupt values are expected to read as absent
 * rather than throw.
 */
using PelvaDex.App.Services;
using PelvaDex.Core.Api;
using PelvaDex.Core.Storage;

namespace PelvaDex.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pelvadex-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The nested "sub" folder means the store has to create missing directories when it writes.
    /// </summary>
    private string File_ => Path.Combine(_dir, "sub", "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>Reverses the text, so a test can tell a protected value from its plain text.</summary>
    private sealed class ReversingProtector : ISecretProtector
    {
        public string Protect(string plaintext) => new(plaintext.Reverse().ToArray());
        /// <summary>
        /// Treats "garbage" as unreadable and returns empty, so a test can show such a value
        /// reading back as no token.
        /// </summary>
        public string Unprotect(string stored) => stored == "garbage" ? string.Empty : new(stored.Reverse().ToArray());
    }

    [Fact]
    public void SettingsSurviveANewStoreOnTheSameFile()
    {
        var settings = new SettingsStore(new JsonFileKeyValueStore(File_), new ReversingProtector());
        settings.SetDeviceToken("secret-token");
        settings.SetResumeLastChannelOnLaunch(true);
        settings.SetLastLiveChannel(new EntryItem { Id = 9, Name = "News", Kind = "live" });
        settings.SetVideoQualityCap(720);

        var store = new JsonFileKeyValueStore(File_);
        var reopened = new SettingsStore(store, new ReversingProtector());

        Assert.Equal("secret-token", reopened.DeviceToken());
        // The raw entry holds the reversed text, which shows the token passes through the
        // protector before it is stored.
        Assert.Equal("nekot-terces", store.Get("device_api_token"));
        Assert.True(reopened.ResumeLastChannelOnLaunch());
        Assert.Equal(9, reopened.LastLiveChannel()!.Id);
        Assert.Equal(720, reopened.VideoQualityCap());
    }

    [Fact]
    public void DeviceTokenIsStoredProtectedAndATamperedBlobReadsAsNoToken()
    {
        var store = new JsonFileKeyValueStore(File_);
        // The stored value is Base64 and must not contain the plain token; flipping one bit of its
        // last byte makes unprotecting fail, and that reads as no token.
        new SettingsStore(store, new DpapiSecretProtector()).SetDeviceToken("device-token-123");

        var stored = store.Get("device_api_token")!;
        Assert.DoesNotContain("device-token-123", stored);
        Assert.Equal("device-token-123", new SettingsStore(new JsonFileKeyValueStore(File_), new DpapiSecretProtector()).DeviceToken());

        var blob = Convert.FromBase64String(stored);
        blob[^1] ^= 1;
        store.Set("device_api_token", Convert.ToBase64String(blob));
        Assert.Null(new SettingsStore(store, new DpapiSecretProtector()).DeviceToken());
    }

    [Fact]
    public void JsonStoreRemovesNullValuesAndStartsEmptyFromACorruptFile()
    {
        var store = new JsonFileKeyValueStore(File_);
        store.Set("a", "1");
        // Setting null deletes the key, and a fresh store on the same file agrees.
        store.Set("a", null);
        Assert.Null(new JsonFileKeyValueStore(File_).Get("a"));

        // A corrupt file loads as empty, and the next Set overwrites it with valid JSON.
        File.WriteAllText(File_, "{ not json");
        var fresh = new JsonFileKeyValueStore(File_);
        Assert.Null(fresh.Get("a"));
        fresh.Set("b", "2");
        Assert.Equal("2", new JsonFileKeyValueStore(File_).Get("b"));
    }

    [Fact]
    public void RecentSearchesAreNewestFirstWithoutCaseDuplicatesAndCappedAtTen()
    {
        var settings = new SettingsStore(new InMemoryKeyValueStore());
        for (var i = 0; i < 12; i++) settings.AddRecentSearch("term" + i);
        // After twelve adds only term2 to term11 remain. The padded "TERM5" is trimmed, moved to
        // the front and replaces the older entry that differs only in case. The blank term is
        // ignored.
        settings.AddRecentSearch("  TERM5 ");
        settings.AddRecentSearch("   ");

        var recent = settings.RecentSearches();

        Assert.Equal(10, recent.Count);
        Assert.Equal("TERM5", recent[0]);
        Assert.Equal("term11", recent[1]);
        Assert.DoesNotContain("term5", recent);
        Assert.DoesNotContain("term1", recent);
    }

    [Theory]
    [InlineData("2:5", 2, 5)]
    [InlineData("2:x", null, null)]
    [InlineData("1:2:3", null, null)]
    public void LastFinishedEpisodeParsesSeasonAndEpisode(string raw, int? season, int? episode)
    {
        var store = new InMemoryKeyValueStore();
        store.Set("last_episode:show", raw);

        var last = new SettingsStore(store).LastFinishedEpisode("show");

        Assert.Equal(season is null ? null : (season.Value, episode!.Value), last);
    }

    [Fact]
    public void LastFinishedEpisodeDefaultsTheSeasonAndIgnoresMissingEpisodes()
    {
        var settings = new SettingsStore(new InMemoryKeyValueStore());
        // A missing season defaults to 1, and a missing episode reads back as null.
        settings.SetLastFinishedEpisode("show", null, 3);
        settings.SetLastFinishedEpisode("movie", 1, null);

        Assert.Equal((1, 3), settings.LastFinishedEpisode("show"));
        Assert.Null(settings.LastFinishedEpisode("movie"));
    }

    [Fact]
    public void UnreadableSecretsAndCorruptChannelsReadAsAbsent()
    {
        var store = new InMemoryKeyValueStore();
        var settings = new SettingsStore(store, new ReversingProtector());
        store.Set("device_api_token", "garbage");
        // A JSON array where a channel object is expected reads as no channel.
        store.Set("last_live_channel", "[1,2]");

        Assert.Null(settings.DeviceToken());
        Assert.Null(settings.LastLiveChannel());
    }

    [Fact]
    public void DeviceKeyFallbackIsMadeOnceAndKeptAcrossInstances()
    {
        // Empty and blank machine ids both fall back to a generated key saved in settings, so two
        // stores on the same file return the same key.
        var first = DeviceIdentity.DeviceKey("", new SettingsStore(new JsonFileKeyValueStore(File_)));
        var second = DeviceIdentity.DeviceKey(" ", new SettingsStore(new JsonFileKeyValueStore(File_)));

        Assert.Equal(32, first.Length);
        Assert.Equal(first, second);
        Assert.Equal(first.ToUpperInvariant(), first);
    }

    [Fact]
    public void MachineIdIsHashedAndTrimmedInsteadOfSent()
    {
        var settings = new SettingsStore(new InMemoryKeyValueStore());

        // Surrounding spaces are trimmed before the key is derived, and the raw id does not appear
        // in it. No fallback is stored when a machine id exists.
        var key = DeviceIdentity.DeviceKey("  4c4c4544-0042  ", settings);

        Assert.Equal(key, DeviceIdentity.DeviceKey("4c4c4544-0042", settings));
        Assert.DoesNotContain("4C4C4544", key);
        Assert.Matches("^[0-9A-F]{32}$", key);
        Assert.Null(settings.DeviceKeyFallback());
    }
}
