/*
 * Asks Windows deployment to install the app from an App Installer file and reports percent
 * progress. Every outcome is converted into a MigrationResult instead of an exception.
 * ResolveChannelUrl picks the App Installer URL, preferring an environment override over the
 * built-in constant. ShouldOfferInAppMigration decides whether the migration is offered at all,
 * and ShouldFallBackToBrowser turns a failed result into a signal to fall back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Management.Deployment;

namespace AFOQTTBASPrep.Services;

public sealed class MigrationResult
{
    public bool Succeeded { get; }
    public string ErrorMessage { get; }
    /// <summary>
    /// A null message is stored as empty, so ErrorMessage is never null.
    /// </summary>
    private MigrationResult(bool succeeded, string errorMessage) { Succeeded = succeeded; ErrorMessage = errorMessage ?? string.Empty; }
    public static MigrationResult Success() => new(true, string.Empty);
    public static MigrationResult Failure(string errorMessage) => new(false, errorMessage);
}

public static class AppInstallerMigrationService
{
    public const string StableAppInstallerUrl = "https://downloads.example/windows/afoqt-tbas-prep/AFOQTTBASPrep.appinstaller";
    internal const string ChannelUrlOverrideEnvVar = "AFOQT_APP_INSTALLER_CHANNEL_URL";
    internal const int ConsentTimeoutSeconds = 45;

    internal static string ResolveChannelUrl()
    {
        try
        {
            var overrideValue = System.Environment.GetEnvironmentVariable(ChannelUrlOverrideEnvVar);
            // The override is used only when it parses as an absolute URI that is HTTPS or points
            // at a loopback host. Any other value, or an exception while reading it, falls back to
            // the built-in URL.
            if (!string.IsNullOrWhiteSpace(overrideValue) &&
                System.Uri.TryCreate(overrideValue.Trim(), System.UriKind.Absolute, out var overrideUri) &&
                (overrideUri.Scheme == System.Uri.UriSchemeHttps || overrideUri.IsLoopback))
            {
                return overrideUri.ToString();
            }
        }
        catch (System.Exception)
        {
        }

        return StableAppInstallerUrl;
    }

    /// <summary>
    /// Offered only for a bare MSIX install and only when no earlier attempt failed.
    /// </summary>
    internal static bool ShouldOfferInAppMigration(InstallProvenance provenance, bool previousAttemptFailed) =>
        provenance == InstallProvenance.BareMsix && !previousAttemptFailed;

    public static async Task<MigrationResult> MigrateAsync(System.IProgress<double> progress, CancellationToken cancellationToken = default)
    {
        try
        {
            var channelUrl = ResolveChannelUrl();
            var operation = new PackageManager()
                .RequestAddPackageByAppInstallerFileAsync(
                    new System.Uri(channelUrl),
                    Windows.Management.Deployment.AddPackageByAppInstallerOptions.ForceTargetAppShutdown,
                    null);
            // Forwards the deployment percentage; the null-conditional allows a null progress
            // sink.
            operation.Progress = (_, deploymentProgress) => progress?.Report(deploymentProgress.percentage);
            // Cancelling the token cancels the deployment operation. The registration is disposed
            // when the method exits, so a later cancel has no effect.
            using var registration = cancellationToken.Register(operation.Cancel);

            var result = await operation;
            // Success means there is no extended error code. On failure, ErrorText is preferred
            // and the exception's message is used when ErrorText is null.
            return result.ExtendedErrorCode is null
                ? MigrationResult.Success()
                : MigrationResult.Failure(result.ErrorText ?? result.ExtendedErrorCode.Message);
        }
        catch (System.OperationCanceledException)
        {
            return MigrationResult.Failure("Migration was cancelled.");
        }
        catch (System.Exception exception)
        {
            return MigrationResult.Failure(exception.Message);
        }
    }

    /// <summary>
    /// A null result returns false.
    /// </summary>
    internal static bool ShouldFallBackToBrowser(MigrationResult result) => result is not null && !result.Succeeded;
}
