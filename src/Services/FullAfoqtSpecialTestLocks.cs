/*
 * Supplies the fixed start settings for the three timed special subtests of a full AFOQT run and
 * decides when the menu must be locked. Resolve takes question counts from FullAfoqtRunPlan,
 * hard-codes each time limit and hides correct answers. ShouldLockMenu reads the shared
 * FullAfoqtRunContext.
 */
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

public static class FullAfoqtSpecialTestLocks
{
    /// <summary>
    /// Limits are in seconds, so table reading gets 420 s (7 minutes). Any other subject gets a
    /// default-constructed args object.
    /// </summary>
    public static FullAfoqtSpecialTestStartArgs Resolve(TestSubject subject) =>
        subject switch
        {
            TestSubject.BlockCounting => new FullAfoqtSpecialTestStartArgs
            {
                QuestionCount = FullAfoqtRunPlan.QuestionCountInRun(TestSubject.BlockCounting),
                TimeLimitSeconds = 270,
                ShowCorrectAnswer = false
            },
            TestSubject.InstrumentComprehension => new FullAfoqtSpecialTestStartArgs
            {
                QuestionCount = FullAfoqtRunPlan.QuestionCountInRun(TestSubject.InstrumentComprehension),
                TimeLimitSeconds = 300,
                ShowCorrectAnswer = false
            },
            TestSubject.TableReading => new FullAfoqtSpecialTestStartArgs
            {
                QuestionCount = FullAfoqtRunPlan.QuestionCountInRun(TestSubject.TableReading),
                TimeLimitSeconds = 420,
                ShowCorrectAnswer = false
            },
            _ => new FullAfoqtSpecialTestStartArgs()
        };

    /// <summary>
    /// Both conditions must hold: outside an active full run, even a special test leaves the menu
    /// unlocked.
    /// </summary>
    public static bool ShouldLockMenu(TestSubject subject) =>
        FullAfoqtRunContext.IsActive && FullAfoqtRunPlan.IsSpecialTest(subject);
}
