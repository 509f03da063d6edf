/*
 * Decides which base URL the app may use for its backend functions. A candidate must parse as an
 * absolute URL with no credentials, query, fragment, backslash, percent sign, double slash or dot
 * segment. The production origin is then mapped to its fixed constant, and development origins
 * pass only when the caller allows them. A rejected candidate leads to the next source, and
 * finally to the production origin.
 */
using System;

namespace AFOQTTBASPrep.Services;

internal static class FunctionsOriginPolicy
{
    internal const string ProductionOrigin = "https://functions-origin.example";
    internal const string DisableNetworkEnvironmentVariable = "AFOQT_TEST_DISABLE_FIREBASE_FUNCTIONS_NETWORK";
    private const string UtmHostGateway = "10.0.2.2";

    /// <summary>
    /// Only the exact value "1", after trimming, disables the network; "true" or "yes" do not.
    /// </summary>
    internal static bool IsFunctionsNetworkDisabled(string? configuredValue)
        => string.Equals(configuredValue?.Trim(), "1", StringComparison.Ordinal);

    /// <summary>
    /// The environment override is tried first, then the local setting, then ProductionOrigin;
    /// every candidate passes through the same checks.
    /// </summary>
    internal static string ResolveConfiguredOrigin(
        string? environmentOverride,
        string? localSettingsOverride,
        bool allowDevelopmentOverrides)
    {
        if (TryNormalizeAllowedOrigin(environmentOverride, allowDevelopmentOverrides, out string normalized))
            return normalized;
        if (TryNormalizeAllowedOrigin(localSettingsOverride, allowDevelopmentOverrides, out normalized))
            return normalized;
        return ProductionOrigin;
    }

    internal static bool TryNormalizeAllowedOrigin(
        string? candidate,
        bool allowDevelopmentOverrides,
        out string normalizedOrigin)
    {
        normalizedOrigin = string.Empty;
        string value = candidate?.Trim() ?? string.Empty;
        // The raw-string checks must come first, because Uri parsing collapses dot segments such
        // as "/a/../b", and they could not be seen afterward.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\\') || HasAmbiguousPath(value) ||
            !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || !HasSafeBaseUrlShape(uri))
            return false;

        // Any accepted spelling of the production origin, such as a trailing slash or an uppercase
        // host, becomes the exact ProductionOrigin constant.
        if (IsProductionOrigin(uri))
        {
            normalizedOrigin = ProductionOrigin;
            return true;
        }

        if (!allowDevelopmentOverrides || !IsDevelopmentOrigin(uri))
            return false;

        string authority = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        string path = string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal)
            ? string.Empty
            : uri.AbsolutePath.TrimEnd('/');
        string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (path.Contains('%') || path.Contains("//", StringComparison.Ordinal) ||
            Array.Exists(segments, segment => segment == "." || segment == ".."))
        {
            return false;
        }

        string candidateOrigin = authority + path;
        if (!string.Equals(value, candidateOrigin, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, candidateOrigin + "/", StringComparison.OrdinalIgnoreCase))
            return false;

        normalizedOrigin = candidateOrigin;
        return true;
    }

    private static bool HasAmbiguousPath(string candidate)
    {
        // A value without "://" is treated as ambiguous and refused.
        int schemeDelimiter = candidate.IndexOf("://", StringComparison.Ordinal);
        if (schemeDelimiter < 0)
            return true;
        int pathStart = candidate.IndexOf('/', schemeDelimiter + 3);
        // No slash after the authority means there is no path to check.
        if (pathStart < 0)
            return false;

        string rawPath = candidate[pathStart..];
        if (rawPath.Contains("//", StringComparison.Ordinal) || rawPath.Contains('%'))
            return true;
        foreach (string segment in rawPath.Split('/'))
            if (segment is "." or "..")
                return true;
        return false;
    }

    /// <summary>
    /// Rejects any base URL that carries user info, a query or a fragment.
    /// </summary>
    private static bool HasSafeBaseUrlShape(Uri uri)
        => string.IsNullOrEmpty(uri.UserInfo) &&
           string.IsNullOrEmpty(uri.Query) &&
           string.IsNullOrEmpty(uri.Fragment);

    private static bool IsProductionOrigin(Uri uri)
        => string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(uri.Host, "functions-origin.example", StringComparison.OrdinalIgnoreCase) &&
           uri.IsDefaultPort && string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal);

    /// <summary>
    /// Requires http or https on a loopback host or the host named by UtmHostGateway; the port is
    /// not checked.
    /// </summary>
    private static bool IsDevelopmentOrigin(Uri uri)
        => (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) &&
           (uri.IsLoopback || string.Equals(uri.Host, UtmHostGateway, StringComparison.Ordinal));
}
