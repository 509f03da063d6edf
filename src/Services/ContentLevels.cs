using System.Collections.Generic;
using System.Text.Json;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Shared helpers for content levels: the pin's JSON form and the analytics fields that tag
/// content events with the level they concern.
/// </summary>
public static class ContentLevels
{
    private static readonly JsonSerializerOptions PinJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string PinJson(ContentLevelRecord record)
        => JsonSerializer.Serialize(record, PinJsonOptions);

    /// <summary>
    /// A pin is readable when it parses and names a version; anything else returns false.
    /// </summary>
    public static bool TryReadPin(string json, out ContentLevelRecord? record)
    {
        record = null;
        try
        {
            record = JsonSerializer.Deserialize<ContentLevelRecord>(json, PinJsonOptions);
            return record != null && !string.IsNullOrWhiteSpace(record.VersionId);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The channel is always present; the level only when the update carries one.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> TelemetryFields(int? level, bool isTesting)
    {
        var fields = new Dictionary<string, object?>
        {
            ["content_channel"] = isTesting ? "testing" : "published"
        };
        if (level is not null)
            fields["content_level"] = level.Value;
        return fields;
    }

    public static Dictionary<string, object?> WithTelemetryFields(
        Dictionary<string, object?> parameters,
        IReadOnlyDictionary<string, object?> levelFields)
    {
        foreach (var field in levelFields)
            parameters[field.Key] = field.Value;
        return parameters;
    }
}
