/*
 * Uploads Full AFOQT sessions in the background through one shared TbasSessionSender, built lazily
 * around the Full AFOQT store and helpers from TbasRunHost. Kick drains the signed-in owner's
 * queue on the thread pool. When the drain asks to retry later or throws, ScheduleRetry arms a
 * one-shot timer that calls Kick again. A session merged into the store and a winner-rows notice
 * from the sender both request a remote pull of "full_run_rows". Public entry points check Enabled
 * first and swallow exceptions, so cloud failures do not reach callers.
 */
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep.Services.FullAfoqtRun;

public static class FullAfoqtRunHost
{
    private static readonly object SyncGate = new();
    /// <summary>
    /// At most one retry is pending at a time; the timer is replaced only while SyncGate is held.
    /// </summary>
    private static Timer? retryTimer;

    private static FullAfoqtRunStore Store => FullAfoqtRunDataService.Instance.Store;

    /// <summary>
    /// Lazy defers building the sender, and reading Store, until first use. The Log handler
    /// discards every message.
    /// </summary>
    private static readonly Lazy<TbasSessionSender> LazySender = new(() =>
    {
        var sender = new TbasSessionSender(
            Store,
            TbasRunHost.PostAsync,
            force => AuthService.Instance.GetValidIdTokenAsync(force),
            () => TbasRunHost.SignedInOwner,
            TbasRunHost.AppVersion,
            TbasRunHost.SafeDeviceId(),
            (owner, session) => MergeSession(owner, session),
            null,
            owner => Store.Reconcile(owner));
        sender.Log += _ => { };
        sender.WinnerRowsNeeded += _ => RequestRowPull();
        return sender;
    });

    public static TbasSessionSender Sender => LazySender.Value;

    public static bool Enabled
    {
        get
        {
            // Any exception while reading the store setting is treated as disabled.
            try { return Store.CloudEnabled; }
            catch (Exception) { return false; }
        }
    }

    public static void Kick()
    {
        if (!Enabled) return;
        string? owner;
        CancellationToken token;
        try
        {
            // A failure reading the owner or token, or a null owner, means there is nothing to
            // drain, so the method returns without starting work.
            owner = TbasRunHost.SignedInOwner;
            token = TbasRunHost.DrainToken;
        }
        catch (Exception) { return; }
        if (owner is null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // RetryLater waits for the sender's own remaining delay. Cancellation falls
                // through to the empty catch and schedules no retry.
                if (await Sender.DrainAsync(owner, token).ConfigureAwait(false)
                    == TbasDrainResult.RetryLater)
                    ScheduleRetry(Sender.RetryDelayRemaining);
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // Any other failure retries after a fixed 30 seconds.
                ScheduleRetry(TimeSpan.FromSeconds(30));
            }
        });
    }

    /// <summary>
    /// Disposing the old timer first means only the latest delay counts. Delays under one second
    /// are raised to one second, so 200 ms becomes 1 s. The infinite period makes the timer fire
    /// once.
    /// </summary>
    private static void ScheduleRetry(TimeSpan delay)
    {
        lock (SyncGate)
        {
            retryTimer?.Dispose();
            retryTimer = new Timer(_ => Kick(), null,
                delay < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : delay,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Reconciliation and unblocking run before Kick so the drain sees the updated state; a failure
    /// in either step does not stop the later steps.
    /// </summary>
    public static void OnOwnerPrepared(string owner, bool afterSignIn)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(owner)) return;
        try { Store.Reconcile(owner); } catch (Exception) { }
        try { Sender.ClearBlockedForRetry(owner, afterSignIn); } catch (Exception) { }
        Kick();
    }

    public static bool MergeSession(string owner, JsonObject session)
    {
        if (!Enabled) return false;
        var result = Store.MergeSession(owner, session);
        // A pull is requested only when the store reports that the merge returned true.
        if (result) RequestRowPull();
        return result;
    }

    public static async Task<bool> WaitForAcknowledgedAsync(string owner, TimeSpan timeout)
    {
        // When disabled this returns true, so callers waiting for acknowledgement are not held up.
        if (!Enabled) return true;
        try
        {
            return await Sender.WaitForAcknowledgedAsync(owner, timeout).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// When set, this receives the pull source name in place of ProgressSyncManager.
    /// </summary>
    internal static Action<string>? RowPullOverride { get; set; }

    public static void RequestRowPull()
    {
        if (!Enabled) return;
        try
        {
            var pull = RowPullOverride;
            if (pull is not null)
                pull("full_run_rows");
            else
                ProgressSyncManager.Instance.RequestRemotePull("full_run_rows");
        }
        catch (Exception) { }
    }
}
