using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Services.TBASRun;

public sealed partial class TbasRunEngine
{
    /// <summary>Closes a run under the store lock: saved rows are taken in first, then the run ends completed
    /// (three legs), paused (some legs) or abandoned (none). A zero-leg run queues an abandon when its start
    /// may have reached the server; otherwise its unsent outbox is dropped. Its reservations are forgotten.</summary>
    private void CloseLocked(TbasRunRecord record, Func<string, bool>? startMayHaveReachedServer,
        Func<TbasRunLegKind, string, JsonObject?>? savedRow)
    {
        if (record.State is "completed" or "abandoned")
        {
            return;
        }
        ReconcileSavedRows(record, savedRow, out _);
        record.NextIndex = FirstUnfinished(record);
        if (record.CompletedLegCount == TbasRunContract.ComponentCount)
        {
            record.State = "completed";
        }
        else if (record.CompletedLegCount > 0)
        {
            record.State = "paused";
        }
        else
        {
            record.State = "abandoned";
            Func<string, bool> reached = startMayHaveReachedServer
                ?? (opId => store.IsStartMaybeSent(record.OwnerUid, opId));
            store.UpdateOutbox(record.OwnerUid, record.RunId, box =>
            {
                TbasOutboxEntry? start = box.Ops.FirstOrDefault(e => e.OpName == "start");
                bool known = record.MirroredRevision > 0 || start is null || start.Acknowledged || reached(start.OpId);
                if (!known)
                {
                    return TbasOutboxChange.Delete;
                }
                if (box.Ops.Any(e => e.OpName == "abandon"))
                {
                    return TbasOutboxChange.None;
                }
                box.Ops.Add(new TbasOutboxEntry { Op = TbasOps.Abandon(record.RunId, appVersion(), utcNow()) });
                return TbasOutboxChange.Save;
            }, record.MirroredRevision > 0);
            ForgetRecordedReservations(record);
        }
        store.SaveRecord(record);
    }
}
