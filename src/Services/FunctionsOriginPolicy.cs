/*
 * Picks and checks the base origin for backend function calls. ResolveConfiguredOrigin tries the
 * environment override first, then the local-settings override, through TryNormalizeAllowedOrigin,
 * and falls back to ProductionOrigin when neither is accepted. Normalization rejects backslashes,
 * percent signs, double slashes, dot segments, user info, queries and fragments, then requires the
 * trimmed input to equal its own rebuilt authority plus path. Outside production, an origin passes
 * only when development overrides are allowed and it is loopback or the UtmHostGateway host, or
 * when FirebaseInitializer.AuthBaseUrl is set and it is loopback.
 */
namespace AFOQTTBASPrep.Services;

internal static class FunctionsOriginPolicy
{
    internal const string ProductionOrigin =
        "https://functions.backend.example";

    internal const string DisableNetworkEnvironmentVariable =
        "AFOQT_TEST_DISABLE_FIREBASE_FUNCTIONS_NETWORK";

    private const string UtmHostGateway = "10.0.2.2";

    /// <summary>
    /// Only the exact text "1" after trimming turns the network off, so " 1 " counts but "true" and
    /// null do not.
    /// </summary>
    internal static bool IsFunctionsNetworkDisabled(string? configuredValue) =>
        string.Equals(
            configuredValue?.Trim(),
            "1",
            StringComparison.Ordinal);

    internal static string ResolveConfiguredOrigin(
        string? environmentOverride,
        string? localSettingsOverride,
        bool allowDevelopmentOverrides)
    {
        // A valid host-scoped test environment must win over persisted local settings.
        // An invalid high-precedence value must not silently fall through to a
        // lower-precedence origin; the production default is the complete fail-closed
        // fallback only when neither configured origin is admissible.
        if (TryNormalizeAllowedOrigin(
                environmentOverride,
                allowDevelopmentOverrides,
                out var environmentOrigin))
        {
            return environmentOrigin;
        }

        if (TryNormalizeAllowedOrigin(
                localSettingsOverride,
                allowDevelopmentOverrides,
                out var localOrigin))
        {
            return localOrigin;
        }

        return ProductionOrigin;
    }

    internal static bool TryNormalizeAllowedOrigin(
        string? candidate,
        bool allowDevelopmentOverrides,
        out string normalizedOrigin)
    {
        normalizedOrigin = string.Empty;
        var trimmed = candidate?.Trim();
        // HasAmbiguousPath checks the raw text before Uri parsing, because the parsed Uri can
        // already have dot segments removed or escapes rewritten.
        if (string.IsNullOrWhiteSpace(trimmed) ||
            trimmed.Contains('\\') ||
            HasAmbiguousPath(trimmed) ||
            !Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed) ||
            !HasSafeBaseUrlShape(parsed))
        {
            return false;
        }

        if (IsProductionOrigin(parsed))
        {
            normalizedOrigin = ProductionOrigin;
            return true;
        }

        // With development overrides off, nothing but production is accepted, so loopback and the
        // emulator gateway address are rejected; loopback alone is still taken while the sign-in
        // setting names a loopback stand-in (FirebaseInitializer.AuthBaseUrl).
        if (!(allowDevelopmentOverrides && IsDevelopmentOrigin(parsed)) &&
            !(FirebaseInitializer.AuthBaseUrl is not null && IsLoopbackOrigin(parsed)))
        {
            return false;
        }

        var authority = parsed.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        var path = string.Equals(
            parsed.AbsolutePath,
            "/",
            StringComparison.Ordinal)
            ? string.Empty
            : parsed.AbsolutePath.TrimEnd('/');
        var pathSegments = path.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);

        // These checks repeat the raw-text checks on the path as the Uri parsed it.
        if (path.Contains('%') ||
            path.Contains("//", StringComparison.Ordinal) ||
            Array.Exists(
                pathSegments,
                static segment => segment is "." or ".."))
        {
            return false;
        }

        var canonicalOrigin = authority + path;
        if (!string.Equals(trimmed, canonicalOrigin, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(
                trimmed,
                canonicalOrigin + "/",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The stored origin never ends in a slash, so callers can append "/name" directly.
        normalizedOrigin = canonicalOrigin;
        return true;
    }

    /// <summary>
    /// An http(s) loopback origin with no path, such as "http://127.0.0.1:5080", for the sign-in
    /// stand-in setting; anything else is refused.
    /// </summary>
    internal static bool TryNormalizeLoopbackOrigin(string? candidate, out string normalizedOrigin)
    {
        normalizedOrigin = string.Empty;
        var trimmed = candidate?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) ||
            !Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed) ||
            !HasSafeBaseUrlShape(parsed) ||
            !IsLoopbackOrigin(parsed) ||
            !string.Equals(parsed.AbsolutePath, "/", StringComparison.Ordinal))
        {
            return false;
        }

        // Only a bare root path is allowed above, so the result is scheme, host and port with no
        // trailing slash.
        normalizedOrigin = parsed.GetLeftPart(UriPartial.Authority);
        return true;
    }

    private static bool HasAmbiguousPath(string candidate)
    {
        // Text without "://" counts as ambiguous, so the caller rejects it.
        var authorityStart = candidate.IndexOf("://", StringComparison.Ordinal);
        if (authorityStart < 0)
        {
            return true;
        }

        // The search starts after "://" so the scheme's own slashes are not taken as the path.
        var pathStart = candidate.IndexOf('/', authorityStart + 3);
        if (pathStart < 0)
        {
            return false;
        }

        var path = candidate[pathStart..];
        if (path.Contains("//", StringComparison.Ordinal) ||
            path.Contains('%'))
        {
            return true;
        }

        foreach (var segment in path.Split('/'))
        {
            if (segment is "." or "..")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// User info, a query or a fragment would follow every request built on this base, so any of
    /// them rejects the origin.
    /// </summary>
    private static bool HasSafeBaseUrlShape(Uri uri) =>
        string.IsNullOrEmpty(uri.UserInfo) &&
        string.IsNullOrEmpty(uri.Query) &&
        string.IsNullOrEmpty(uri.Fragment);

    private static bool IsProductionOrigin(Uri uri) =>
        string.Equals(
            uri.Scheme,
            Uri.UriSchemeHttps,
            StringComparison.OrdinalIgnoreCase) &&
        string.Equals(
            uri.Host,
            "functions.backend.example",
            StringComparison.OrdinalIgnoreCase) &&
        uri.IsDefaultPort &&
        string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal);

    private static bool IsLoopbackOrigin(Uri uri) =>
        (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) &&
        uri.IsLoopback;

    /// <summary>
    /// Development accepts http or https on a loopback host or on the exact UtmHostGateway address,
    /// compared ordinally.
    /// </summary>
    private static bool IsDevelopmentOrigin(Uri uri) =>
        (string.Equals(
            uri.Scheme,
            Uri.UriSchemeHttp,
            StringComparison.OrdinalIgnoreCase) ||
         string.Equals(
            uri.Scheme,
            Uri.UriSchemeHttps,
            StringComparison.OrdinalIgnoreCase)) &&
        (uri.IsLoopback ||
         string.Equals(uri.Host, UtmHostGateway, StringComparison.Ordinal));
}
