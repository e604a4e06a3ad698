namespace PelvaDex.App.Services;

/// <summary>
/// API base URL and bearer token. Environment variables win; otherwise the
/// built-in defaults apply.
/// </summary>
public static class AppConfig
{
    private const string DefaultBaseUrl = "https://pelvadex.example";
    private const string DefaultApiToken = "YOUR_API_TOKEN";

    /// <summary>
    /// Whitespace-only variables count as unset, and values are trimmed.
    /// </summary>
    public static string BaseUrl => FromEnvironment("PELVADEX_API_BASE_URL") ?? DefaultBaseUrl;

    public static string ApiToken => FromEnvironment("PELVADEX_API_TOKEN") ?? DefaultApiToken;

    /// <summary>Sent as appVersion and in crash reports.</summary>
    public static string AppVersion
    {
        get
        {
            Version? v = typeof(AppConfig).Assembly.GetName().Version;
            return v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    private static string? FromEnvironment(string name)
    {
        string? v = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }
}
