/*
 * Turns a downloaded test question into the app's TestQuestion. TryToTestQuestion reads Content
 * and Metadata and rejects the item when its correct answer is not a letter a to e. Otherwise it
 * normalizes answer ids and maps difficulty, subject and product strings by case-insensitive
 * matching. It then fills an empty subject or product list with a default. Unrecognized strings
 * are dropped or fall back to a default rather than failing the conversion.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models
{
    public sealed class CloudTestQuestionCollection
    {
        [JsonPropertyName("documents")]
        public List<CloudTestQuestionDocument> Documents { get; set; } = new List<CloudTestQuestionDocument>();
    }

    public sealed class CloudTestQuestion
    {
        [JsonPropertyName("content")]
        public CloudQuestionContent Content { get; set; } = new CloudQuestionContent();

        [JsonPropertyName("metadata")]
        public CloudQuestionMetadata? Metadata { get; set; }
        /// <summary>
        /// Returns false only when the correct answer cannot be parsed; missing answers, text,
        /// subjects or products never fail and get empty or default values instead.
        /// </summary>
        public bool TryToTestQuestion(string questionId, int rawSourceIndex, out TestQuestion question)
        {
            // An out parameter must be assigned on every path, so an empty question is set before
            // the early return.
            question = new TestQuestion();

            var answers = Content.Answers ?? new List<CloudAnswerOption>();
            // The letter is checked only on its own, not against how many answer options exist.
            if (!TryParseCorrectAnswer(Content.CorrectAnswer, out var correctAnswer))
            {
                return false;
            }

            // Each option keeps its position; ids are normalized so "AnswerB" becomes "b", and a
            // null text becomes empty.
            var answerOptions = answers
                .Select(option => new TestAnswerOption
                {
                    Id = NormalizeAnswerId(option.Id),
                    Text = option.Text ?? string.Empty,
                    Image = option.Image,
                    Alignment = option.Alignment,
                    AnswerType = option.AnswerType
                })
                .ToList();

            // Answers is a text-only list built from answerOptions, so the two lists line up by
            // index; a missing question text becomes empty and a missing explanation stays null.
            question = new TestQuestion
            {
                QuestionText = Content.QuestionText ?? string.Empty,
                Explanation = Content.Explanation?.Text,
                Answers = answerOptions.Select(option => option.Text).ToList(),
                AnswerOptions = answerOptions,
                CorrectAnswer = correctAnswer,
                Difficulty = ParseDifficulty(Content.Difficulty),
                Subject = ParseSubjects(Content.Subject),
                RelatedProduct = ParseProducts(Metadata?.Usage?.StandardTests),
                TestQuestionID = questionId,
                RawSourceIndex = rawSourceIndex
            };

            // A question with no recognized subject is filed under MathKnowledge, so Subject is
            // never empty after conversion.
            if (question.Subject.Count == 0)
            {
                question.Subject.Add(TestSubject.MathKnowledge);
            }

            // Likewise, a question with no recognized product is tagged AFOQT.
            if (question.RelatedProduct.Count == 0)
            {
                question.RelatedProduct.Add(ProductTests.AFOQT);
            }

            return true;
        }

        /// <summary>
        /// Trims and lowercases, then strips "answer" when the id starts with it: " AnswerC " gives
        /// "answerc" and then "c", "B" gives "b", and null or blank gives empty.
        /// </summary>
        private static string NormalizeAnswerId(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var trimmed = value.Trim().ToLowerInvariant();
            return trimmed.StartsWith("answer", System.StringComparison.Ordinal)
                ? trimmed.Replace("answer", string.Empty, System.StringComparison.Ordinal)
                : trimmed;
        }

        /// <summary>
        /// Maps a normalized letter a to e onto CorrectAnswer and uses -1 as the failure sentinel,
        /// so "answerE" succeeds while "f" or an empty value returns false with answer set to -1.
        /// </summary>
        internal static bool TryParseCorrectAnswer(string? value, out CorrectAnswer answer)
        {
            answer = NormalizeAnswerId(value) switch
            {
                "a" => CorrectAnswer.AnswerA,
                "b" => CorrectAnswer.AnswerB,
                "c" => CorrectAnswer.AnswerC,
                "d" => CorrectAnswer.AnswerD,
                "e" => CorrectAnswer.AnswerE,
                _ => (CorrectAnswer)(-1)
            };

            return (int)answer >= 0;
        }

        /// <summary>
        /// Matching ignores case after trimming; "VeryHard" and "very-hard" both give VeryHard,
        /// while null, "very hard" or any unknown value falls back to Easy.
        /// </summary>
        private static QuestionDifficulty ParseDifficulty(string? value)
        {
            return value?.Trim().ToLowerInvariant() switch
            {
                "easy" => QuestionDifficulty.Easy,
                "moderate" => QuestionDifficulty.Moderate,
                "hard" => QuestionDifficulty.Hard,
                "veryhard" or "very-hard" => QuestionDifficulty.VeryHard,
                _ => QuestionDifficulty.Easy
            };
        }

        /// <summary>
        /// Each entry is trimmed and lowercased, then matched against a short form and a "skills"
        /// form, so "MathKnowledgeSkills" gives MathKnowledge; blanks and unknown names are skipped
        /// and repeats are kept.
        /// </summary>
        private static List<TestSubject> ParseSubjects(IEnumerable<string>? values)
        {
            var subjects = new List<TestSubject>();
            foreach (var raw in values ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                var normalized = raw.Trim().ToLowerInvariant();
                TestSubject? subject = normalized switch
                {
                    "mathknowledge" or "mathknowledgeskills" => TestSubject.MathKnowledge,
                    "arithmeticreasoning" or "arithmeticreasoningskills" => TestSubject.ArithmeticReasoning,
                    "wordknowledge" or "wordknowledgeskills" => TestSubject.WordKnowledge,
                    "verbalanalogyskills" or "verbalanalogies" => TestSubject.VerbalAnalogies,
                    "readingcomprehension" or "readingcomprehensionskills" => TestSubject.ReadingComprehension,
                    "physicalscience" or "physicalscienceskills" => TestSubject.PhysicalScience,
                    "aviationinformation" or "aviationinformationskills" => TestSubject.AviationInformation,
                    _ => null
                };

                if (subject.HasValue)
                {
                    subjects.Add(subject.Value);
                }
            }

            return subjects;
        }

        /// <summary>
        /// Compared in uppercase, so " afoqt " gives AFOQT; blanks and unknown names are skipped,
        /// and a null list gives an empty result.
        /// </summary>
        private static List<ProductTests> ParseProducts(List<string>? values)
        {
            var products = new List<ProductTests>();
            foreach (var raw in values ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                ProductTests? product = raw.Trim().ToUpperInvariant() switch
                {
                    "AFOQT" => ProductTests.AFOQT,
                    "TBAS" => ProductTests.TBAS,
                    "ALL" => ProductTests.ALL,
                    _ => null
                };

                if (product.HasValue)
                {
                    products.Add(product.Value);
                }
            }

            return products;
        }
    }

    public sealed class CloudQuestionContent
    {
        [JsonPropertyName("questionText")]
        public string? QuestionText { get; set; }

        [JsonPropertyName("answers")]
        public List<CloudAnswerOption>? Answers { get; set; }

        [JsonPropertyName("correctAnswer")]
        public string? CorrectAnswer { get; set; }

        [JsonPropertyName("difficulty")]
        public string? Difficulty { get; set; }

        [JsonPropertyName("subject")]
        public List<string>? Subject { get; set; }

        [JsonPropertyName("explanation")]
        public CloudExplanationContent? Explanation { get; set; }

        [JsonPropertyName("requiredCapabilities")]
        public List<string>? RequiredCapabilities { get; set; }
    }

    public sealed class CloudExplanationContent
    {
        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }

    /// <summary>
    /// Only Usage.StandardTests is read from here, and it feeds RelatedProduct.
    /// </summary>
    public sealed class CloudQuestionMetadata
    {
        [JsonPropertyName("usage")]
        public CloudUsageMetadata? Usage { get; set; }
    }

    public sealed class CloudUsageMetadata
    {
        [JsonPropertyName("standardTests")]
        public List<string>? StandardTests { get; set; }
    }
}
