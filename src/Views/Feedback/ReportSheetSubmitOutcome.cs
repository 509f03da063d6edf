namespace AFOQTTBASPrep.Views.Feedback;

/// <summary>
/// Outcome of submitting a report; drives which feedback toast the host page shows.
/// <see cref="QueuedOffline"/> means the report was saved locally for auto-send on reconnection (not emailed yet).
/// </summary>
public enum ReportSheetSubmitOutcome
{
    /// <summary>
    /// Success is 0, so a default value reads as success.
    /// </summary>
    Success,
    Failed,
    QueuedOffline,
    TimedOut
}
