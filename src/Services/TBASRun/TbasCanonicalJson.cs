/*
 * Turns a System.Text.Json node tree into one deterministic string and hashes it, so that equal
 * data yields the same SHA-256 hex however the tree was built. Canonicalize drives a recursive
 * Write that sorts object keys ordinally and emits no whitespace. Scalar values go through
 * WriteValue, which hands strings to QuoteString and numbers to FormatNumber and FormatDouble to
 * reproduce JavaScript's JSON.stringify output. Sha256Hex then hashes the resulting text. The two
 * small records carry the identity of one leg attempt and whether its row was already saved.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AFOQTTBASPrep.Services.TBASRun;

/// <summary>Identifies one leg attempt of a run.</summary>
public sealed record TbasLegContext(
    string OwnerUid,
    string RunId,
    TbasRunLegKind Kind,
    string AttemptId);

/// <summary>A leg start together with whether its row is already saved.</summary>
public sealed record TbasLegStart(TbasLegContext Context, bool RowAlreadySaved);

/// <summary>Canonical JSON serialisation and hashing of the run plan.</summary>
public static class TbasCanonicalJson
{
    /// <summary>
    /// Serialise node in canonical form: keys in ascending ordinal code-unit
    /// order, compact, no insignificant whitespace. Numbers are
    /// formatted per ECMAScript ToString(Number), which is what
    /// JSON.stringify uses.
    /// </summary>
    public static string Canonicalize(System.Text.Json.Nodes.JsonNode node)
    {
        // One builder is shared through the whole recursive walk, so output is appended in
        // document order.
        var sb = new StringBuilder();
        Write(node, sb);
        return sb.ToString();
    }

    /// <summary>SHA-256 of the text's UTF-8 bytes, lower-case hex.</summary>
    public static string Sha256Hex(string text)
    {
        // Hashes the UTF-8 encoding, so non-ASCII characters contribute their multi-byte form;
        // ToHexString yields upper-case hex, which is lowered to give 64 lower-case characters.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    private static void Write(System.Text.Json.Nodes.JsonNode? node, StringBuilder builder)
    {
        switch (node)
        {
            // A null child, such as a JSON null literal in a parsed tree or a null slot in an
            // object or array, is written as the literal null.
            case null:
                builder.Append("null");
                return;
            case System.Text.Json.Nodes.JsonObject obj:
                builder.Append('{');
                // Tracks whether a comma is needed before the next member, since members are
                // separated but not terminated by commas.
                bool first = true;
                // JavaScript's string < compares UTF-16 code units, which is
                // what ordinal StringComparer compares. A culture-aware sort
                // would order keys differently.
                foreach (var pair in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!first)
                        builder.Append(',');
                    first = false;
                    // Keys get the same escaping as string values, so a key containing a quote or
                    // control character stays valid JSON.
                    builder.Append(QuoteString(pair.Key)).Append(':');
                    Write(pair.Value, builder);
                }
                builder.Append('}');
                return;
            case System.Text.Json.Nodes.JsonArray array:
                builder.Append('[');
                // Array order is kept as is; only object members are reordered.
                for (int i = 0; i < array.Count; i++)
                {
                    if (i > 0)
                        builder.Append(',');
                    Write(array[i], builder);
                }
                builder.Append(']');
                return;
            case System.Text.Json.Nodes.JsonValue value:
                WriteValue(value, builder);
                return;
        }
    }

    private static void WriteValue(System.Text.Json.Nodes.JsonValue value, StringBuilder builder)
    {
        // GetValueKind reports the JSON kind of the held value, so a value created from a .NET int
        // and one parsed from text both classify as Number.
        var kind = value.GetValueKind();
        switch (kind)
        {
            case JsonValueKind.String:
                // Strings held as .NET strings are read directly; otherwise the value is read
                // through JsonElement.
                builder.Append(QuoteString(
                    value.TryGetValue(out string? s) ? s : value.GetValue<JsonElement>().GetString()));
                break;
            case JsonValueKind.True:
                builder.Append("true");
                break;
            case JsonValueKind.False:
                builder.Append("false");
                break;
            case JsonValueKind.Number:
                builder.Append(FormatNumber(value));
                break;
            // Any other kind, such as a value holding JSON null, is rejected rather than written.
            default:
                throw new InvalidOperationException("canonical JSON has no null");
        }
    }

    /// <summary>
    /// A JSON number as JSON.stringify would print it.
    /// </summary>
    public static string FormatNumber(System.Text.Json.Nodes.JsonValue value)
    {
        // Integers that fit int or long are printed as plain digits without going through the
        // double path, so a value like 48 prints as 48.
        if (value.TryGetValue(out int i)) return i.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (value.TryGetValue(out long l)) return l.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Other numbers are converted to double by trying the common backing types in turn, with a
        // final parse of the value's own JSON text; decimal is narrowed to double here.
        double d = value.TryGetValue(out double dd) ? dd
            : value.TryGetValue(out float f) ? f
            : value.TryGetValue(out decimal m) ? (double)m
            : value.TryGetValue(out JsonElement el) ? el.GetDouble()
            : double.Parse(value.ToJsonString(),
                System.Globalization.CultureInfo.InvariantCulture);
        return FormatDouble(d);
    }

    /// <summary>ECMAScript Number::toString for a finite double.</summary>
    public static string FormatDouble(double d)
    {
        // NaN and infinities have no JSON form, so they are refused.
        if (!double.IsFinite(d))
            throw new InvalidOperationException("non-finite number");
        // Also catches negative zero, which JavaScript likewise prints as 0.
        if (d == 0) return "0";

        bool negative = d < 0;
        // Round-trip format gives the shortest digits that read back to the same double, as plain
        // decimal or with an E exponent; the steps below split this into a digit string and a
        // decimal-point position k.
        string abs = Math.Abs(d).ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        int exponent = 0;
        int e = abs.IndexOfAny(new[] { 'E', 'e' });
        if (e >= 0)
        {
            exponent = int.Parse(abs[(e + 1)..], System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture);
            abs = abs[..e];
        }

        int dot = abs.IndexOf('.');
        string intPart = dot >= 0 ? abs[..dot] : abs;
        string frac = dot >= 0 ? abs[(dot + 1)..] : string.Empty;
        string digits = intPart + frac;
        // k is where the decimal point falls relative to the start of digits: for 123.45 the
        // digits are 12345 and k is 3.
        int k = intPart.Length + exponent;

        // Strip leading zeros, adjusting k.
        int lead = 0;
        while (lead < digits.Length - 1 && digits[lead] == '0') lead++;
        // At least one digit is kept so the string never empties; for 0.5 the digits 05 with k 1
        // become 5 with k 0.
        digits = digits[lead..];
        k -= lead;
        // Strip trailing zeros.
        digits = digits.TrimEnd('0');
        int n = digits.Length;

        string body;
        // Whole numbers up to 21 digits are padded with zeros: 100 gives digits 1 and k 3, and
        // prints 100.
        if (n <= k && k <= 21)
        {
            body = digits + new string('0', k - n);
        }
        else if (0 < k && k <= 21)
        {
            // The point falls inside the digits: 123.45 splits after its first 3 digits.
            body = digits[..k] + "." + digits[k..];
        }
        else if (-6 < k && k <= 0)
        {
            // Small fractions down to 1e-6 use leading zeros: 0.000001 arrives as 1E-06, giving k
            // of -5 and the output 0.000001.
            body = "0." + new string('0', -k) + digits;
        }
        else
        {
            // Everything else uses exponent form with an explicit sign: 1e21 gives digits 1 and k
            // 22, past the 21-digit limit, so it prints 1e+21.
            int exp = k - 1;
            string mant = n == 1 ? digits : digits[..1] + "." + digits[1..];
            body = mant + "e" + (exp >= 0 ? "+" : "-") +
                   Math.Abs(exp).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return negative ? "-" + body : body;
    }

    /// <summary>JSON string literal escaping matching JavaScript's.</summary>
    public static string QuoteString(string s)
    {
        // Initial capacity covers the two quotes; escapes may grow it.
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Plain pass-through to JsonNode.Parse; whitespace and key order of the input stop mattering
    /// once the result goes through Canonicalize.
    /// </summary>
    public static System.Text.Json.Nodes.JsonNode? Parse(string text) =>
        System.Text.Json.Nodes.JsonNode.Parse(text);
}
