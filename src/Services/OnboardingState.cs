/*
 * Onboarding steps in declaration order, from NotStarted (zero) to Completed (six).
 */
namespace AFOQTTBASPrep.Services;
public enum OnboardingState
{
    NotStarted,
    ShowingWelcome,
    ShowingFeatureTour,
    ShowingAccountPrompt,
    ShowingUserAgreement,
    ShowingMenuTooltip,
    Completed
}
