/*
 * Holds fixed per-subject data in two lookup tables built once when the type loads: Configurations
 * gives each subject's TestConfigurationInfo, and PlateColors gives its selection-cell plate
 * colour. Get and SelectionPlateArgb fall back to defaults for subjects without an entry. The
 * icon-visual methods combine both tables into a TestSelectionCellIconVisual. Standard and Special
 * differ only in the IsStandardQuestionTest flag they pass to Create.
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// Titles, instructions, question counts, time limits and selection-cell icons of every test
/// subject. Subjects without an entry get a title from their enum name and no questions.
/// </summary>
public static class TestConfiguration
{
    /// <summary>
    /// Every icon file name in the tables is appended to this packaged-asset prefix, so each entry
    /// names only its file.
    /// </summary>
    private const string IconFolder = "ms-appx:///Assets/SyllabusIcons/";

    /// <summary>
    /// Four plate colours as 32-bit ARGB values; several subjects share each one.
    /// </summary>
    private const uint MathPlate = 0xFF449DD1;
    private const uint ReadingPlate = 0xFF192BC2;
    private const uint SciencePlate = 0xFF150578;
    private const uint AviationPlate = 0xFF0E0E52;

    /// <summary>
    /// The full AFOQT pretest icon is built from the same folder prefix and is public for callers
    /// outside this class.
    /// </summary>
    public const string FullAfoqtPretestIconUri = IconFolder + "overview_icon_white.png";

    /// <summary>
    /// The arguments are title, short title, icon file, question count, time limit in minutes and
    /// instructions. The seven Standard entries are the question-bank subjects. The simulator
    /// entries have zero questions, zero minutes and empty instructions, and MTS, UAV, RCS and
    /// FullTBASTest all reuse the TBAS icon. FullTBASTest also shares the TBAS short title. Block
    /// Counting and Instrument Comprehension are given zero minutes.
    /// </summary>
    private static readonly Dictionary<TestSubject, TestConfigurationInfo> Configurations = new()
    {
        [TestSubject.MathKnowledge] = Standard("Math Knowledge", "MK", "math_icon_white.png", 25, 22,
            "Each question asks you to solve a math problem using high school level algebra, geometry and number concepts. Choose the one best answer."),
        [TestSubject.ArithmeticReasoning] = Standard("Arithmetic Reasoning", "AR", "arethmetic_white_icon.png", 25, 29,
            "Each question is a word problem that asks you to apply arithmetic to an everyday situation. Choose the one best answer."),
        [TestSubject.WordKnowledge] = Standard("Word Knowledge", "WK", "word_knowledge_icon_white.png", 25, 5,
            "Each question gives a word. Choose the answer that means most nearly the same as that word."),
        [TestSubject.VerbalAnalogies] = Standard("Verbal Analogies", "VA", "verbal_analogies_icon_white.png", 25, 8,
            "Each question gives a pair of words that are related in some way. Choose the answer that completes a second pair with the same relationship."),
        [TestSubject.ReadingComprehension] = Standard("Reading Comprehension", "RC", "reading_icon_white.png", 25, 38,
            "Read each passage, then answer the questions about it using only the information the passage gives."),
        [TestSubject.PhysicalScience] = Standard("Physical Science", "PS", "science_icon_white.png", 20, 10,
            "Each question tests your knowledge of high school level physics, chemistry and earth science. Choose the one best answer."),
        [TestSubject.AviationInformation] = Standard("Aviation Information", "AI", "aviation_information_icon_white.png", 20, 8,
            "Each question tests your knowledge of aircraft, flight principles and aviation terms. Choose the one best answer."),
        [TestSubject.BlockCounting] = Special("Block Counting", "BC", "block_counting_icon_white.png", 30, 0,
            "Each picture shows a pile of blocks of the same size. Count how many other blocks touch the numbered block."),
        [TestSubject.TableReading] = Special("Table Reading", "TR", "table_reading_icon_white.png", 40, 7,
            "Find the value in the table where the given X column and Y row meet."),
        [TestSubject.InstrumentComprehension] = Special("Instrument Comprehension", "IC", "instrument_comprehension_icon_white.png", 20, 0,
            "Read the artificial horizon and the compass, then choose the aircraft that matches the heading, bank and pitch shown."),
        [TestSubject.TBAS] = Special("TBAS", "TBAS", "tbas_icon_white.png", 0, 0, string.Empty),
        [TestSubject.MTS] = Special("Multitasking Simulator", "MTS", "tbas_icon_white.png", 0, 0, string.Empty),
        [TestSubject.UAV] = Special("UAV Simulator", "UAV", "tbas_icon_white.png", 0, 0, string.Empty),
        [TestSubject.RCS] = Special("Cockpit Simulator", "RCS", "tbas_icon_white.png", 0, 0, string.Empty),
        [TestSubject.FullTBASTest] = Special("Full TBAS Test", "TBAS", "tbas_icon_white.png", 0, 0, string.Empty),
    };

    /// <summary>
    /// Only the ten AFOQT subjects appear here. Every simulator subject falls back to ReadingPlate
    /// in SelectionPlateArgb.
    /// </summary>
    private static readonly Dictionary<TestSubject, uint> PlateColors = new()
    {
        [TestSubject.MathKnowledge] = MathPlate,
        [TestSubject.ArithmeticReasoning] = ReadingPlate,
        [TestSubject.WordKnowledge] = MathPlate,
        [TestSubject.VerbalAnalogies] = ReadingPlate,
        [TestSubject.TableReading] = SciencePlate,
        [TestSubject.ReadingComprehension] = AviationPlate,
        [TestSubject.AviationInformation] = MathPlate,
        [TestSubject.InstrumentComprehension] = ReadingPlate,
        [TestSubject.PhysicalScience] = SciencePlate,
        [TestSubject.BlockCounting] = MathPlate,
    };

    public static TestConfigurationInfo Get(TestSubject subject)
    {
        // A miss builds a new Special entry on every call, titled by the enum name, with the
        // overview icon and no questions; the entry is not cached.
        return Configurations.TryGetValue(subject, out var info)
            ? info
            : Special(subject.ToString(), subject.ToString(), "overview_icon_white.png", 0, 0, string.Empty);
    }

    public static uint SelectionPlateArgb(TestSubject subject)
    {
        return PlateColors.TryGetValue(subject, out var argb) ? argb : ReadingPlate;
    }

    public static TestSelectionCellIconVisual GetSelectionCellIconVisual(TestSubject subject)
    {
        uint argb = SelectionPlateArgb(subject);
        // The colour is passed both as text and as the raw value. X8 pads to eight upper-case hex
        // digits with alpha first, so every plate gives a nine-character string starting with '#'.
        return new TestSelectionCellIconVisual($"#{argb:X8}", argb, Get(subject).IconPath);
    }

    public static TestSelectionCellIconVisual GetFullAfoqtSelectionCellIconVisual()
    {
        // The full AFOQT cell borrows the Reading Comprehension plate colour but uses the pretest
        // icon instead of a subject icon.
        uint argb = SelectionPlateArgb(TestSubject.ReadingComprehension);
        return new TestSelectionCellIconVisual($"#{argb:X8}", argb, FullAfoqtPretestIconUri);
    }

    private static TestConfigurationInfo Standard(string title, string shortTitle, string icon, int count, int minutes, string instructions)
        => Create(title, shortTitle, icon, count, minutes, instructions, true);

    private static TestConfigurationInfo Special(string title, string shortTitle, string icon, int count, int minutes, string instructions)
        => Create(title, shortTitle, icon, count, minutes, instructions, false);

    /// <summary>
    /// IconPath and InstructionIconPath get the same full path, the folder prefix plus the file
    /// name.
    /// </summary>
    private static TestConfigurationInfo Create(string title, string shortTitle, string icon, int count, int minutes, string instructions, bool isStandard)
    {
        return new TestConfigurationInfo
        {
            Title = title,
            ShortTitle = shortTitle,
            Instructions = instructions,
            IconPath = IconFolder + icon,
            InstructionIconPath = IconFolder + icon,
            QuestionCount = count,
            TimeLimitMinutes = minutes,
            IsStandardQuestionTest = isStandard
        };
    }
}
