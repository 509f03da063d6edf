namespace AFOQTTBASPrep.Models;

public enum FullAfoqtResultTabKind
{
    Synopsis,
    AcademicSubject,
    SpecialTests,
}

/// <summary>Pending is not the default value: answered academic cells carry default and draw as answered.</summary>
public enum FullAfoqtCellBorderKind
{
    Unscored,
    Pending,
    Pass,
    Fail,
}

public enum FullTestsGridItemKind
{
    PausedAfoqt,
    PausedTbas,
    CompletedAfoqt,
    CompletedTbas,
}

public enum FullAfoqtSpecialLegOutcome
{
    Pending,
    Pass,
    Fail,
}
