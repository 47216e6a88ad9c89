using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace BriviNix.Licensing;

public enum LicenseState
{
    Trial,
    TrialExpired,
    Licensed,
    // A stored licence whose updates ended before this build was made.
    UpdatesExpired,
}

/// <summary>
/// Serial is text because the store's serials need not be numbers. UpdatesUntil is null when
/// updates never end.
/// </summary>
public sealed record LicenseInfo(string LicensedTo, string Serial, int Seats, DateOnly? UpdatesUntil);

/// <summary>
/// Summary is short and has no full stop, because MainForm appends its own sentence to it.
/// </summary>
public sealed record LicenseStatus(LicenseState State, string Summary, string Detail, LicenseInfo? Info)
{
    public bool CanSave => State is LicenseState.Trial or LicenseState.Licensed;
}

/// <summary>
/// The message is shown to users as it is.
/// </summary>
public sealed class LicenseException(string message) : Exception(message);

/// <summary>
/// Holds the licence key and the trial record in <c>folder</c>. Nothing is cached: every read of
/// Status looks at the files again, so a key or a change made elsewhere shows at once.
/// </summary>
public sealed class LicenseManager(string folder, bool useDpapi)
{
    // The prefix is stored without its dash, because dashes are dropped before it is compared.
    private const string Prefix = "WELBEVIO1";
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const int SignatureLength = 64;
    private const string DateFormat = "yyyy-MM-dd";

    // Parsed once; the key is a constant.
    private static readonly AsymmetricKeyParameter PublicKey =
        PublicKeyFactory.CreateKey(Convert.FromBase64String(ProductInfo.LicensePublicKey));

    private readonly string _folder = folder;
    private readonly bool _useDpapi = useDpapi;
    private readonly string _keyPath = Path.Combine(folder, "license.dat");
    private readonly string _trialPath = Path.Combine(folder, "trial.dat");

    public event EventHandler? Changed;

    public LicenseStatus Status => StoredLicense() is { } info ? LicensedStatus(info) : TrialStatus();

    /// <summary>
    /// Checks a key without storing it.
    /// </summary>
    public LicenseInfo Check(string key)
    {
        // Keys arrive pasted from emails and links, so layout and case don't matter.
        string text = new string((key ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray())
            .ToUpperInvariant();
        if (text.Length == 0)
            throw new LicenseException("Please enter a licence key.");
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            throw new LicenseException($"This is not a {ProductInfo.Name} licence key. Keys start with {Prefix}-.");

        byte[] data = FromBase32(text.Substring(Prefix.Length))
            ?? throw new LicenseException("The licence key is damaged: it contains characters that don't belong in a key. Please paste it again from your email.");
        if (data.Length <= SignatureLength)
            throw new LicenseException("The licence key is too short. Please paste the whole key from your email.");

        byte[] payload = data.Take(data.Length - SignatureLength).ToArray();
        ISigner verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        verifier.Init(false, PublicKey);
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(data.Skip(payload.Length).ToArray()))
            throw new LicenseException($"This licence key is not valid for {ProductInfo.Name}. Please check that you pasted the whole key.");

        return Parse(payload)
            ?? throw new LicenseException("The licence key's details could not be read. Please contact us for a new key.");
    }

    /// <summary>
    /// Checks and stores a key. Throws LicenseException for a bad key, and IOException or
    /// UnauthorizedAccessException when it cannot be written.
    /// </summary>
    public LicenseInfo Activate(string key)
    {
        LicenseInfo info = Check(key);
        Write(_keyPath, key.Trim());
        Changed?.Invoke(this, EventArgs.Empty);
        return info;
    }

