/*
 * Four adaptive difficulty levels for the RCS test, Easy through VeryHard.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public enum AdaptiveDifficulty
{
    Easy,
    Moderate,
    Hard,
    VeryHard
}
