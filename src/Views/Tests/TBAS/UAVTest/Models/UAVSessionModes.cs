namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

/// <summary>
/// The menu's Practice/Full choice for standalone UAV sessions. It lives for the app session and
/// starts in Practice.
/// </summary>
public static class UAVSessionModes
{
    public static bool IsFull { get; private set; }

    public static void Set(bool isFull) => IsFull = isFull;
}
