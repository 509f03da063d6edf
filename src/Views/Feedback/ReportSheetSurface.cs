namespace AFOQTTBASPrep.Views.Feedback;

/// <summary>Identifies which host page/surface the report-a-problem sheet is being used from.</summary>
public enum ReportSheetSurface
{
    /// <summary>
    /// Subject is 0, so it is the default surface.
    /// </summary>
    Subject,
    Lesson,
    ReviewQuestion,
    TestQuestion,
    WholeTest
}
