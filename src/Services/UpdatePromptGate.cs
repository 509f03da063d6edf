namespace AFOQTTBASPrep.Services;

/// <summary>
/// Snapshot of every surface that can block the update prompt; the gate reads only these flags, so
/// a new blocking surface needs a field here.
/// </summary>
public readonly record struct UpdatePromptGateState(
    bool OnboardingComplete,
    bool GlobalModalActive,
    bool ContentDownloadActive,
    bool GlobalPopupVisible,
    bool AccountPopupOpen,
    bool HelpPopupOpen,
    bool NavigationVisible);

/// <summary>
/// Decides whether an app-update dialog may appear over the main shell.
/// The caller owns UI thread ownership; this gate owns the surface priority rules.
/// </summary>
public static class UpdatePromptGate
{
    /// <summary>
    /// Returns <c>null</c> when no blocker exists, or a short diagnostic reason.
    /// </summary>
    public static string? GetBlocker(UpdatePromptGateState state)
    {
        // Checks run in a fixed order and only the first match is reported, so with several
        // blockers active the reason names the earliest one.
        if (!state.OnboardingComplete)
            return "onboardingIncomplete";

        if (state.GlobalModalActive)
            return "globalModalActive";

        if (state.ContentDownloadActive)
            return "contentDownloadActive";

        if (state.GlobalPopupVisible)
            return "overlayVisible";

        if (state.AccountPopupOpen)
            return "accountPopupOpen";

        if (state.HelpPopupOpen)
            return "helpPopupOpen";

        // A hidden navigation bar counts as a blocker.
        if (!state.NavigationVisible)
            return "immersiveViewActive";

        return null;
    }
}
