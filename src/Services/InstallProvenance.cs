namespace AFOQTTBASPrep.Services;

/// <summary>
/// Classifies how this product instance was delivered/installed.
/// Used to gate MSIX-package-identity-dependent features (Windows Hello)
/// at both UI rendering and the security backend.
/// </summary>
public enum InstallProvenance
{
    /// <summary>No snapshot yet, or runtime check failed. Treated as conservative-disabled.</summary>
    Unknown = 0,

    /// <summary>Has package identity AND product cohort state == Enrolled.
    /// Only this path enables Windows Hello.</summary>
    Enrolled = 1,

    /// <summary>Has package identity, but cohort state is not Enrolled.
    /// Feature gated off.</summary>
    BareMsix = 2,

    /// <summary>Plain-exe / web2app / debug launch — no package identity.
    /// Windows Hello API would throw if called.</summary>
    Unpackaged = 3,
}
