/*
 * Four question difficulty levels, ordered from Easy (zero) to VeryHard (three).
 */
namespace AFOQTTBASPrep.Models;

public enum QuestionDifficulty
{
    Easy,
    Moderate,
    Hard,
    VeryHard
}
