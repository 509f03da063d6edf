/*
 * Tracks exponential pull backoff for each owner, keyed by the ordinal owner string and measured
 * against an injectable clock. Failed records another failure and sets a deadline, Remaining
 * reports the time left until that deadline, and Clear drops the owner's record. Every access
 * holds gate.
 */
namespace AFOQTTBASPrep.Services.TBASRun;

public sealed class TbasPullBackoff(Func<DateTime>? utcNow = null)
{
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(15);
    private readonly Func<DateTime> utcNow = utcNow ?? (() => DateTime.UtcNow);
    private readonly object gate = new();
    private readonly Dictionary<string, (DateTime UntilUtc, int Failures)> owners = new(StringComparer.Ordinal);

    public TimeSpan Remaining(string owner)
    {
        lock (gate)
        {
            if (!owners.TryGetValue(owner, out var state))
                return TimeSpan.Zero;
            var left = state.UntilUtc - utcNow();
            // A deadline that has already passed gives zero, never a negative span.
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    public TimeSpan Failed(string owner, TimeSpan? retryAfter)
    {
        lock (gate)
        {
            // The failure count stops at 10.
            int failures = owners.TryGetValue(owner, out var old) ? Math.Min(old.Failures + 1, 10) : 1;
            // The delay is 2^failures seconds, capped at MaxDelay: 2 s after the first failure, 4
            // s after the second, and 1024 s after the tenth, which is capped to 900 s.
            var delay = TimeSpan.FromSeconds(Math.Min(MaxDelay.TotalSeconds, Math.Pow(2, failures)));
            // The hint is used only when it is longer than the computed delay, and it is still
            // capped. A computed 4 s with a 30 s hint gives 30 s; a 20-minute hint gives 15
            // minutes.
            if (retryAfter is { } hint && hint > delay)
                delay = hint > MaxDelay ? MaxDelay : hint;
            owners[owner] = (utcNow() + delay, failures);
            return delay;
        }
    }

    public void Clear(string owner)
    {
        lock (gate)
            owners.Remove(owner);
    }
}
