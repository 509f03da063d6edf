/*
 * Tallies prompts and answer outcomes for a single window, where each call adds one to a single
 * counter. Snapshot copies the current values into an MTSWindowCounts. Counters only increase, no
 * member resets them, and nothing ties Prompts to the outcome totals.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>Per-window answer counters.</summary>
public sealed class MTSWindowCounter
{
    public int Prompts { get; private set; }
    public int Right { get; private set; }
    public int Wrong { get; private set; }
    public int Missed { get; private set; }
    public int ExtraTaps { get; private set; }

    public void BeginPrompt() => Prompts++;
    public void RecordRight() => Right++;
    public void RecordWrong() => Wrong++;
    public void RecordMissed() => Missed++;
    public void RecordExtraTap() => ExtraTaps++;

    public MTSWindowCounts Snapshot() => new(Prompts, Right, Wrong, Missed, ExtraTaps);
}
