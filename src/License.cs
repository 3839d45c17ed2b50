/*
 * The free 5-day trial and the offline licence key. Load reads the install value through the
 * delegates App hands in, writing it first when it is missing, and loads a saved key from the data
 * folder. A key is a payload, the name it is issued to, and its ECDSA P-256 signature, both in
 * Base64 and joined by a dot; only the public key is held here, so a key is checked without any
 * server. Allow is asked before every apply and opens the key dialog through AskForKey once the
 * trial is over. No WPF types are used, so the test project compiles this file as it is.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FileSorter;

public static class License
{
    public const  int    TrialDays   = 5;
    private const string KeyFileName = "license.key";
    /// <summary>
    /// SubjectPublicKeyInfo of the key that signs licence keys. The private half is not part of
    /// this project.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfB/nXYVQqkhMRXz7Nzn1nfLV3qIh8JjeaCpZIczCq5jxbQrnrWAFuu0Eam+AGI+f5VnqvDsg9Luw6U8DpBtcTQ==";

    private static string    _dataFolder = "";
    /// <summary>The install time in UTC; null when the install value is missing or unreadable.</summary>
    private static DateTime? _installed;

    /// <summary>
    /// Opens the key dialog for the owner window and the feature that asked, and says whether a
    /// feature may now go ahead. Set by the main window.
    /// </summary>
    public static Func<object, string, bool>? AskForKey { get; set; }

    /// <summary>The name the key in force is issued to; null unless a valid key is in force.</summary>
    public static string? Licensed { get; private set; }

    /// <summary>
    /// Whole days of the trial left, from TrialDays down to 0. An install value that is missing,
    /// unreadable or later than now leaves none.
    /// </summary>
    public static int DaysLeft
    {
        get
        {
            if (_installed is not { } installed) return 0;
            var elapsed = DateTime.UtcNow - installed;
            if (elapsed < TimeSpan.Zero) return 0;
            return Math.Max(0, TrialDays - (int)elapsed.TotalDays);
        }
    }

    public static bool TrialOver => DaysLeft <= 0;

    /// <summary>Files may be moved while a key is in force or the trial runs.</summary>
    public static bool CanMove => Licensed != null || !TrialOver;

    public static string Summary =>
        Licensed != null ? $"Licensed to {Licensed}"
        : TrialOver      ? "Trial ended"
        : DaysLeft == 1  ? "Trial: 1 day left"
        :                  $"Trial: {DaysLeft} days left";

    /// <summary>
    /// Reads the install value, writing the current time on the first start and reading it back,
    /// so a value that can't be stored gives no trial; then loads the saved key, if any.
    /// </summary>
    public static void Load(string dataFolder, Func<string?> readRegistry, Action<string> writeRegistry)
    {
        _dataFolder = dataFolder;
        var value = readRegistry();
        if (value is null)
        {
            writeRegistry(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            value = readRegistry();
        }
        _installed = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? at.ToUniversalTime() : null;

        var keyFile = Path.Combine(dataFolder, KeyFileName);
        Licensed = File.Exists(keyFile) ? Verify(File.ReadAllText(keyFile)) : null;
    }

    /// <summary>
    /// Checks a key typed or pasted into the dialog. A valid one is saved in the data folder, so the
    /// next start loads it, and is in force at once; anything else is refused and changes nothing.
    /// </summary>
    public static bool Enter(string key)
    {
        var name = Verify(key);
        if (name is null) return false;
        Directory.CreateDirectory(_dataFolder);
        File.WriteAllText(Path.Combine(_dataFolder, KeyFileName), key.Trim());
        Licensed = name;
        return true;
    }

    /// <summary>
    /// True while files may be moved; otherwise asks for a key through AskForKey and returns its
    /// answer, or false when nothing can ask.
    /// </summary>
    public static bool Allow(object owner, string what)
    {
        if (CanMove) return true;
        return AskForKey?.Invoke(owner, what) ?? false;
    }

    /// <summary>The name a key is issued to when its signature is good, otherwise null.</summary>
    private static string? Verify(string? key)
    {
        var parts = (key ?? "").Trim().Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var payload   = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return null;
            var name = Encoding.UTF8.GetString(payload).Trim();
            return name.Length > 0 ? name : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
