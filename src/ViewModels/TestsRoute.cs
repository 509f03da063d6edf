/*
 * Names each destination in the tests area: selection screens, per-test menus and results, test
 * runs, review, explanation, and full AFOQT and TBAS flows.
 */
namespace AFOQTTBASPrep.ViewModels;

public enum TestsRoute
{
    TestSelection,
    SecondaryTestSelection,
    TestInstruction,
    BCMenu,
    BCResult,
    TRMenu,
    TRResult,
    ICMenu,
    ICResult,
    UAVMenu,
    MTSMenu,
    RCSMenu,
    StandardTest,
    SpecialTest,
    TestReview,
    TestExplanation,
    TestInstructionAFOQT,
    FullTBASInstruction,
    FullAFOQTInstruction,
    FullAFOQTTransition,
    FullAFOQTResult,
    FullTBASTransition,
    FullTBASResult
}
