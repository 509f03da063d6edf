using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>Whether the leave-the-round confirmation may open, and whether the round may resume after
/// it. Only while the engine being watched is still the screen's engine.</summary>
public static class MTSLeaveDialogRules
{
    /// <summary>
    /// The dialog opens only if the engine seen before the pause is still the same instance now,
    /// the round has not stopped and time remains. A swapped or cleared engine keeps it shut.
    /// </summary>
    public static bool MayOpenAfterPause(bool stopped, object? engineBeforePause, object? engineNow,
        int remainingSeconds)
        => !stopped && engineBeforePause is not null && ReferenceEquals(engineBeforePause, engineNow)
            && remainingSeconds > 0;

    /// <summary>
    /// Resumes only a pause this dialog made itself, so a pause set elsewhere is never lifted here.
    /// </summary>
    public static bool MayResumeAfterDialog(bool pausedHere, bool stopped, object? engineBeforeDialog,
        object? engineNow)
        => pausedHere && !stopped && engineBeforeDialog is not null
            && ReferenceEquals(engineBeforeDialog, engineNow);
}

/// <summary>Recognition game: one question asks whether a letter was among the shown ones.</summary>
public sealed class MTSMemorizationQuestion
{
    public char Letter { get; init; }
    public bool Real { get; init; }
}

public sealed class MTSMemorizationSet
{
    public const int QuestionsPerSet = 6;

    private static readonly char[] Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();

    public IReadOnlyList<char> ShownLetters { get; init; } = Array.Empty<char>();
    public IReadOnlyList<MTSMemorizationQuestion> Questions { get; init; } = Array.Empty<MTSMemorizationQuestion>();

    public static MTSMemorizationSet Build(Random rng)
    {
        var pool = Alphabet.ToList();
        // Shown and unshown letters come from disjoint pools, so a letter is asked true at most once
        // and false at most once.
        var shown = new List<char>(QuestionsPerSet);
        var fresh = new List<char>(QuestionsPerSet);
        // Each pass takes two letters, so six passes use 12 of the 26 and the pool never runs dry.
        for (int i = 0; i < QuestionsPerSet; i++) { shown.Add(Pop(pool, rng)); fresh.Add(Pop(pool, rng)); }

        var questions = shown.Select(c => new MTSMemorizationQuestion { Letter = c, Real = true })
            .Concat(fresh.Select(c => new MTSMemorizationQuestion { Letter = c, Real = false }))
            .ToList();
        for (int i = questions.Count - 1; i > 0; i--)   // Fisher-Yates
        {
            int j = rng.Next(i + 1);
            (questions[i], questions[j]) = (questions[j], questions[i]);
        }
        // Twelve questions are shuffled and six kept, so a set can hold anywhere from zero to six
        // letters that were shown.
        return new MTSMemorizationSet { ShownLetters = shown, Questions = questions.Take(QuestionsPerSet).ToList() };
    }

    private static char Pop(List<char> pool, Random rng)
    {
        int at = rng.Next(pool.Count);
        char letter = pool[at];
        pool.RemoveAt(at);
        return letter;
    }
}

/// <summary>Debug-only logging for the profile channel.</summary>
public static class MTSProfileLog
{
    /// <summary>
    /// In non-DEBUG builds the calls are removed, along with the building of their interpolated
    /// messages.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Log(string message)
    {
        Debug.WriteLine($"[MTS] {message}");
    }
}
