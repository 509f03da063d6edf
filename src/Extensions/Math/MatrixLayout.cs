/*
 * A mutable value type holding float arrays of column widths, row heights and positions, plus
 * overall size; copies share the same arrays.
 */
namespace AFOQTTBASPrep.Extensions.Math
{
    /// <summary>
    /// Layout measurements for a rendered matrix
    /// </summary>
    public struct MatrixLayout
    {
        public float[] ColumnWidths { get; set; }
        public float[] RowHeights { get; set; }
        public float[] XPositions { get; set; }
        public float[] YPositions { get; set; }
        public float TotalWidth { get; set; }
        public float TotalHeight { get; set; }
    }
}
