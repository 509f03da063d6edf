namespace AFOQTTBASPrep.Services;

/// <summary>
/// One random aircraft PNG from <c>Assets/FinishAnimationAircraft/</c> per full-run transition.
/// </summary>
public static class FullAfoqtTransitionAircraft
{
    private const string AssetFolder = "ms-appx:///Assets/FinishAnimationAircraft/";

    /// <summary>Must match file names (without .png) under the folder.</summary>
    private static readonly string[] AircraftBaseNames =
    [
        "a10_afoqt_finish_animation",
        "b1b_afoqt_finish_animation",
        "b2_afoqt_finish_animation",
        "c5_afoqt_finish_animation",
        "c17_afoqt_finish_animation",
        "f15e_afoqt_syllabus_finish_animation",
        "f16_afoqt_finish_animation",
        "f35a_afoqt_finish_animation",
        "global_hawk_afoqt_finish_animation",
        "mq9_afoqt_finish_animation"
    ];

    private static readonly Random Random = new();

    private static string? _lastPickedUri;

    /// <summary>Random aircraft image for one transition; avoids repeating the last pick when more than one image exists.</summary>
    public static string PickImageUri()
    {
        // Used only if the name list is emptied, so that fallback file must stay in the folder.
        if (AircraftBaseNames.Length == 0)
            return $"{AssetFolder}f16_afoqt_finish_animation.png";

        var index = Random.Next(AircraftBaseNames.Length);
        // On a repeat, step to the next name and wrap around; with ten names, a repeated index 9
        // becomes 0. This means the same image never shows twice in a row, though the pick is no
        // longer uniform.
        if (AircraftBaseNames.Length > 1
            && $"{AssetFolder}{AircraftBaseNames[index]}.png" == _lastPickedUri)
        {
            index = (index + 1) % AircraftBaseNames.Length;
        }

        // Stores the full URI, since that is what the repeat check compares against.
        return _lastPickedUri = $"{AssetFolder}{AircraftBaseNames[index]}.png";
    }

    public static void ResetPickHistoryForTests() => _lastPickedUri = null;
}
