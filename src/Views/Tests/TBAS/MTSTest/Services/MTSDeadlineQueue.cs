/*
 * Holds actions due at scenario-clock times and runs them when the caller advances the clock.
 * Schedule adds its delay to CurrentEventTime, which is set only while RunDue is inside an action.
 * An action scheduled from inside another action is therefore timed from that action's due time,
 * not from zero. RunDue keeps taking the earliest due entry until none is left. Entries added
 * during the loop that are already due still run in the same call.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>Scenario-clock deadline queue; due actions run in stable scheduling order.</summary>
public sealed class MTSDeadlineQueue
{
    private sealed record ScheduledAction(long Token, double Time, long Order, Action Action);

    private long nextToken = 1;
    private readonly List<ScheduledAction> pending = [];

    public double? CurrentEventTime { get; private set; }

    public long Schedule(double t, Action action)
    {
        // Outside a running action the offset is zero, so t is an absolute time; inside an action
        // due at 5, Schedule(2, a) lands at 7.
        var time = (CurrentEventTime ?? 0) + t;
        var token = nextToken++;
        // The token also serves as the tie-break order, so actions with equal times run in the
        // order they were scheduled.
        pending.Add(new ScheduledAction(token, time, token, action));
        return token;
    }

    public void Cancel(long token)
    {
        var index = pending.FindIndex(p => p.Token == token);
        if (index >= 0) pending.RemoveAt(index);
    }

    public void CancelAll() => pending.Clear();

    public bool RunDue(double now)
    {
        var ran = false;
        while (true)
        {
            ScheduledAction? next = null;
            foreach (var action in pending)
            {
                if (action.Time > now) continue;
                if (next is null || action.Time < next.Time ||
                    (action.Time == next.Time && action.Order < next.Order))
                    next = action;
            }
            if (next is null) break;

            // The entry is removed before it runs, so an action that throws is dropped, and
            // finally still clears CurrentEventTime before the exception propagates.
            pending.Remove(next);
            CurrentEventTime = next.Time;
            try { next.Action(); }
            finally { CurrentEventTime = null; }
            ran = true;
        }
        return ran;
    }

    /// <summary>
    /// Only deadlines strictly after now are considered; the result is null when nothing is pending
    /// beyond now.
    /// </summary>
    public double? NextDeadline(double now)
    {
        double? next = null;
        foreach (var action in pending)
        {
            if (action.Time <= now) continue;
            next = next is null ? action.Time : Math.Min(next.Value, action.Time);
        }
        return next;
    }
}