    public void Deactivate()
    {
        // .NET Framework's File.Delete throws when the folder itself is missing.
        if (File.Exists(_keyPath)) File.Delete(_keyPath);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // A stored key that is unreadable or no longer checks out counts as none.
    private LicenseInfo? StoredLicense()
    {
        try
        {
            return File.Exists(_keyPath) ? Check(Read(_keyPath)) : null;
        }
        catch (Exception) { return null; }
    }

    private static LicenseStatus LicensedStatus(LicenseInfo info)
    {
        string seats = $"{info.Seats} user{(info.Seats == 1 ? "" : "s")}";
        if (info.UpdatesUntil is not { } until)
            return new(LicenseState.Licensed, "Licensed to " + info.LicensedTo,
                $"Serial {info.Serial}, for {seats}. Updates are included with no end date.", info);
        if (ProductInfo.BuildDate <= until)
            return new(LicenseState.Licensed, "Licensed to " + info.LicensedTo,
                $"Serial {info.Serial}, for {seats}. Updates are included until {Show(until)}.", info);
        return new(LicenseState.UpdatesExpired, "Licence updates ended " + Show(until),
            $"The licence for {info.LicensedTo} covers versions made up to {Show(until)}, and this one was made on " +
            $"{Show(ProductInfo.BuildDate)}. Renew the licence, or go back to an earlier version, to save again.", info);
    }

    private LicenseStatus TrialStatus()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        DateOnly? start = TrialStart(today);
        int daysLeft = start is { } s ? ProductInfo.TrialDays - (today.DayNumber - s.DayNumber) : 0;
        if (daysLeft <= 0)
            return new(LicenseState.TrialExpired, "Trial ended",
                $"Your {ProductInfo.TrialDays}-day free trial has ended, so saving is switched off. " +
                "Enter a licence key to switch it back on; you can still open, copy and print.", null);
        return new(LicenseState.Trial, $"Trial: {daysLeft} day{(daysLeft == 1 ? "" : "s")} left",
            $"You are trying {ProductInfo.Name} free for {ProductInfo.TrialDays} days, until " +
            $"{Show(today.AddDays(daysLeft))}. After that a licence key is needed to save.", null);
    }

    // The first start is recorded when there is no record yet. A record that can't be read gives
    // null, an ended trial, so damaging it doesn't start a new one.
    private DateOnly? TrialStart(DateOnly today)
    {
        if (!File.Exists(_trialPath))
        {
            // If the record can't be written the trial still runs from today; the next read
            // tries again.
            try { Write(_trialPath, today.ToString(DateFormat, CultureInfo.InvariantCulture)); }
            catch (Exception) { }
            return today;
        }
        try
        {
            return DateOnly.TryParseExact(Read(_trialPath).Trim(), DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly start) ? start : null;
        }
        catch (Exception) { return null; }
    }

    // Four UTF-8 lines: serial, seats, updates-until (yyyy-MM-dd or empty), licensee.
    private static LicenseInfo? Parse(byte[] payload)
    {
        string[] lines;
        try { lines = new UTF8Encoding(false, true).GetString(payload).Split('\n'); }
        catch (ArgumentException) { return null; }
        if (lines.Length != 4 || lines[0].Length == 0 || lines[3].Length == 0) return null;
        if (!int.TryParse(lines[1], NumberStyles.None, CultureInfo.InvariantCulture, out int seats) || seats < 1) return null;
        if (lines[2].Length == 0) return new(lines[3], lines[0], seats, null);
        return DateOnly.TryParseExact(lines[2], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly until)
            ? new(lines[3], lines[0], seats, until)
            : null;
    }

    // RFC 4648 without padding; null for a character outside the alphabet or a length no
    // encoder produces.
    private static byte[]? FromBase32(string text)
    {
        if (text.Length % 8 is 1 or 3 or 6) return null;
        var bytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (char c in text)
        {
            int value = Base32Alphabet.IndexOf(c);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }
        return bytes.ToArray();
    }

    private static string Show(DateOnly date) => date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);

    private string Read(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        return Encoding.UTF8.GetString(_useDpapi ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser) : data);
    }

    private void Write(string path, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        try
        {
            if (_useDpapi) data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }
        // Callers expect a failed write to be an IOException.
        catch (CryptographicException ex) { throw new IOException(ex.Message, ex); }
        Directory.CreateDirectory(_folder);
        File.WriteAllBytes(path, data);
    }
}
