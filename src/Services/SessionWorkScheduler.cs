/*
 * Puts delays, a repeating timer and two per-boundary hooks behind virtual members; by default the
 * timer fires tick each period and the hooks do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Services;

internal class SessionWorkScheduler
{
    internal virtual Task Delay(TimeSpan delay) => Task.Delay(delay);
    internal virtual IDisposable StartTimer(Func<Task> tick, TimeSpan due, TimeSpan period) =>
        new Timer(_ => tick(), null, due, period);
    internal virtual void WorkCompleted(string boundary) { }
    internal virtual Task BeforeCommit(string boundary) => Task.CompletedTask;
}
