/*
 * Internal outcomes choosing bundled or downloaded content, or quarantining then using the bundle.
 */
namespace AFOQTTBASPrep.Services;

internal enum RequiredDownloadedContentDecision
{
    UseBundle,
    UseDownloaded,
    QuarantineAndUseBundle
}
