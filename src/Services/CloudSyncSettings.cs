using System;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Process-wide switches for cloud content behaviour. Each starts from an environment variable read
/// once when the class is first touched, and code may overwrite it afterwards.
/// </summary>
public static class CloudSyncSettings
{
    internal const string TestingModeEnvVar = "AFOQT_CLOUD_TESTING_MODE";
    internal const string ForceUpdatePromptEnvVar = "AFOQT_CLOUD_FORCE_UPDATE_PROMPT";

    /// <summary>
    /// Only "1" or a case-insensitive "true", after trimming, count as on. Anything else, including
    /// "yes", "0", an empty value or an unset variable, is off.
    /// </summary>
    internal static bool ReadBooleanEnvFlag(string name)
    {
        try
        {
            string? value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            return value.Equals("1", StringComparison.Ordinal)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Testing mode toggle, initialised from the environment variable
    /// AFOQT_CLOUD_TESTING_MODE ("1" or "true").
    /// </summary>
    public static bool EnableTestingMode { get; set; } = ReadBooleanEnvFlag(TestingModeEnvVar);

    /// <summary>
    /// Update prompt simulation toggle. To enable it, set this
    /// environment variable for the launched process:
    /// AFOQT_CLOUD_FORCE_UPDATE_PROMPT=1
    /// </summary>
    public static bool ForceShowUpdatePrompt { get; set; } = ReadBooleanEnvFlag(ForceUpdatePromptEnvVar);
}
