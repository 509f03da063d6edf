/*
 * Reads and writes review answers in two JSON shapes. A bare string becomes a text answer, and an
 * object with a lone "matrix" property is checked by MatrixV1Contract and becomes a matrix answer.
 * An object with a "text" property is also read as text. The list converter walks an array and
 * hands each element to the single-answer converter. Writing emits matrix.rows[].cells for a
 * matrix and a plain string for text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models;

public sealed class ReviewQuestionAnswerConverter : JsonConverter<ReviewQuestionAnswer>
{
    public override ReviewQuestionAnswer Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null token is not a String token, so it falls through to the final exception.
        if (reader.TokenType == JsonTokenType.String)
        {
            return new ReviewQuestionAnswer(reader.GetString() ?? string.Empty);
        }

        if (reader.TokenType == JsonTokenType.StartObject)
        {
            // ParseValue consumes the whole object and leaves the reader on its closing brace,
            // which is where a converter must stop.
            using var document = JsonDocument.ParseValue(ref reader);
            if (document.RootElement.TryGetProperty("matrix", out var matrixElement))
            {
                // The matrix property must stand alone, so {"matrix":...,"text":"x"} is rejected
                // rather than having its text silently dropped.
                if (document.RootElement.EnumerateObject().Count() != 1)
                {
                    throw new JsonException("Structured Matrix answer contains unsupported sibling fields.");
                }

                var result = MatrixV1Contract.NormalizeStructuredMatrix(matrixElement);
                // Both checks are needed: a rejected result, or an accepted one with no value,
                // throws with the contract's stable error name.
                if (!result.Accepted || result.Value is null)
                {
                    throw new JsonException("Invalid structured Matrix: " + MatrixV1Contract.GetStableErrorName(result.ErrorCategory));
                }

                return new ReviewQuestionAnswer(result.Value);
            }

            // Reached only when there is no matrix property, and any other sibling properties are
            // ignored. A null text becomes empty, while a non-string text makes GetString throw.
            if (document.RootElement.TryGetProperty("text", out var textElement))
            {
                return new ReviewQuestionAnswer(textElement.GetString() ?? string.Empty);
            }
        }
        // Numbers, booleans, arrays, null, and objects with neither property all end here.
        throw new JsonException("Review answer must be a text string or a supported structured Matrix object.");
    }

    public override void Write(Utf8JsonWriter writer, ReviewQuestionAnswer value, JsonSerializerOptions options)
    {
        // The matrix is written as {"matrix":{"rows":[{"cells":...}]}}, with each row serialized
        // using the caller's options; its Text is not written.
        if (value.Matrix is not null)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("matrix");
            writer.WriteStartObject();
            writer.WritePropertyName("rows");
            writer.WriteStartArray();
            foreach (var row in value.Matrix.ToArray())
            {
                writer.WriteStartObject();
                writer.WritePropertyName("cells");
                JsonSerializer.Serialize(writer, row, options);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteEndObject();
            return;
        }
        // A text answer always goes out as a bare string, so an answer read from {"text":...}
        // comes back in string form.
        writer.WriteStringValue(value.Text);
    }
}

public static class ReviewQuestionAnswerExtensions
{
    public static List<string> ToDisplayStrings(this IEnumerable<ReviewQuestionAnswer> answers) =>
        answers.Select(answer => answer.DisplayValue).ToList();
}

public sealed class ReviewQuestionAnswerListConverter : JsonConverter<List<ReviewQuestionAnswer>>
{
    /// <summary>
    /// The single-answer converter has no fields, so one instance serves every element.
    /// </summary>
    private readonly ReviewQuestionAnswerConverter singleAnswerConverter = new();

    public override List<ReviewQuestionAnswer> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var answers = new List<ReviewQuestionAnswer>();

        // The reader must already sit on the array's opening bracket; anything else, including
        // null, throws.
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException("Expected start of array");
        }

        // Each Read moves to the next element's first token. The single converter stops on that
        // element's last token, so the next Read lands on the following element or on the closing
        // bracket.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                break;
            }

            var answer = singleAnswerConverter.Read(ref reader, typeof(ReviewQuestionAnswer), options);
            answers.Add(answer);
        }

        return answers;
    }

    public override void Write(Utf8JsonWriter writer, List<ReviewQuestionAnswer> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var answer in value)
        {
            singleAnswerConverter.Write(writer, answer, options);
        }
        writer.WriteEndArray();
    }
}
