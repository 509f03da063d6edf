using System;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Debug-only QA toggle: use 3 questions per component in a Full AFOQT.
/// Default on in Debug builds; set <c>EE_AFOQT_FULL_FAST=0</c> to restore real counts.
/// </summary>
public static class FullAfoqtModeQaOverrides
{
  public const string EnvironmentVariableName = "EE_AFOQT_FULL_FAST";

  #if DEBUG
  public const bool DebugBuild = true;
  #else
  public const bool DebugBuild = false;
  #endif

  public const int QuestionCount = 3;

  internal static bool ResolveEnabled(bool debugBuild, string environmentValue)
  {
    if (!debugBuild) return false;
    return !string.Equals(environmentValue?.Trim(), "0", StringComparison.Ordinal);
  }

  public static bool Enabled => ResolveEnabled(
    DebugBuild,
    Environment.GetEnvironmentVariable(EnvironmentVariableName));

  public static int QuestionCountInRun(int productionCountInRun)
      => QuestionCountInRun(productionCountInRun, Enabled);

  internal static int QuestionCountInRun(int productionCountInRun, bool useShortCounts)
  {
    if (!useShortCounts) return productionCountInRun;
    return QuestionCount;
  }
}
