using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Pure score/bias math for RC training.
/// </summary>
public static class RCSScoreManager
{
    /// <summary>
    /// Resolved minimum passing score for the given mode.
    /// </summary>
    public static int GetPassingThreshold(RCTrainingMode mode)
    {
        // Full mode has no threshold of its own and uses the Combo minimum; unlisted modes fall
        // back to the ATT minimum.
        return mode switch
        {
            RCTrainingMode.ATT => RCSSettings.Instance.MinPassingScoreATT,
            RCTrainingMode.HTT => RCSSettings.Instance.MinPassingScoreHTT,
            RCTrainingMode.Combo => RCSSettings.Instance.MinPassingScoreCombo,
            RCTrainingMode.Full => RCSSettings.Instance.MinPassingScoreCombo,
            _ => RCSSettings.Instance.MinPassingScoreATT
        };
    }

    /// <summary>
    /// The threshold counts as a pass: with a minimum of 70, a score of 70 passes.
    /// </summary>
    public static bool DidPass(RCTrainingMode mode, int percentage)
        => percentage >= GetPassingThreshold(mode);

    /// <summary>
    /// Combo target-bias acceptance. A bias is only acceptable when its absolute difference is
    /// within <see cref="RCSSettings.TargetBiasRatioLimit"/> and at least one bias is non-zero.
    /// </summary>
    public static bool TargetBiasDidPass(int? difference, int? mainBias = null, int? rudderBias = null)
    {
        // A missing difference always fails, unlike RCSGameData.IsTargetBiasAcceptable, where it
        // passes.
        if (!difference.HasValue) return false;
        if (difference.Value > RCSSettings.Instance.TargetBiasRatioLimit) return false;
        // Both biases zero or null fail even when the difference is within the limit.
        return (mainBias is not null && mainBias.Value != 0) ||
               (rudderBias is not null && rudderBias.Value != 0);
    }

    /// <summary>Integer time-on-target percentage (truncated) given seconds on TGT and total elapsed seconds.</summary>
    public static int CalculatePercentage(double timeOnTGT, double totalGameTime)
    {
        // A zero, negative or NaN total gives 0 instead of dividing. Example: 45 of 60 seconds
        // gives 75; 59.9 of 60 truncates to 99.
        return !(totalGameTime > 0) ? 0 : (int)(timeOnTGT / totalGameTime * 100);
    }
}
