/*
 * Resolves backend settings once per process: project id, sign-in origin, functions origin and web
 * API key. Each is taken from an environment variable first, then the app's local settings, then a
 * built-in default. Until Initialize runs, the properties keep their initial values. The functions
 * origin is filtered by FunctionsOriginPolicy, so while development overrides are off only the
 * production origin can be chosen.
 */
using Windows.Storage;

namespace AFOQTTBASPrep.Services;

public static class FirebaseInitializer
{
    private static bool _isInitialized;
    private const string DefaultProjectId = "YOUR_FIREBASE_PROJECT_ID";
    private const string DefaultFunctionsBaseUrl =
        "https://functions.backend.example";
    private const string DefaultFirebaseWebApiKey =
        "YOUR_FIREBASE_WEB_API_KEY";

    /// <summary>
    /// Environment variable names; a non-blank value under any of them takes precedence over the
    /// matching local setting.
    /// </summary>
    private const string EnvProjectId = "FIREBASE_PROJECT_ID";
    private const string EnvFunctionsBaseUrl = "FIREBASE_FUNCTIONS_BASE_URL";
    private const string EnvAuthBaseUrl = "FIREBASE_AUTH_BASE_URL";
    private const string EnvFirebaseWebApiKey = "FIREBASE_WEB_API_KEY";
    private const string EnvFirebaseApiKey = "FIREBASE_API_KEY";

    /// <summary>
    /// Passed to ResolveConfiguredOrigin; while false, loopback and other development origins are
    /// refused and only the production origin is accepted.
    /// </summary>
    internal const bool AllowDevelopmentFunctionsOverrides = false;

    public static string ProjectId { get; private set; } = DefaultProjectId;
    public static string FunctionsBaseUrl { get; private set; } = DefaultFunctionsBaseUrl;
    /// <summary>
    /// A loopback sign-in stand-in origin that replaces the sign-in hosts, or null for the hosts
    /// AuthService names.
    /// </summary>
    public static string? AuthBaseUrl { get; private set; }
    public static string? FirebaseWebApiKey { get; private set; }
    public static bool IsInitialized => _isInitialized;

    public static void Initialize()
    {
        // Later calls return at once, so the values are resolved only once per process.
        if (_isInitialized) return;

        try
        {
            // The project id comes from the environment, then the local setting
            // "firebaseProjectId", then the default.
            ProjectId = ResolveValueOrDefault(
                EnvProjectId,
                "firebaseProjectId",
                DefaultProjectId);

            // Only a loopback origin is taken; it must be resolved before the functions origin,
            // whose policy admits loopback only while the sign-in origin is loopback too.
            AuthBaseUrl = FunctionsOriginPolicy.TryNormalizeLoopbackOrigin(
                ResolveValueOrDefault(EnvAuthBaseUrl, "firebaseAuthBaseUrl", string.Empty),
                out var authOrigin)
                ? authOrigin
                : null;
            // With a sign-in stand-in the connectivity check (a ping, on Uno) reaches for its host
            // instead of the internet, so account actions are offered while it is up.
            if (AuthBaseUrl is not null)
            {
                Uno.WinRTFeatureConfiguration.NetworkInformation.ReachabilityHostname = new Uri(AuthBaseUrl).Host;
            }

            FunctionsBaseUrl = FunctionsOriginPolicy.ResolveConfiguredOrigin(
                Environment.GetEnvironmentVariable(EnvFunctionsBaseUrl),
                ReadLocalSettingsValue("firebaseFunctionsBaseUrl"),
                allowDevelopmentOverrides: AllowDevelopmentFunctionsOverrides);

            FirebaseWebApiKey = ResolveFirebaseWebApiKey();
        }
        catch (Exception)
        {
        }

        // This is set even when a step threw, leaving every property after the failing step at its
        // earlier value; later calls will not retry.
        _isInitialized = true;
    }

    public static Dictionary<string, string> GetDiagnosticInfo()
    {
        // Reports only whether the API key is present, never the key itself; the booleans are
        // written as lowercase "true" or "false".
        return new Dictionary<string, string>
        {
            { "initialized", _isInitialized.ToString().ToLowerInvariant() },
            { "project_id", ProjectId },
            { "functions_base_url", FunctionsBaseUrl },
            { "firebase_web_api_key_present", (!string.IsNullOrWhiteSpace(FirebaseWebApiKey)).ToString().ToLowerInvariant() }
        };
    }

    public static void PrintDiagnostics()
    {
        foreach (var kvp in GetDiagnosticInfo())
        {
        }
    }

    /// <summary>
    /// A trimmed environment value wins, then the local setting, then the default; whitespace-only
    /// values count as missing.
    /// </summary>
    private static string ResolveValueOrDefault(string envName, string localSettingsKey, string defaultValue)
    {
        var envValue = Environment.GetEnvironmentVariable(envName);
        if (!string.IsNullOrWhiteSpace(envValue))
        {
            return envValue.Trim();
        }

        var localSettingsValue = ReadLocalSettingsValue(localSettingsKey);
        if (!string.IsNullOrWhiteSpace(localSettingsValue))
        {
            return localSettingsValue;
        }

        return defaultValue;
    }

    private static string? ReadLocalSettingsValue(string key)
    {
        try
        {
            var values = ApplicationData.Current.LocalSettings?.Values;
            // Only string values count; a value of another type under the key is treated as
            // missing, and a string value is returned trimmed.
            if (values is not null && values.TryGetValue(key, out var raw) && raw is string value)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }
        catch
        {
            // LocalSettings can be unavailable in some host contexts; fall back to defaults.
        }

        return null;
    }

    /// <summary>
    /// Lookup order is FIREBASE_WEB_API_KEY, then FIREBASE_API_KEY, then the local setting
    /// "firebaseWebApiKey", then the default.
    /// </summary>
    private static string ResolveFirebaseWebApiKey()
    {
        var envValue = Environment.GetEnvironmentVariable(EnvFirebaseWebApiKey);
        if (!string.IsNullOrWhiteSpace(envValue))
        {
            return envValue.Trim();
        }

        // Allow either env key for easier local setup.
        var alternateEnvValue = Environment.GetEnvironmentVariable(EnvFirebaseApiKey);
        if (!string.IsNullOrWhiteSpace(alternateEnvValue))
        {
            return alternateEnvValue.Trim();
        }

        return ResolveValueOrDefault(
            EnvFirebaseWebApiKey,
            "firebaseWebApiKey",
            DefaultFirebaseWebApiKey);
    }
}
