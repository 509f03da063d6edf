/*
 * Keeps a fixed bank of block-counting questions in code and hands out random selections of them.
 * Two static tables, one for images whose blocks carry letter labels and one for images with
 * number labels, are joined on every call to GenerateQuestions, shuffled with the instance's
 * random generator, and cut to the requested size. Each entry pairs an image name and a block
 * label with the expected block count and the name of an image that shows the answer. The tables
 * are built once and shared by every instance, so the only state that differs between instances is
 * the random generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Separate instances each shuffle with their own generator, but all of them draw from the same
/// static question objects. GenerateQuestions reads the tables only and never writes to them.
/// </summary>
public sealed class BlockCountingQuestionService
{
    /// <summary>
    /// Supplies the sort keys for the shuffle in GenerateQuestions. Because it lives on the
    /// instance and is not recreated per call, successive calls on one service keep drawing from a
    /// single random sequence instead of starting a fresh generator each time.
    /// </summary>
    private readonly Random _random = new();

    /// <summary>
    /// Returns up to count distinct questions in random order. Each entry appears at most once per
    /// call because the pool itself holds no repeated objects. With 48 lettered and 47 numbered
    /// entries the pool holds 95, so GenerateQuestions(120) returns all 95.
    /// </summary>
    public List<BlockCountingQuestion> GenerateQuestions(int count)
    {
        // The lettered table is joined ahead of the numbered one, and the whole sequence is then
        // shuffled by sorting on a random integer per element. OrderBy evaluates the key selector
        // once for each of the 95 entries and sorts by those stored keys, so each entry gets one
        // fixed key per call. Entries that draw equal keys keep their joined order, lettered
        // before numbered, because OrderBy is a stable sort. The shuffled list is built fresh on
        // each call, so the static tables themselves are never reordered.
        var allQuestions = AllLetteredQuestions
            .Concat(AllNumberedQuestions)
            .OrderBy(_ => _random.Next())
            .ToList();

        // Math.Min caps the request at the pool size. A request for 10 returns ten entries, and a
        // request for 500 returns all 95. A count of zero gives an empty list. A negative count
        // also gives an empty list: Math.Min(-3, 95) is -3, and Take returns nothing for counts
        // below one. The final ToList builds a new list on every call, but its items are
        // references to the same static question objects that earlier calls returned, not copies
        // of them.
        return allQuestions.Take(Math.Min(count, allQuestions.Count)).ToList();
    }

    /// <summary>
    /// Holds the questions for images whose blocks carry letter labels. Entries are grouped by
    /// BlockImageName, with labels running alphabetically from A. Each CorrectAnswerImageName is
    /// the image name plus "_ca_" plus the lowercase label, so image bc_a_2 with label C maps to
    /// bc_a_2_ca_c. The groups for bc_a_1 through bc_a_6 hold 11, 8, 5, 6, 9 and 9 entries, and
    /// their expected counts range from 2 to 9. No image-and-label pair appears twice. The field is
    /// initialised before the type's static members are first read, so GenerateQuestions always
    /// sees it filled.
    /// </summary>
    private static readonly IReadOnlyList<BlockCountingQuestion> AllLetteredQuestions = new[]
    {
        // bc_a_1 — A–K
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="A", CorrectAnswer=8, CorrectAnswerImageName="bc_a_1_ca_a" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="B", CorrectAnswer=9, CorrectAnswerImageName="bc_a_1_ca_b" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="C", CorrectAnswer=8, CorrectAnswerImageName="bc_a_1_ca_c" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="D", CorrectAnswer=4, CorrectAnswerImageName="bc_a_1_ca_d" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="E", CorrectAnswer=6, CorrectAnswerImageName="bc_a_1_ca_e" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="F", CorrectAnswer=5, CorrectAnswerImageName="bc_a_1_ca_f" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="G", CorrectAnswer=3, CorrectAnswerImageName="bc_a_1_ca_g" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="H", CorrectAnswer=6, CorrectAnswerImageName="bc_a_1_ca_h" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="I", CorrectAnswer=5, CorrectAnswerImageName="bc_a_1_ca_i" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="J", CorrectAnswer=4, CorrectAnswerImageName="bc_a_1_ca_j" },
        new BlockCountingQuestion { BlockImageName="bc_a_1", QuestionBlockLabel="K", CorrectAnswer=4, CorrectAnswerImageName="bc_a_1_ca_k" },
        // bc_a_2 — A–H
        new BlockCountingQuestion { BlockImageName="bc_a_2", QuestionBlockLabel="A", CorrectAnswer=5, CorrectAnswerImageName="bc_a_2_ca_a" },
        new BlockCountingQuestion { BlockImageName="bc_a_2", QuestionBlockLabel="B", CorrectAnswer=3, CorrectAnswerImageName="bc_a_2_ca_b" },
        new BlockCountingQuestion { BlockImageName="bc_a_2", QuestionBlockLabel="C", CorrectAnswer=4, CorrectAnswerImageName="bc_a_2_ca_c" },
        new BlockCountingQuestion { BlockImageName="bc_a_2", QuestionBlockLabel="D", CorrectAnswer=3, CorrectAnswerImageName="bc_a_2_ca_d" },
        new BlockCountingQuestion { BlockImageName="bc_a_2", QuestionBlockLabel="E", CorrectAnswer=3, CorrectAnswerImageName="bc_a_2_ca_e" },
        new BlockCountingQuestion { BlockImageName="bc_a_2", QuestionBlockLabel="F", CorrectAnswer=4, CorrectAnswerImageName="bc_a_2_ca_f" },
        new BlockCountingQuestion { BlockImageName="bc_a_2", QuestionBlockLabel="G", CorrectAnswer=2, CorrectAnswerImageName="bc_a_2_ca_g" },
        new BlockCountingQuestion { BlockImageName="bc_a_2", QuestionBlockLabel="H", CorrectAnswer=2, CorrectAnswerImageName="bc_a_2_ca_h" },
        // bc_a_3 — A–E
        new BlockCountingQuestion { BlockImageName="bc_a_3", QuestionBlockLabel="A", CorrectAnswer=2, CorrectAnswerImageName="bc_a_3_ca_a" },
        new BlockCountingQuestion { BlockImageName="bc_a_3", QuestionBlockLabel="B", CorrectAnswer=2, CorrectAnswerImageName="bc_a_3_ca_b" },
        new BlockCountingQuestion { BlockImageName="bc_a_3", QuestionBlockLabel="C", CorrectAnswer=3, CorrectAnswerImageName="bc_a_3_ca_c" },
        new BlockCountingQuestion { BlockImageName="bc_a_3", QuestionBlockLabel="D", CorrectAnswer=2, CorrectAnswerImageName="bc_a_3_ca_d" },
        new BlockCountingQuestion { BlockImageName="bc_a_3", QuestionBlockLabel="E", CorrectAnswer=3, CorrectAnswerImageName="bc_a_3_ca_e" },

        // bc_a_4 — A–F
        new BlockCountingQuestion { BlockImageName="bc_a_4", QuestionBlockLabel="A", CorrectAnswer=4, CorrectAnswerImageName="bc_a_4_ca_a" },
        new BlockCountingQuestion { BlockImageName="bc_a_4", QuestionBlockLabel="B", CorrectAnswer=4, CorrectAnswerImageName="bc_a_4_ca_b" },
        new BlockCountingQuestion { BlockImageName="bc_a_4", QuestionBlockLabel="C", CorrectAnswer=4, CorrectAnswerImageName="bc_a_4_ca_c" },
        new BlockCountingQuestion { BlockImageName="bc_a_4", QuestionBlockLabel="D", CorrectAnswer=2, CorrectAnswerImageName="bc_a_4_ca_d" },
        new BlockCountingQuestion { BlockImageName="bc_a_4", QuestionBlockLabel="E", CorrectAnswer=4, CorrectAnswerImageName="bc_a_4_ca_e" },
        new BlockCountingQuestion { BlockImageName="bc_a_4", QuestionBlockLabel="F", CorrectAnswer=4, CorrectAnswerImageName="bc_a_4_ca_f" },

        // bc_a_5 — A–I
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="A", CorrectAnswer=5, CorrectAnswerImageName="bc_a_5_ca_a" },
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="B", CorrectAnswer=5, CorrectAnswerImageName="bc_a_5_ca_b" },
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="C", CorrectAnswer=3, CorrectAnswerImageName="bc_a_5_ca_c" },
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="D", CorrectAnswer=4, CorrectAnswerImageName="bc_a_5_ca_d" },
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="E", CorrectAnswer=4, CorrectAnswerImageName="bc_a_5_ca_e" },
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="F", CorrectAnswer=3, CorrectAnswerImageName="bc_a_5_ca_f" },
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="G", CorrectAnswer=3, CorrectAnswerImageName="bc_a_5_ca_g" },
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="H", CorrectAnswer=4, CorrectAnswerImageName="bc_a_5_ca_h" },
        new BlockCountingQuestion { BlockImageName="bc_a_5", QuestionBlockLabel="I", CorrectAnswer=5, CorrectAnswerImageName="bc_a_5_ca_i" },

        // bc_a_6 — A–I
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="A", CorrectAnswer=6, CorrectAnswerImageName="bc_a_6_ca_a" },
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="B", CorrectAnswer=4, CorrectAnswerImageName="bc_a_6_ca_b" },
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="C", CorrectAnswer=4, CorrectAnswerImageName="bc_a_6_ca_c" },
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="D", CorrectAnswer=4, CorrectAnswerImageName="bc_a_6_ca_d" },
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="E", CorrectAnswer=4, CorrectAnswerImageName="bc_a_6_ca_e" },
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="F", CorrectAnswer=5, CorrectAnswerImageName="bc_a_6_ca_f" },
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="G", CorrectAnswer=5, CorrectAnswerImageName="bc_a_6_ca_g" },
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="H", CorrectAnswer=3, CorrectAnswerImageName="bc_a_6_ca_h" },
        new BlockCountingQuestion { BlockImageName="bc_a_6", QuestionBlockLabel="I", CorrectAnswer=3, CorrectAnswerImageName="bc_a_6_ca_i" },
    };

    /// <summary>
    /// Holds the questions for images whose blocks carry number labels. The labels are stored as
    /// strings and listed in numeric order, so "10" follows "9". Answer image names follow the same
    /// pattern as the lettered table: bc_1_3 with label 10 maps to bc_1_3_ca_10. Image bc_1_3 has
    /// no entry for label 5, so it contributes 12 questions rather than 13. Together with the 6, 9,
    /// 10 and 10 entries from the other four images, the table holds 47. Expected counts here range
    /// from 1 to 6.
    /// </summary>
    private static readonly IReadOnlyList<BlockCountingQuestion> AllNumberedQuestions = new[]
    {
        // bc_1_1 — questions 1–6
        new BlockCountingQuestion { BlockImageName="bc_1_1", QuestionBlockLabel="1", CorrectAnswer=5, CorrectAnswerImageName="bc_1_1_ca_1" },
        new BlockCountingQuestion { BlockImageName="bc_1_1", QuestionBlockLabel="2", CorrectAnswer=3, CorrectAnswerImageName="bc_1_1_ca_2" },
        new BlockCountingQuestion { BlockImageName="bc_1_1", QuestionBlockLabel="3", CorrectAnswer=3, CorrectAnswerImageName="bc_1_1_ca_3" },
        new BlockCountingQuestion { BlockImageName="bc_1_1", QuestionBlockLabel="4", CorrectAnswer=3, CorrectAnswerImageName="bc_1_1_ca_4" },
        new BlockCountingQuestion { BlockImageName="bc_1_1", QuestionBlockLabel="5", CorrectAnswer=3, CorrectAnswerImageName="bc_1_1_ca_5" },
        new BlockCountingQuestion { BlockImageName="bc_1_1", QuestionBlockLabel="6", CorrectAnswer=3, CorrectAnswerImageName="bc_1_1_ca_6" },
        // bc_1_2 — questions 1–9
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="1", CorrectAnswer=4, CorrectAnswerImageName="bc_1_2_ca_1" },
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="2", CorrectAnswer=5, CorrectAnswerImageName="bc_1_2_ca_2" },
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="3", CorrectAnswer=4, CorrectAnswerImageName="bc_1_2_ca_3" },
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="4", CorrectAnswer=6, CorrectAnswerImageName="bc_1_2_ca_4" },
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="5", CorrectAnswer=3, CorrectAnswerImageName="bc_1_2_ca_5" },
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="6", CorrectAnswer=3, CorrectAnswerImageName="bc_1_2_ca_6" },
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="7", CorrectAnswer=6, CorrectAnswerImageName="bc_1_2_ca_7" },
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="8", CorrectAnswer=6, CorrectAnswerImageName="bc_1_2_ca_8" },
        new BlockCountingQuestion { BlockImageName="bc_1_2", QuestionBlockLabel="9", CorrectAnswer=5, CorrectAnswerImageName="bc_1_2_ca_9" },
        // bc_1_3 — questions 1–13, without 5
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="1", CorrectAnswer=4, CorrectAnswerImageName="bc_1_3_ca_1" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="2", CorrectAnswer=2, CorrectAnswerImageName="bc_1_3_ca_2" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="3", CorrectAnswer=4, CorrectAnswerImageName="bc_1_3_ca_3" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="4", CorrectAnswer=4, CorrectAnswerImageName="bc_1_3_ca_4" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="6", CorrectAnswer=3, CorrectAnswerImageName="bc_1_3_ca_6" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="7", CorrectAnswer=2, CorrectAnswerImageName="bc_1_3_ca_7" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="8", CorrectAnswer=4, CorrectAnswerImageName="bc_1_3_ca_8" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="9", CorrectAnswer=4, CorrectAnswerImageName="bc_1_3_ca_9" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="10", CorrectAnswer=4, CorrectAnswerImageName="bc_1_3_ca_10" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="11", CorrectAnswer=2, CorrectAnswerImageName="bc_1_3_ca_11" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="12", CorrectAnswer=4, CorrectAnswerImageName="bc_1_3_ca_12" },
        new BlockCountingQuestion { BlockImageName="bc_1_3", QuestionBlockLabel="13", CorrectAnswer=2, CorrectAnswerImageName="bc_1_3_ca_13" },
        // bc_1_4 — questions 1–10
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="1", CorrectAnswer=4, CorrectAnswerImageName="bc_1_4_ca_1" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="2", CorrectAnswer=4, CorrectAnswerImageName="bc_1_4_ca_2" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="3", CorrectAnswer=6, CorrectAnswerImageName="bc_1_4_ca_3" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="4", CorrectAnswer=4, CorrectAnswerImageName="bc_1_4_ca_4" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="5", CorrectAnswer=2, CorrectAnswerImageName="bc_1_4_ca_5" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="6", CorrectAnswer=2, CorrectAnswerImageName="bc_1_4_ca_6" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="7", CorrectAnswer=4, CorrectAnswerImageName="bc_1_4_ca_7" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="8", CorrectAnswer=3, CorrectAnswerImageName="bc_1_4_ca_8" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="9", CorrectAnswer=5, CorrectAnswerImageName="bc_1_4_ca_9" },
        new BlockCountingQuestion { BlockImageName="bc_1_4", QuestionBlockLabel="10", CorrectAnswer=2, CorrectAnswerImageName="bc_1_4_ca_10" },
        // bc_1_5 — questions 1–10
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="1", CorrectAnswer=1, CorrectAnswerImageName="bc_1_5_ca_1" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="2", CorrectAnswer=1, CorrectAnswerImageName="bc_1_5_ca_2" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="3", CorrectAnswer=4, CorrectAnswerImageName="bc_1_5_ca_3" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="4", CorrectAnswer=3, CorrectAnswerImageName="bc_1_5_ca_4" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="5", CorrectAnswer=3, CorrectAnswerImageName="bc_1_5_ca_5" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="6", CorrectAnswer=1, CorrectAnswerImageName="bc_1_5_ca_6" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="7", CorrectAnswer=3, CorrectAnswerImageName="bc_1_5_ca_7" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="8", CorrectAnswer=2, CorrectAnswerImageName="bc_1_5_ca_8" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="9", CorrectAnswer=3, CorrectAnswerImageName="bc_1_5_ca_9" },
        new BlockCountingQuestion { BlockImageName="bc_1_5", QuestionBlockLabel="10", CorrectAnswer=2, CorrectAnswerImageName="bc_1_5_ca_10" },
    };
}
