namespace AFOQTTBASPrep.Views;

/// <summary>
/// Visual states for answer options
/// </summary>
public enum AnswerUIVisualState
{
    /// <summary>
    /// Normal is 0, so it is the default state for every option.
    /// </summary>
    Normal,      // Default state
    Selected,    // User has selected this option
    Correct,     // This is the correct answer
    Incorrect    // User selected this incorrectly
}
