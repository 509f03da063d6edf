/*
 * Validates remote profile revisions from a manifest, keeps the accepted one in a cache, and turns
 * that cache into the profile a session runs with. MTSProfileRevision.Parse checks every envelope
 * field, digests the canonical JSON, then validates the knob values and, for format 2, the full
 * ladder. MTSProfileCache.Accept stores a parsed revision only under a generation that does not go
 * backwards. Effective, called per new session, falls back to bundled values on disable,
 * staleness, expiry or a rollout miss, and reports whether the remote values came from this
 * session's fetch.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

using System.Globalization;
using System.Text;
using System.Text.Json;

/// Validated remote revision parsed from a manifest entry. Parsing runs the boundary
/// checks and hashes the canonical document for the durable source digest.
public sealed class MTSProfileRevision
{
    public const int MinFormatVersion = 1;
    public const int MaxFormatVersion = 2;
    public const int SchemaRev = 1;
    public const string Sim = "mts";
    /// Schema-2 remote full ladders validate against this client's biggest knob ceiling.
    public const int ClientLevel = 2;

    public string Revision { get; init; } = string.Empty;
    public string ProfileId { get; init; } = string.Empty;
    public int MinClientLevel { get; init; }
    public double ExpiresAt { get; init; }
    public bool Enabled { get; init; }
    public double RolloutFraction { get; init; }
    public MTSProfile Values { get; init; } = MTSProfile.BuiltIn;
    public MTSFullLadder? Full { get; init; }
    /// Lowercase hex FNV-1a 64-bit hash over the canonically re-serialized document.
    public string SourceDigest { get; init; } = string.Empty;

    /// Parses and validates a revision document; null for anything invalid — the caller
    /// keeps the prior revision. Format versions 1 (knob surface) and 2 (+ full ladder
    /// under "full") are accepted; a v1 document may not carry a full ladder.
    public static MTSProfileRevision? Parse(string revision, JsonElement map, int clientLevel, double now)
    {
        // Each check below returns null at its first failure, so no partial revision is ever
        // built; the envelope checks run before the digest and the value validation.
        if (map.ValueKind != JsonValueKind.Object) return null;
        var formatVersion = MTSValue.Int(MTSValue.Get(map, "formatVersion"));
        if (formatVersion is not (>= MinFormatVersion and <= MaxFormatVersion)) return null;
        if (MTSValue.Int(MTSValue.Get(map, "schemaRev")) != SchemaRev) return null;
        if (MTSValue.Get(map, "sim") is not { } sim || sim.ValueKind != JsonValueKind.String
            || sim.GetString() != Sim) return null;
        // Revision ids follow the identifier rule of 1 to 64 characters from A-Z, a-z, 0-9, '_'
        // and '-'. An id starting with "builtin" in any case is refused, since BuiltInRevision
        // uses that prefix and a remote id could otherwise read as the bundled one.
        if (!ValidIdentifier(revision) || revision.StartsWith("builtin", StringComparison.OrdinalIgnoreCase)) return null;
        if (MTSValue.Get(map, "profileId") is not { } idElement || idElement.ValueKind != JsonValueKind.String
            || idElement.GetString() is not { } profileId || !ValidIdentifier(profileId)) return null;
        // minClientLevel must lie in 1..clientLevel; with clientLevel 2, a value of 0 or 3 rejects
        // the document.
        if (MTSValue.Int(MTSValue.Get(map, "minClientLevel")) is not { } minClient
            || minClient < 1 || minClient > clientLevel) return null;
        // Expiry must be strictly in the future and at most 90 days of seconds ahead: with now =
        // 0, expiresAt 7,776,000 passes and 7,776,001 fails.
        if (MTSValue.Double(MTSValue.Get(map, "expiresAt")) is not { } expiresAt
            || expiresAt <= now || expiresAt > now + 90d * 86400d) return null;
        if (MTSValue.Bool(MTSValue.Get(map, "enabled")) is not { } enabled) return null;
        if (MTSValue.Double(MTSValue.Get(map, "rolloutFraction")) is not { } rollout
            || rollout < 0 || rollout > 1) return null;
        // The digest covers the whole map, including keys Parse never reads, so any change
        // anywhere in the document changes SourceDigest.
        if (Digest(map) is not { } digest) return null;
        if (MTSProfile.Validated(map) is not { } values) return null;
        // A v2 document needs a "full" key that MTSFullLadder.Validated accepts; a v1 document is
        // rejected if the key is present at all, whatever its value.
        var hasFullKey = map.TryGetProperty("full", out var fullElement);
        MTSFullLadder? full = null;
        if (formatVersion == 2)
        {
            if (hasFullKey && MTSFullLadder.Validated(fullElement) is { } ladder) full = ladder;
            else return null;
        }
        else if (hasFullKey) return null;
        return new MTSProfileRevision
        {
            Revision = revision, ProfileId = profileId, MinClientLevel = minClient,
            ExpiresAt = expiresAt, Enabled = enabled, RolloutFraction = rollout,
            Values = values, Full = full, SourceDigest = digest,
        };
    }

    /// Lowercase hex FNV-1a 64-bit hash over the canonically re-serialized document —
    /// the same bytes on every platform.
    public static string? Digest(JsonElement map)
    {
        var builder = new StringBuilder();
        if (!WriteCanonical(map, builder)) return null;
        // FNV-1a: start from the 64-bit offset basis, then for each UTF-8 byte XOR it in and
        // multiply by the 64-bit FNV prime.
        var hash = 14695981039346656037UL;
        foreach (var value in Encoding.UTF8.GetBytes(builder.ToString()))
        {
            hash = (hash ^ value) * 1099511628211UL;
        }
        // The "x" format adds no zero padding, so a hash with leading zero nibbles yields fewer
        // than 16 characters.
        return hash.ToString("x", CultureInfo.InvariantCulture);
    }

    private static bool WriteCanonical(JsonElement value, StringBuilder builder)
    {
        // Object keys are written in ordinal order, so key order in the source text does not
        // change the digest.
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                builder.Append('{');
                var first = true;
                foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!first) builder.Append(',');
                    first = false;
                    // Names are re-encoded through JsonSerializer while values keep their raw
                    // text, so two spellings of one value, such as 1 and 1.0, give different
                    // digests.
                    builder.Append(JsonSerializer.Serialize(property.Name)).Append(':');
                    if (!WriteCanonical(property.Value, builder)) return false;
                }
                builder.Append('}');
                return true;
            case JsonValueKind.Array:
                builder.Append('[');
                var firstItem = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!firstItem) builder.Append(',');
                    firstItem = false;
                    if (!WriteCanonical(item, builder)) return false;
                }
                builder.Append(']');
                return true;
            case JsonValueKind.String:
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                builder.Append(value.GetRawText());
                return true;
            // Null, like any other unlisted kind, fails the whole write, so a JSON null anywhere
            // in the document makes Digest, and therefore Parse, return null.
            default:
                return false;
        }
    }

    public static bool ValidIdentifier(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 64) return false;
        foreach (var character in value)
        {
            var ok = character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
                or '_' or '-';
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Rechecks at use time what Parse checked at parse time; IsFinite also rejects an infinite
    /// ExpiresAt, which would otherwise pass the comparison.
    /// </summary>
    public bool IsUsable(int clientLevel, double now) =>
        MinClientLevel <= clientLevel && ExpiresAt > now && double.IsFinite(ExpiresAt);

    /// <summary>
    /// Both the id and the digest must match, so a reused revision id with changed content counts
    /// as a different document.
    /// </summary>
    public bool SameDocument(MTSProfileRevision other) =>
        Revision == other.Revision && SourceDigest == other.SourceDigest;
}

/// The profile a session should use, distinguishing a remote snapshot that was fetched
/// this session from one carried from an earlier session.
public sealed class MTSEffectiveProfile
{
    public const string BuiltInRevision = "builtin-ios1046-1";

    /// <summary>
    /// Generation 0 sits below every generation Accept takes, and with no ladder passed the
    /// constructor supplies MTSFullLadder.BuiltIn.
    /// </summary>
    public static readonly MTSEffectiveProfile BuiltIn =
        new(MTSProfile.BuiltIn, BuiltInRevision, 0, MTSProfileSource.Bundled);

    public MTSEffectiveProfile(
        MTSProfile values,
        string revision,
        int generation,
        MTSProfileSource source,
        MTSFullLadder? fullLadder = null)
    {
        Values = values;
        Revision = revision;
        Generation = generation;
        Source = source;
        // A null ladder, as from a v1 revision, falls back to the bundled ladder, so FullLadder is
        // never null.
        FullLadder = fullLadder ?? MTSFullLadder.BuiltIn;
    }

    public MTSProfile Values { get; }
    public string Revision { get; }
    public int Generation { get; }
    public MTSProfileSource Source { get; }
    public MTSFullLadder FullLadder { get; }

    public MTSEffectiveProfile WithSource(MTSProfileSource source) =>
        new(Values, Revision, Generation, source, FullLadder);
}

/// Bundled/remote profile cache with durable-source-evidence generation acceptance and
/// cache expiry.
public sealed class MTSProfileCache
{
    public int Generation { get; set; }
    public MTSProfileRevision? Revision { get; set; }
    public double FetchedAt { get; set; }
    public bool Disabled { get; set; }

    /// <summary>
    /// The copy holds the same MTSProfileRevision object, whose properties are init-only.
    /// </summary>
    public MTSProfileCache Copy() => new()
    {
        Generation = Generation, Revision = Revision, FetchedAt = FetchedAt, Disabled = Disabled,
    };

    /// Accepts a fetched revision; returns false for invalid, a lower generation, or a
    /// same generation with a different proven document.
    public bool Accept(MTSProfileRevision candidate, int generation, int clientLevel, double now)
    {
        // Example with Generation 5 holding revision A: generation 4 fails; 5 with A again
        // succeeds and only refreshes FetchedAt; 5 with another id or digest fails; 6 with any
        // usable revision replaces A.
        if (generation <= 0 || generation < Generation) return false;
        if (!candidate.IsUsable(clientLevel, now)) return false;
        var sameDocument = Revision is not null && Revision.SameDocument(candidate);
        if (generation == Generation && !sameDocument) return false;
        Generation = generation;
        Revision = candidate;
        FetchedAt = now;
        // A revision with enabled false is still stored; Effective then serves bundled values
        // under that revision's id.
        Disabled = !candidate.Enabled;
        return true;
    }

    /// Materializes the profile a new session should use; bundled values whenever the
    /// cache is disabled, unusable, or the fetched document is older than a week.
    public MTSEffectiveProfile Effective(int clientLevel, double now, bool fetchedThisSession, double rolloutBucket)
    {
        if (Revision is null) return MTSEffectiveProfile.BuiltIn;
        // This branch keeps the remote revision id and generation in the result, unlike the later
        // fallbacks, which return the plain built-in profile.
        if (Disabled || !Revision.Enabled)
            return new MTSEffectiveProfile(MTSProfile.BuiltIn, Revision.Revision, Generation, MTSProfileSource.Bundled);
        // A fetch time in the future, or more than 604,800 seconds ago, discards the remote
        // values.
        if (now < FetchedAt || now - FetchedAt > 7 * 86400) return MTSEffectiveProfile.BuiltIn;
        if (!Revision.IsUsable(clientLevel, now)) return MTSEffectiveProfile.BuiltIn;
        // The bucket must be strictly below RolloutFraction: with fraction 0.25, bucket 0.1 gets
        // remote values while 0.25 or 0.3 gets built-in; fraction 0 excludes every non-negative
        // bucket.
        if (rolloutBucket >= Revision.RolloutFraction) return MTSEffectiveProfile.BuiltIn;
        return new MTSEffectiveProfile(
            Revision.Values,
            Revision.Revision,
            Generation,
            fetchedThisSession ? MTSProfileSource.RemoteThisSession : MTSProfileSource.RemoteSnapshot,
            Revision.Full);
    }
}
