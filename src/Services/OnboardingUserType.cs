/*
 * Four kinds of onboarding user, with NewUser as the zero default.
 */
namespace AFOQTTBASPrep.Services;
public enum OnboardingUserType
{
    NewUser,
    ExistingUserNewVersion,
    ExistingUserReturning,
    AuthenticatedReturning
}
