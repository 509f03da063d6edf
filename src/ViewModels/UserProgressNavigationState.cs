using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.ViewModels;

/// <summary>
/// The User Progress tab and sub-tabs saved before a past test's review opens, restored on return.
/// </summary>
public readonly record struct UserProgressNavigationState(
    UserProgressCategory CurrentCategory,
    PartialTestScoresSubCategory CurrentPartialTestScoresSubCategory,
    SimulatorTestScoresSubCategory CurrentSimulatorTestScoresSubCategory);
