/*
 * Resolves each service key by checking the environment, then a plain user config file, then an
 * encrypted bundle, taking the first non-blank trimmed value. The two config files are loaded
 * lazily on first lookup and kept for the rest of the run, while environment variables are read on
 * every call. Source follows the same order to report where a key came from, and the bundle also
 * carries a [live] table of daily allowances.
 */
using Godot;

namespace RaltaFen.Ai;

/// <summary>
/// Keys resolve from three places, in priority order:
/// 1. Environment variables
/// 2. user://api_keys.cfg (local override)
/// 3. res://api_keys.cfg (the encrypted bundle)
/// </summary>
public static class ApiKeys
{
    public const string BundlePath = "res://api_keys.cfg";
    /// <summary>
    /// The same passphrase decrypts the bundle in LoadBundle and encrypts it in WriteBundle, so the
    /// two must stay matched.
    /// </summary>
    private const string BundlePass = "BUNDLE_PASSPHRASE_PLACEHOLDER";

    public const string TripoVar = "TRIPO_API_KEY";
    public const string WorldLabsVar = "WLT_API_KEY";
    public const string PixVerseVar = "PIXVERSE_API_KEY";
    public const string GeminiVar = "GEMINI_API_KEY";

    private static ConfigFile? _fallback;
    private static ConfigFile? _bundle;

    public static string Tripo => Get(TripoVar);
    public static string WorldLabs => Get(WorldLabsVar);
    public static string PixVerse => Get(PixVerseVar);
    public static string Gemini => Get(GeminiVar);

    /// <summary>
    /// Whitespace-only values count as absent because every source is trimmed.
    /// </summary>
    public static bool Has(string varName) => Get(varName).Length > 0;

    /// <summary>Environment variables only.</summary>
    public static string FromEnvironment(string varName) =>
        System.Environment.GetEnvironmentVariable(varName)?.Trim() ?? "";

    /// <summary>Where the key resolved from.</summary>
    public static string Source(string varName)
    {
        if (FromEnvironment(varName).Length > 0)
        {
            return "environment";
        }
        if (UserFile.GetValue("keys", varName, "").AsString().Trim().Length > 0)
        {
            return "user file";
        }
        return Bundle.GetValue("keys", varName, "").AsString().Trim().Length > 0
            ? "bundle"
            : "missing";
    }

    /// <summary>Daily allowance for a service, from the bundle's [live]
    /// table. 0 means no allowance at all.</summary>
    public static double BundledLiveCap(string service) =>
        Bundle.GetValue("live", $"{service.ToLowerInvariant()}_per_day", 0).AsDouble();

    /// <summary>Save a config file as the encrypted bundle.</summary>
    public static Error WriteBundle(ConfigFile cfg) =>
        cfg.SaveEncryptedPass(BundlePath, BundlePass);

    /// <summary>
    /// A missing file still yields an empty ConfigFile, so lookups fall through to their defaults
    /// rather than failing.
    /// </summary>
    private static ConfigFile UserFile => _fallback ??= LoadUser();

    private static ConfigFile Bundle => _bundle ??= LoadBundle();

    private static string Get(string varName)
    {
        var env = FromEnvironment(varName);
        if (env.Length > 0)
        {
            return env;
        }
        // An empty user value falls through to the bundle; an empty bundle value returns "".
        var user = UserFile.GetValue("keys", varName, "").AsString().Trim();
        return user.Length > 0
            ? user
            : Bundle.GetValue("keys", varName, "").AsString().Trim();
    }

    private static ConfigFile LoadUser()
    {
        var cfg = new ConfigFile();
        if (Godot.FileAccess.FileExists("user://api_keys.cfg"))
        {
            cfg.Load("user://api_keys.cfg");
        }
        return cfg;
    }

    private static ConfigFile LoadBundle()
    {
        var cfg = new ConfigFile();
        if (Godot.FileAccess.FileExists(BundlePath))
        {
            cfg.LoadEncryptedPass(BundlePath, BundlePass);
        }
        return cfg;
    }
}
