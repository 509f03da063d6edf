/*
 * Reasons for an authentication gate; None is zero and the default.
 */
namespace AFOQTTBASPrep.Services;
public enum AuthenticationGateReason
{
    None = 0,
    AccountDeleted,
    LoggedOut,
    DeviceDeactivated,
}
