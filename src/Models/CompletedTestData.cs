using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models
{
    /// <summary>
    /// Represents the data associated with a completed test.
    /// </summary>
    public sealed class CompletedTestData
    {
        /// <summary>
        /// Each new record gets a fresh random identifier, so a record built without setting this
        /// never collides with an existing one; code that loads stored records must overwrite it or
        /// the loaded record gets a new identity.
        /// </summary>
        public Guid TestUUID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// The subject of the test.
        /// </summary>
        public TestSubject Subject { get; set; }

        /// <summary>
        /// The date and time when the test was taken.
        /// </summary>
        public DateTime DateTaken { get; set; } = DateTime.Now;

        /// <summary>
        /// The number of questions answered in the test.
        /// </summary>
        public int QuestionsAnswered { get; set; }

        /// <summary>
        /// The number of questions answered correctly in the test.
        /// </summary>
        public int QuestionsCorrect { get; set; }

        /// <summary>
        /// The time taken to complete the test, in seconds.
        /// </summary>
        public double TimeUsed { get; set; }

        /// <summary>
        /// The hashes of questions that were answered correctly.
        /// </summary>
        public List<string> CorrectlyAnsweredQuestionHashes { get; set; } = new();

        /// <summary>
        /// The hashes of questions that were answered incorrectly.
        /// </summary>
        public List<string> IncorrectlyAnsweredQuestionHashes { get; set; } = new();

        /// <summary>
        /// List of selected subjects for the test.
        /// </summary>
        public List<string> SelectedSubjects { get; set; } = new();

        /// <summary>
        /// Dictionary to store the time taken to answer each question (in seconds), keyed by question ID.
        /// </summary>
        public Dictionary<string, double> QuestionAnswerTimes { get; set; } = new();

        /// <summary>
        /// The average time taken to answer each question in the test (in seconds).
        /// </summary>
        public double AverageTimeToAnswerQuestions { get; set; }

        /// <summary>
        /// The number of easy questions answered correctly.
        /// </summary>
        public int EasyQuestionsCorrect { get; set; }

        /// <summary>
        /// The number of moderate questions answered correctly.
        /// </summary>
        public int ModerateQuestionsCorrect { get; set; }

        /// <summary>
        /// The number of hard questions answered correctly.
        /// </summary>
        public int HardQuestionsCorrect { get; set; }

        /// <summary>
        /// The number of very hard questions answered correctly.
        /// </summary>
        public int VeryHardQuestionsCorrect { get; set; }

        /// <summary>
        /// The number of easy questions answered incorrectly.
        /// </summary>
        public int EasyQuestionsIncorrect { get; set; }

        /// <summary>
        /// The number of moderate questions answered incorrectly.
        /// </summary>
        public int ModerateQuestionsIncorrect { get; set; }

        /// <summary>
        /// The number of hard questions answered incorrectly.
        /// </summary>
        public int HardQuestionsIncorrect { get; set; }

        /// <summary>
        /// The number of very hard questions answered incorrectly.
        /// </summary>
        public int VeryHardQuestionsIncorrect { get; set; }

        /// <summary>
        /// Indicates whether this completed test is part of a "Full AFOQT" session.
        /// </summary>
        public bool IsFullAFOQT { get; set; }

        /// <summary>
        /// Indicates whether this is a Math test.
        /// </summary>
        public bool IsMathTest { get; set; }

        /// <summary>
        /// Indicates whether this is a Reading test.
        /// </summary>
        public bool IsReadingTest { get; set; }

        /// <summary>
        /// Indicates whether this is a Physical Science test.
        /// </summary>
        public bool IsPhysicalScienceTest { get; set; }

        /// <summary>
        /// Indicates whether this is an Aviation test.
        /// </summary>
        public bool IsAviationTest { get; set; }

        /// <summary>
        /// Indicates whether this is a Block Counting test.
        /// </summary>
        public bool IsBlockCountingTest { get; set; }

        /// <summary>
        /// Indicates whether this is a Table Reading test.
        /// </summary>
        public bool IsTableReadingTest { get; set; }

        /// <summary>
        /// Fraction of questions answered correctly:
        /// QuestionsCorrect/QuestionsAnswered, or 0 if none answered.
        /// </summary>
        public double Percentage => QuestionsAnswered == 0 ? 0 : (double)QuestionsCorrect / QuestionsAnswered;

        // -------------------------------------------------------------------
        //  Calculated properties
        // -------------------------------------------------------------------

        /// <summary>
        /// Total number of questions in this test (answered).
        /// </summary>
        public int TotalQuestions => QuestionsAnswered;

        /// <summary>
        /// Correctly answered questions.
        /// </summary>
        public int CorrectAnswers => QuestionsCorrect;

        /// <summary>
        /// Incorrectly answered questions: total answered minus correct.
        /// </summary>
        public int IncorrectAnswers => QuestionsAnswered - QuestionsCorrect;

        /// <summary>
        /// Accuracy expressed as a percentage (0–100).
        /// </summary>
        public double AccuracyPercentage => Percentage * 100.0;

        /// <summary>
        /// Test title derived from the Subject.
        /// </summary>
        public string TestTitle => TestConfiguration.Get(Subject).Title;

        /// <summary>
        /// Convenience property to get/set TimeUsed as a TimeSpan.
        /// </summary>
        public TimeSpan TestDuration
        {
            // TimeUsed is stored in seconds, so 90.5 here gives a span of one minute thirty and a
            // half seconds.
            get => TimeSpan.FromSeconds(TimeUsed);
            // Setting a span writes its total seconds back, so a span of two minutes stores 120;
            // TimeUsed and TestDuration always describe the same value and only TimeUsed holds it.
            set => TimeUsed = value.TotalSeconds;
        }

        /// <summary>
        /// Empty until assigned; nothing in this class fills it, so an empty string means no shared
        /// identifier was set.
        /// </summary>
        public string SharedUUID { get; set; } = string.Empty;
        /// <summary>
        /// The full AFOQT/TBAS run this result belongs to; null or blank for a standalone test.
        /// </summary>
        public string? FullRunId { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add results or enumerate
        /// without a null check.
        /// </summary>
        public List<CompletedQuestionResult> QuestionResults { get; set; } = new();
    }
}
