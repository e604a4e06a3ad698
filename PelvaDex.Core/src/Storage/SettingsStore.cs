using System.Text.Json;
using PelvaDex.Core.Api;

namespace PelvaDex.Core.Storage;

/// <summary>
/// Persistent, user-visible app settings for the Windows player, on top of an <see cref="IKeyValueStore"/>.
/// Holds the things that must survive a restart: recent searches, the device token, the
/// last-played/live-resume state, window placement, and the identity fallback. Optional viewer preferences
/// (quality cap, audio/subtitle) round out the player settings.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>0 means no quality cap (ABR decides).</summary>
    public const int NoQualityCap = 0;

    /// <summary>Empty string means subtitles off.</summary>
    public const string SubtitlesOff = "";

    // --- KeyValueStore keys ---
    private const string KeyRecentSearches = "recent_searches";
    private const string KeyDeviceToken = "device_api_token";
    private const string KeyVideoQualityCap = "video_quality_cap";
    private const string KeyAudioLanguage = "audio_language";
    private const string KeySubtitleLanguage = "subtitle_language";
    private const string KeyLastEpisodePrefix = "last_episode:";
    private const string KeyLastChannel = "last_live_channel";
    private const string KeyResumeLastChannel = "resume_last_channel";
    private const string KeyDeviceKeyFallback = "device_key_fallback";
    private const string KeyWindowPlacement = "window_placement";

    /// <summary>
    /// Recent searches are joined by newline, so a term containing a newline would be split into
    /// several on read.
    /// </summary>
    private const char Separator = '\n';
    /// <summary>
    /// The newest term counts toward this limit; the oldest entries past 10 are dropped.
    /// </summary>
    private const int MaxRecentSearches = 10;

    private readonly IKeyValueStore _store;
    private readonly ISecretProtector _protector;

    /// <param name="store">Backing store.</param>
    /// <param name="protector">Identity secret protector; <see cref="NullSecretProtector"/> when absent.</param>
    public SettingsStore(IKeyValueStore store, ISecretProtector? protector = null)
    {
        _store = store;
        _protector = protector ?? new NullSecretProtector();
    }

    /// <summary>Most recent searched terms, newest first.</summary>
    public IReadOnlyList<string> RecentSearches()
    {
        var raw = _store.Get(KeyRecentSearches);
        // Blank fragments are filtered, so an empty stored string yields an empty list.
        return raw?.Split(Separator).Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? new List<string>();
    }

    /// <summary>Record a searched term (most recent first, de-duplicated).</summary>
    public void AddRecentSearch(string term)
    {
        var cleaned = term.Trim();
        if (cleaned.Length == 0)
        {
            return;
        }

        // The new term goes first and any case-insensitive duplicate is removed, e.g. adding
        // "news" to ["News","Sport"] gives ["news","Sport"].
        var updated = new[] { cleaned }
            .Concat(RecentSearches().Where(s => !s.Equals(cleaned, StringComparison.OrdinalIgnoreCase)))
            .Take(MaxRecentSearches);
        _store.Set(KeyRecentSearches, string.Join(Separator, updated));
    }

    /// <summary>Drop all recorded searches.</summary>
    public void ClearRecentSearches() => _store.Set(KeyRecentSearches, null);

    /// <summary>The device token for this install, or <c>null</c> if not registered. Stored through the secret protector.</summary>
    public string? DeviceToken()
    {
        var stored = _store.Get(KeyDeviceToken);
        // Blank is treated as unregistered before the protector is asked to unprotect.
        if (string.IsNullOrWhiteSpace(stored)) return null;
        var plain = _protector.Unprotect(stored);
        // A protector that returns null or blank (e.g. it cannot unprotect) also reads as
        // unregistered.
        return string.IsNullOrWhiteSpace(plain) ? null : plain;
    }

    /// <summary>Persist the device token protected at rest, or clear it when <c>null</c>/blank.</summary>
    public void SetDeviceToken(string? token) =>
        _store.Set(KeyDeviceToken, string.IsNullOrWhiteSpace(token) ? null : _protector.Protect(token));

    /// <summary>Max video height in pixels (0 = no cap).</summary>
    public int VideoQualityCap() => int.TryParse(_store.Get(KeyVideoQualityCap), out var v) ? Math.Max(v, NoQualityCap) : NoQualityCap;

    /// <summary>Cap the playback resolution to <paramref name="heightPx"/> (0 = no cap).</summary>
    public void SetVideoQualityCap(int heightPx) => _store.Set(KeyVideoQualityCap, Math.Max(heightPx, NoQualityCap).ToString());

    /// <summary>Preferred audio language tag, or <c>null</c> for "Device" (default track). e.g. "en-US".</summary>
    public string? AudioLanguage()
    {
        var v = _store.Get(KeyAudioLanguage);
        return !string.IsNullOrWhiteSpace(v) ? v : null;
    }

    /// <summary>Set preferred audio language tag, or <c>null</c>/blank for "Device".</summary>
    public void SetAudioLanguage(string? tag) => _store.Set(KeyAudioLanguage, string.IsNullOrWhiteSpace(tag) ? null : tag);

    /// <summary>Preferred subtitle language tag, or <c>null</c> for default, or <see cref="SubtitlesOff"/> (empty) for off.</summary>
    public string? SubtitlePreference() => _store.Get(KeySubtitleLanguage);

    /// <summary>Set preferred subtitle language: BCP-47 tag, <c>null</c> for default, or <see cref="SubtitlesOff"/> to disable.</summary>
    public void SetSubtitlePreference(string? tag) => _store.Set(KeySubtitleLanguage, tag);

    /// <summary>Last finished episode for a VOD series, or <c>null</c> when nothing was finished for this series yet.</summary>
    public (int Season, int Episode)? LastFinishedEpisode(string seriesKey)
    {
        var raw = _store.Get(KeyLastEpisodePrefix + seriesKey);
        // Stored as "season:episode", e.g. "2:5" gives (2, 5); any other shape reads as nothing
        // finished.
        if (raw == null) return null;
        var parts = raw.Split(':');
        if (parts.Length != 2) return null;
        if (!int.TryParse(parts[0], out var s) || !int.TryParse(parts[1], out var e)) return null;
        return (s, e);
    }

    /// <summary>Record the last finished episode for <paramref name="seriesKey"/>. Null episode is ignored (movies/no-episode VOD).</summary>
    public void SetLastFinishedEpisode(string seriesKey, int? season, int? episode)
    {
        if (string.IsNullOrWhiteSpace(seriesKey) || episode == null) return;
        // A missing season is stored as 1, e.g. season null, episode 3 is saved as "1:3".
        _store.Set(KeyLastEpisodePrefix + seriesKey, $"{season ?? 1}:{episode}");
    }

    /// <summary>Last played live channel, or <c>null</c> if none yet (or the stored value is corrupt).</summary>
    public EntryItem? LastLiveChannel()
    {
        var raw = _store.Get(KeyLastChannel);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            return JsonSerializer.Deserialize<EntryItem>(raw, JsonDefaults.Options);
        }
        catch (Exception)
        {
            // A stored value that no longer deserializes as EntryItem is treated as absent rather
            // than thrown.
            return null;
        }
    }

    /// <summary>Persist the last played live channel so the app can resume there on the next launch.</summary>
    public void SetLastLiveChannel(EntryItem? entry) =>
        _store.Set(KeyLastChannel, entry == null ? null : JsonSerializer.Serialize(entry, JsonDefaults.Options));

    /// <summary>Whether to resume the last played channel automatically on launch (User-controlled, defaults off).</summary>
    public bool ResumeLastChannelOnLaunch() => _store.Get(KeyResumeLastChannel) == "true";

    /// <summary>Enable or disable automatic resume of the last played channel on launch.</summary>
    public void SetResumeLastChannelOnLaunch(bool enabled) => _store.Set(KeyResumeLastChannel, enabled ? "true" : "false");

    /// <summary>Serialized main-window placement, or <c>null</c> to use the default layout.</summary>
    public string? WindowPlacement() => _store.Get(KeyWindowPlacement);

    /// <summary>Persist the serialized main-window placement; <paramref name="value"/> is <c>null</c> to clear → default layout next launch.</summary>
    public void SetWindowPlacement(string? value) => _store.Set(KeyWindowPlacement, value);

    /// <summary>Stored device-key fallback (a random key generated when hardware identity is unavailable), or <c>null</c> if not set.</summary>
    public string? DeviceKeyFallback() => _store.Get(KeyDeviceKeyFallback);

    /// <summary>Persisted device-key fallback set by <see cref="Storage.DeviceIdentity.DeviceKey" />.</summary>
    public void SetDeviceKeyFallback(string? value) => _store.Set(KeyDeviceKeyFallback, value);
}
