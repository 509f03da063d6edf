namespace AFOQTTBASPrep.Models;

/// <summary>
/// Validator failure categories for v1 matrix content.
/// </summary>
public enum MatrixV1ErrorCategory
{
    /// <summary>Token did not start with the supported matrix prefix.</summary>
    UnsupportedToken,

    /// <summary>JSON envelope failed to parse.</summary>
    MalformedPayload,

    /// <summary>A cell value was an unsupported JSON type.</summary>
    InvalidCellType,

    /// <summary>Matrix has zero rows or a row has zero cells.</summary>
    EmptyMatrix,

    /// <summary>An empty (<c>null</c>) cell was present.</summary>
    EmptyCell,

    /// <summary>Row widths differ.</summary>
    RaggedRows,

    /// <summary>Row or column count exceeded the v1 limits.</summary>
    LimitExceeded,

    /// <summary>A cell contained nested matrix syntax.</summary>
    NestedMatrix,

    /// <summary>Configuration requested a matrix capability that v1 does not support.</summary>
    UnsupportedCapability
}
