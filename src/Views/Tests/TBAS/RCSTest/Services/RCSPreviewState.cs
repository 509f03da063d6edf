namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Holds the live mapped state of the virtual weapons panel for previewing.
/// </summary>
public sealed class RCSPreviewState
{
    /// <summary>
    /// The values are percentages where 50 is the centre of the range.
    /// </summary>
    public double MainPointerX { get; set; } = 50.0;
    public double MainPointerY { get; set; } = 50.0;
    public double HorizontalPointer { get; set; } = 50.0;
    
    public bool IsMainXAxisMapped { get; set; }
    public bool IsMainYAxisMapped { get; set; }
    public bool IsHorizontalAxisMapped { get; set; }
}
