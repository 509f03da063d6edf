namespace AFOQTTBASPrep.Services;

/// <summary>
/// The install provenance of the running process. A process with package identity is a bare MSIX
/// install (no cohort enrolment is known here, so Enrolled is never reported); one without is
/// Unpackaged.
/// </summary>
public static class InstallProvenanceService
{
    public static InstallProvenance Current =>
        AppVersionService.Instance.IsRunningPackaged ? InstallProvenance.BareMsix : InstallProvenance.Unpackaged;
}
