using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services
{
    // Holds the UAV run's three clocks and saves a COMPLETED run exactly once.

    /// <summary>The run's three clocks.</summary>
    public readonly record struct UAVRunClocks(
        TimeSpan ReactionStart,
        TimeSpan ReactionDisplay,
        TimeSpan AnimationStart);

    /// <summary>Leave = pause every clock; on resume each time already banked stays banked
    /// and the clock that was running picks up where it left off (never restarts).</summary>
    public static class UAVLeavePauseClock
    {
        /// <summary>
        /// Shifts each running clock's start mark later by the time the dialog was open, so elapsed
        /// time excludes the pause. For example, ReactionStart 10 s, dialog opened at 12 s, resumed
        /// at 17 s: the start becomes 15 s, and 2 s still reads as elapsed.
        /// </summary>
        public static UAVRunClocks Resume(
            UAVRunClocks clocks, TimeSpan dialogOpenedAt, TimeSpan now,
            bool reactionClockPending, bool showingReaction, bool animating)
        {
            var dialogOpen = now - dialogOpenedAt;
            // A zero or negative gap leaves every clock unchanged.
            if (dialogOpen <= TimeSpan.Zero) return clocks;
            return new UAVRunClocks(
                reactionClockPending ? clocks.ReactionStart + dialogOpen : clocks.ReactionStart,
                showingReaction ? clocks.ReactionDisplay + dialogOpen : clocks.ReactionDisplay,
                animating ? clocks.AnimationStart + dialogOpen : clocks.AnimationStart);
        }
    }

    /// <summary>The UAV's one save door for a COMPLETED run. A run saves at most once:
    /// every caller passes the CURRENT run's rows, and the guard is keyed on the
    /// session GUID, not on reference equality of the queue (reset paths replace it).</summary>
    public static class UAVRunSaver
    {
        // Sessions saved or being saved — membership guards against double-save; competing
        // resets make reference checks unreliable.
        static readonly HashSet<Guid> Saved = new();

        /// <summary>
        /// Each save opens its own UAVDataService and disposes it afterwards.
        /// </summary>
        public static Task<bool> SaveCompletedRunAsync(
            List<TargetData> targets, bool isFullRun) =>
            SaveCompletedRunAsync(targets, isFullRun, async (result, rows, mode, json) =>
            {
                using var service = new UAVDataService();
                return await service.SaveTestResultAsync(result, rows, mode, json);
            });

        /// <summary>
        /// The save delegate is injectable, so the once-only guard can be exercised without a
        /// database.
        /// </summary>
        internal static async Task<bool> SaveCompletedRunAsync(
            List<TargetData> targets, bool isFullRun,
            Func<UAVTestResult, List<TargetData>, string, string, Task<bool>> save)
        {
            if (targets == null || targets.Count == 0) return false;

            // The session is read from the first row only, so every row must belong to the same
            // run.
            Guid sessionId = targets[0].TestSessionId;
            // HashSet is not thread-safe. Every read and write goes through this lock.
            lock (Saved)
            {
                if (!Saved.Add(sessionId)) return false;
            }

            try
            {
                UAVTestResult result = UAVTestResult.CreateFromTargetData(targets);
                string fullModeJson = isFullRun
                    ? UAVFullModeData.Build(targets).ToJson()
                    : null;
                // The mode string is stored as TrainingMode. Practice runs carry no full-mode
                // JSON.
                bool ok = await save(
                    result,
                    targets,
                    isFullRun ? "full" : "practice",
                    fullModeJson);
                if (!ok)
                {
                    // Unmark on failure, so a failed save can retry.
                    lock (Saved) { Saved.Remove(sessionId); }
                }
                return ok;
            }
            catch (Exception ex)
            {
                // A failure unmarks the session, so a later call can save it.
                lock (Saved) { Saved.Remove(sessionId); }
                Debug.WriteLine($"UAV: run save failed — {ex.Message}");
                return false;
            }
        }
    }
}
