/*
 * Flashcard banner kinds; None, value zero, means no banner is shown.
 */
namespace AFOQTTBASPrep.Models;
public enum FlashcardBannerType
{
    None = 0,
    AddSuccess = 1,
    EditSuccess = 2,
    DeleteWithUndo = 3,
    Error = 4
}
