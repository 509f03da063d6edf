/*
 * Converts an MTS effective profile to and from the run contract's snapshot object. Capture embeds
 * the profile values and ladder only when the profile is not the built-in revision at generation
 * 0. ToEffectiveProfile reads the effective numbers and the embedded profile, where an absent
 * profile means the built-in one. It returns null when the snapshot is malformed or the two sets
 * of numbers disagree. ProfileAccepted and ToEffectiveProfile share Parse, so both accept the same
 * embedded profiles.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

namespace AFOQTTBASPrep.Services.TBASRun;

/// <summary>Converts the MTS profile model to and from the run contract's
/// snapshot object.</summary>
public static class TbasMtsSnapshotAdapter
{
    public static JsonObject Capture(
        MTSEffectiveProfile profile, string channel, DateTime capturedAtUtc)
    {
        var ladder = profile.FullLadder;
        // Built-in only when both the fixed revision string and generation 0 match; a higher
        // generation of that revision is still embedded.
        var builtIn = profile.Revision == "builtin-ios1046-1" && profile.Generation == 0;
        JsonObject? embedded = null;
        if (!builtIn)
        {
            embedded = JsonNode.Parse(profile.Values.ToJson())!.AsObject();
            // Parse rejects any format version other than 2, so this stamp is what lets the
            // captured profile be read back.
            embedded["formatVersion"] = 2;
            embedded["full"] = new JsonObject
            {
                ["roundSeconds"] = ladder.RoundSeconds,
                ["scoredRounds"] = ladder.ScoredRounds,
            };
        }

        return TbasRunEngine.MtsSnapshot(
            profile.Revision, profile.Generation, SourceName(profile.Source), channel, capturedAtUtc,
            profile.Values.PassThreshold, ladder.RoundSeconds, ladder.ScoredRounds, embedded);
    }

    /// <summary>Rebuilds the profile from a snapshot; null when the snapshot is
    /// unreadable.</summary>
    public static MTSEffectiveProfile? ToEffectiveProfile(JsonObject snapshot)
    {
        try
        {
            // A missing key makes AsObject or GetValue throw, and the catch below turns that into
            // null.
            var effective = snapshot["effective"]!.AsObject();
            var pass = effective["passThreshold"]!.GetValue<int>();
            var round = effective["roundSeconds"]!.GetValue<int>();
            var scored = effective["scoredRounds"]!.GetValue<int>();
            // A missing or non-object profile entry is treated as the built-in profile.
            var parsed = Parse(snapshot["profile"] as JsonObject);
            if (parsed is null)
            {
                return null;
            }

            var (profile, ladder) = parsed.Value;
            // The effective numbers must match the embedded profile; for example, an effective
            // passThreshold of 70 against an embedded 75 returns null.
            if (profile.PassThreshold != pass || ladder.RoundSeconds != round || ladder.ScoredRounds != scored)
            {
                return null;
            }

            return new MTSEffectiveProfile(
                profile,
                snapshot["revision"]!.GetValue<string>(),
                snapshot["generation"]!.GetValue<int>(),
                SourceFrom(snapshot["source"]!.GetValue<string>()),
                ladder);
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException or JsonException or NullReferenceException)
        {
            return null;
        }
    }

    /// <summary>Whether this build can play a snapshot's embedded profile (none means the built-in one).</summary>
    public static readonly Func<JsonObject?, bool> ProfileAccepted = profile =>
    {
        // Only JsonException is turned into false here; any other exception from Parse propagates.
        try { return Parse(profile) is not null; }
        catch (JsonException) { return false; }
    };

    private static (MTSProfile Values, MTSFullLadder Ladder)? Parse(JsonObject? profile)
    {
        if (profile is null)
        {
            return (MTSProfile.BuiltIn, MTSFullLadder.BuiltIn);
        }

        // The node is written out and parsed again because the validators read a JsonElement.
        using var document = JsonDocument.Parse(profile.ToJsonString());
        var root = document.RootElement;
        if (MTSValue.Int(MTSValue.Get(root, "formatVersion")) != 2)
        {
            return null;
        }

        if (MTSProfile.Validated(root) is not { } values)
        {
            return null;
        }

        // A profile without a valid full ladder is rejected even when its values validate.
        if (!root.TryGetProperty("full", out var fullElement) || MTSFullLadder.Validated(fullElement) is not { } ladder)
        {
            return null;
        }

        return (values, ladder);
    }

    public static string SourceName(MTSProfileSource source)
    {
        // Any value other than the three named sources is written as bundled, which SourceFrom
        // maps back to Bundled.
        return source switch
        {
            MTSProfileSource.Cloud => "cloud",
            MTSProfileSource.Cache => "cache",
            MTSProfileSource.Test => "test",
            _ => "bundled",
        };
    }

    private static MTSProfileSource SourceFrom(string name)
    {
        return name switch
        {
            "cloud" => MTSProfileSource.Cloud,
            "cache" => MTSProfileSource.Cache,
            "test" => MTSProfileSource.Test,
            _ => MTSProfileSource.Bundled,
        };
    }
}
