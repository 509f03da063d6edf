/*
 * Sends simulator start and completion events through a report delegate supplied by the caller.
 * The constructor sends the start event at once. A later Complete sends the completion event only
 * if neither Complete nor Cancel ran before it, which an Interlocked flag enforces. Sends are not
 * awaited and swallow exceptions, while the static helpers turn raw results into an optional score
 * and return null for input out of range.
 */
namespace AFOQTTBASPrep.Services.Analytics;

/// <summary>Shared log-once state for every simulator/practice surface.</summary>
public sealed class SimulatorAnalyticsRun
{
    /// <summary>
    /// While disabled, runs started with a run context report no completion
    /// and carry no run context in their events.
    /// </summary>
    public static readonly bool TbasRunTelemetryEnabled = false;

    private readonly string simType;
    private readonly Func<string, Dictionary<string, object?>, Task> report;
    private readonly IReadOnlyDictionary<string, object?>? runContext;
    /// <summary>
    /// 0 until Complete or Cancel first runs, then 1; Interlocked.Exchange lets only the first
    /// caller win across threads.
    /// </summary>
    private int finished;

    public SimulatorAnalyticsRun(
        string simType,
        string inputMethod,
        Func<string, Dictionary<string, object?>, Task> report,
        string? mode = null,
        IReadOnlyDictionary<string, object?>? runContext = null)
    {
        this.simType = simType;
        this.report = report;
        this.runContext = runContext;
        var parameters = new Dictionary<string, object?> { ["sim_type"] = simType };
        // Input methods and modes outside the listed values are left out of the event rather than
        // sent.
        if (inputMethod is "touch" or "controller" or "keyboard" or "joystick" or "mouse")
            parameters["input_method"] = inputMethod;
        if (mode is "practice" or "full") parameters["mode"] = mode;
        AddRunContext(parameters);
        // The start event is still sent for a run with a run context while telemetry is disabled;
        // only the context fields are left out.
        _ = SendAsync("simulator_started", parameters);
    }

    /// <summary>Marks the run intentionally abandoned so Stop/Back never records completion.</summary>
    public void Cancel() => Interlocked.Exchange(ref finished, 1);

    public void Complete(double durationSeconds, double? score)
    {
        if (Interlocked.Exchange(ref finished, 1) != 0) return;
        // The flag is already set at this point, so a suppressed run cannot complete later either.
        if (runContext is not null && !TbasRunTelemetryEnabled) return;
        var parameters = new Dictionary<string, object?> { ["sim_type"] = simType };
        // Duration is sent as whole seconds, so 42.9 gives 42; a NaN, infinite, negative or
        // too-large value leaves the field out.
        if (double.IsFinite(durationSeconds)
            && durationSeconds >= 0
            && durationSeconds <= int.MaxValue)
            parameters["duration_sec"] = (int)durationSeconds;
        if (score is { } value && double.IsFinite(value)) parameters["score"] = value;
        AddRunContext(parameters);
        _ = SendAsync("simulator_completed", parameters);
    }

    private void AddRunContext(Dictionary<string, object?> parameters)
    {
        if (runContext is null || !TbasRunTelemetryEnabled) return;
        foreach (var pair in runContext) parameters[pair.Key] = pair.Value;
    }

    private async Task SendAsync(string name, Dictionary<string, object?> parameters)
    {
        try { await report(name, parameters).ConfigureAwait(false); }
        catch (Exception) { /* Analytics never changes study flow. */ }
    }

    /// <summary>
    /// Percent correct, so 7 of 8 gives 87.5; a zero total, or a correct count outside 0 to total,
    /// gives null.
    /// </summary>
    public static double? QuestionScore(int correct, int total) =>
        total > 0 && correct >= 0 && correct <= total ? correct * 100.0 / total : null;

    public static double? PercentScore(int score) =>
        score is >= 0 and <= 100 ? score : null;

    /// <summary>
    /// Adds only the enabled parts, so memory 10 and gauge 5 with just those two flags set gives
    /// 15; with no flag set the result is null, not 0.
    /// </summary>
    public static double? MtsPoints(
        int memory, int calculation, int gauge, int radio,
        bool useMemory, bool useCalculation, bool useGauge, bool useRadio) =>
        useMemory || useCalculation || useGauge || useRadio
            ? (useMemory ? memory : 0d) + (useCalculation ? calculation : 0d)
            + (useGauge ? gauge : 0d) + (useRadio ? radio : 0d)
            : null;
}
