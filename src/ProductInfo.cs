using System.Globalization;
using System.Reflection;

namespace BriviNix;

public static class ProductInfo
{
    public const string Name = "BriviNix";
    public const string Company = "Sample Software";
    public const string Website = "https://tools.example/text-editor/";
    public const string PurchaseUrl = "https://tools.example/text-editor/buy";
    public const string LostKeyUrl = "https://tools.example/text-editor/lost-key/";
    public const string UpdateFeedUrl = "https://tools.example/text-editor/latest.json";
    public const int TrialDays = 30;

    // The public half of the key pair that signs licence keys.
    public const string LicensePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnnhfI4W6SaNQKkPCPVsV6xfjxvp7kdK2wzheDXTJKJ4zL4mW1XFZGDg0TlDePJ9jv76MuhFTep00v/RV88q4Gg==";

    /// <summary>
    /// Falls back to 1.0.0 when the assembly has no version.
    /// </summary>
    public static Version Version { get; } =
        typeof(ProductInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>
    /// Shows only major.minor.build.
    /// </summary>
    public static string VersionText => Version.ToString(3);

    public static DateOnly BuildDate { get; } = ReadBuildDate();

    /// <summary>
    /// Reads the BuildDate metadata attribute when present; otherwise, or when it fails to parse,
    /// today's UTC date is used.
    /// </summary>
    private static DateOnly ReadBuildDate()
    {
        string? recorded = typeof(ProductInfo).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        // The invariant culture keeps parsing the same on every system locale.
        return recorded != null && DateOnly.TryParse(recorded, CultureInfo.InvariantCulture, out DateOnly d)
            ? d
            : DateOnly.FromDateTime(DateTime.UtcNow);
    }
}
