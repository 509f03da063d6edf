/*
 * Tracks how long the main pointer stays on target and turns that lock time into a difficulty step
 * and a multiplier. Reset clears the lock time and returns to Easy. UpdateTracking is then fed
 * each tick with the elapsed seconds, and callers read CurrentDifficulty or the multiplier from
 * the step it leaves.
 */
using System;
using System.Linq;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public sealed class AdaptiveTargetSystem
{
    private double continuousLockSeconds;

    public AdaptiveDifficulty CurrentDifficulty { get; private set; }

    public void Reset()
    {
        continuousLockSeconds = 0;
        CurrentDifficulty = AdaptiveDifficulty.Easy;
    }

    /// <param name="onTarget">True when the main pointer is on the target.</param>
    /// <param name="deltaSeconds">Seconds since the previous tick.</param>
    public void UpdateTracking(bool onTarget, double deltaSeconds)
    {
        if (onTarget)
        {
            continuousLockSeconds += deltaSeconds;
        }
        else
        {
            // Off-target time drains lock time 1.4 times faster than on-target time builds it,
            // never below zero. Example: 12 s locked, then 2 s off, gives 12 − 2.8 = 9.2 s.
            continuousLockSeconds = Math.Max(0, continuousLockSeconds - deltaSeconds * 1.4);
        }

        AdaptiveDifficulty newDifficulty;
        double lockSeconds = continuousLockSeconds;
        // The step comes from the lock time left after the update: 9.2 s falls under the 10 s mark
        // and reads Moderate, while 12 s read Hard.
        if (lockSeconds >= 20)
        {
            newDifficulty = AdaptiveDifficulty.VeryHard;
        }
        else if (lockSeconds >= 10)
        {
            newDifficulty = AdaptiveDifficulty.Hard;
        }
        else if (lockSeconds >= 5)
        {
            newDifficulty = AdaptiveDifficulty.Moderate;
        }
        else
        {
            newDifficulty = AdaptiveDifficulty.Easy;
        }

        CurrentDifficulty = newDifficulty;
    }

    /// <summary>
    /// Each step's factor rises from 1.0 at Easy to 1.55 at VeryHard; any value not listed reads
    /// 1.0.
    /// </summary>
    public double GetCurrentDifficultyMultiplier() => CurrentDifficulty switch
    {
        AdaptiveDifficulty.Moderate => 1.15,
        AdaptiveDifficulty.Hard => 1.35,
        AdaptiveDifficulty.VeryHard => 1.55,
        _ => 1.0
    };
}
