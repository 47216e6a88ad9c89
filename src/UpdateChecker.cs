using System.Globalization;
using System.Text.Json;

namespace BriviNix;

/// <summary>A newer release listed by the update feed. Notes and DownloadUrl are "" when the feed omits them.</summary>
public sealed record UpdateInfo(Version Version, DateOnly? Released, string Notes, string DownloadUrl);

/// <summary>
/// Asks the update feed, a JSON object like
/// {"version": "1.2.0", "released": "2026-11-30", "notes": "...", "url": "https://..."},
/// whether a newer release exists.
/// </summary>
public static class UpdateChecker
{
    // One client for the whole run: a client per check would leave sockets behind.
    private static readonly HttpClient Http = new();

    // Machines without internet (and tests) serve a feed on 127.0.0.1 and point this at it.
    private static string? FeedOverride =>
        Environment.GetEnvironmentVariable("BRIVINIX_UPDATE_FEED") is { Length: > 0 } url ? url : null;

    /// <summary>
    /// True when there is an address to ask. The caller always passes one, and the override can only
    /// replace it, so this holds on every run.
    /// </summary>
    public static bool IsConfigured => true;

    /// <summary>
    /// Returns the feed's release when it is newer than <paramref name="current"/>, else null.
    /// A failed request throws HttpRequestException (or TaskCanceledException when cancelled); a body
    /// that is not JSON, or has no usable "version", throws JsonException.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string feedUrl, Version current, CancellationToken ct)
    {
        using var response = await Http.GetAsync(FeedOverride ?? feedUrl, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A version that doesn't parse is as useless as none, and MainForm handles only JsonException.
        if (!Version.TryParse(Text(root, "version"), out Version? latest))
            throw new JsonException("The update feed lists no version.");
        if (Normalise(latest).CompareTo(Normalise(current)) <= 0) return null;

        DateOnly? released = DateOnly.TryParseExact(Text(root, "released"), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) ? d : null;
        return new UpdateInfo(latest, released, Text(root, "notes") ?? "", Text(root, "url") ?? "");
    }

    // Only a string property counts; a root that isn't an object has none.
    private static string? Text(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;

    // "1.0" has Build and Revision -1, so it would sort before 1.0.0.0; missing parts count as 0.
    private static Version Normalise(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
