/*
 * Stores the index-to-attempt map as a JSON object with string keys and Guid strings as values,
 * because JSON object keys must be strings. Deserialize is lenient: blank or malformed JSON gives
 * an empty map, and entries whose key or value fails to parse are skipped one by one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AFOQTTBASPrep.Services;

/// <summary>JSON round-trip for the component-index to attempt-id map of a Full AFOQT run.</summary>
public static class FullAfoqtRunAttemptMap
{
  public static string Serialize(IReadOnlyDictionary<int, Guid> attempts)
  {
    var map = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var pair in attempts)
    {
      // Guid.ToString() writes the hyphenated form, which Guid.TryParse reads back.
      map[pair.Key.ToString()] = pair.Value.ToString();
    }
    return JsonSerializer.Serialize(map);
  }

  public static Dictionary<int, Guid> Deserialize(string json)
  {
    var result = new Dictionary<int, Guid>();
    if (string.IsNullOrWhiteSpace(json)) return result;

    try
    {
      var map = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
      if (map == null) return result;

      foreach (var pair in map)
      {
        if (int.TryParse(pair.Key, out var index) && Guid.TryParse(pair.Value, out var attemptId))
        {
          result[index] = attemptId;
        }
      }
    }
    catch (JsonException)
    {
    }

    return result;
  }
}
