/*
 * Runs first-run onboarding as a state machine and decides when a sign-in gate should show.
 * StartOnboardingAsync subscribes to AuthService changes and reads the gate reason. It then marks
 * onboarding finished, starts at the welcome step, or resumes at a persisted step.
 * AdvanceToNextState and the accept and complete helpers move it forward; each transition goes
 * through EnterState, then EvaluateAuthenticationGateState, then the StateChanged event. Mutable
 * fields are guarded by one lock. Settings are stored as strings in LocalSettings, falling back to
 * a JSON file once a LocalSettings access throws.
 */
namespace AFOQTTBASPrep.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

/// <summary>
/// Singleton manager that tracks the current onboarding state,
/// hydrates the last interrupted state from LocalSettings,
/// and persists the interrupted state machine while onboarding is active.
///
/// State machine:
///   NotStarted → ShowingWelcome → ShowingFeatureTour ×4 → ShowingAccountPrompt
///   → ShowingUserAgreement (if not yet accepted) → ShowingMenuTooltip (first-time) → Completed
///
/// Persistence key: onboardingInterruptedAtState
/// Values while in-progress: one of welcome | tour | accountPrompt | userAgreement | menuTooltip
/// Cleared when Completed.
/// </summary>
public sealed class OnboardingManager
{
    // LocalSettings keys
    private const string KeyHasLaunchedBefore = "hasLaunchedBefore";
    /// <summary>
    /// Counts as accepted when the stored value is "1" or "true" in any case;
    /// AcceptUserAgreementAndContinue writes "1".
    /// </summary>
    private const string KeyUserAgreement = "UserAgreement";
    /// <summary>
    /// Written on completion with the executing assembly's version string, or "0" when the assembly
    /// has no version.
    /// </summary>
    private const string KeyLastSeenAppVersion = "lastSeenAppVersion";
    private const string KeyHasSeenNavigationTutorial = "hasSeenNavigationTutorial";
    private const string KeyHasCompletedOnboarding = "hasCompletedOnboarding";
    /// <summary>
    /// Holds the short step name from StateName while onboarding is active and is set to an empty
    /// string on completion, which ParseStateName reads as NotStarted.
    /// </summary>
    private const string KeyOnboardingInterruptedAtState = "onboardingInterruptedAtState";
    private const string KeyHasAuthenticatedWithAccountBefore = "hasAuthenticatedWithAccountBefore";
    /// <summary>
    /// Only ever written empty here, to clear a stored reason; the reason itself is read through
    /// AuthService.ReadAuthenticationGateReason.
    /// </summary>
    private const string KeyAuthGateReason = "authenticationGateReason";

    /// <summary>
    /// These fields are read and written under _lock, and callers see them through the locked
    /// properties below.
    /// </summary>
    private OnboardingState _currentState;
    private OnboardingUserType _currentUserType;
    /// <summary>
    /// Zero-based page within ShowingFeatureTour, from 0 to FeatureTourPageCount - 1; it is not
    /// persisted, so a resumed tour starts again at 0.
    /// </summary>
    private int _currentFeatureTourPage;
    private bool _isOnboardingActive;
    private bool _isAuthenticationGateActive;
    /// <summary>
    /// Keeps the AuthStateChanged handler from being attached more than once when
    /// StartOnboardingAsync is called repeatedly.
    /// </summary>
    private bool _isAuthStateSubscribed;
    /// <summary>
    /// Set only when a StartOnboardingAsync branch finishes without throwing; until then
    /// AuthService events are ignored.
    /// </summary>
    private bool _hasStarted;
    private AuthenticationGateReason _currentAuthenticationGateReason;
    /// <summary>
    /// With 4 pages the index runs 0 to 3, and advancing from page 3 leaves the tour.
    /// </summary>
    private const int FeatureTourPageCount = 4;

    /// <summary>
    /// Lazy's default thread-safe mode builds the single instance once, on first access to
    /// Instance.
    /// </summary>
    private static readonly Lazy<OnboardingManager> Singleton =
        new(() => new OnboardingManager());

    public static OnboardingManager Instance => Singleton.Value;

    /// <summary>
    /// Raised after transitions and gate changes; forward tour page moves raise it through
    /// Task.Run, so handlers can run on a thread-pool thread.
    /// </summary>
    public event Action? StateChanged;

    /// <summary>
    /// Each getter takes _lock so it reads a value written under the same lock.
    /// </summary>
    public OnboardingState CurrentState { get { lock (_lock) return _currentState; } }
    public OnboardingUserType CurrentUserType { get { lock (_lock) return _currentUserType; } }
    public int CurrentFeatureTourPage { get { lock (_lock) return _currentFeatureTourPage; } }
    public bool IsOnboardingActive { get { lock (_lock) return _isOnboardingActive; } }
    public bool IsAuthenticationGateActive { get { lock (_lock) return _isAuthenticationGateActive; } }
    public AuthenticationGateReason CurrentAuthenticationGateReason { get { lock (_lock) return _currentAuthenticationGateReason; } }

    /// <summary>
    /// Declared after the properties, but as a field initializer it is set during construction,
    /// before any property can be read.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Turns false the first time a LocalSettings read or write throws, and from then on every read
    /// and write uses the JSON file.
    /// </summary>
    private bool _useLocalSettings = true;
    private const string UnpackagedFolderName = "AFOQTPrep";
    private const string UnpackagedFileName = "onboarding_settings.json";

    /// <summary>
    /// Private so Instance is the only way to obtain the manager.
    /// </summary>
    private OnboardingManager() { }

    // ══════════════════════════════════════════════════════════════════════
    // Public API
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Determines where the user is in the onboarding flow based on both
    /// LocalSettings flags AND the persisted interruption state.
    /// On fresh install (no persisted state), starts from the welcome screen.
    /// </summary>
    public Task StartOnboardingAsync()
    {
        // On any exception the defaults stay in place and _hasStarted stays false, so auth events
        // are ignored until a later call gets through.
        try
        {
            // Subscribing and reading the gate reason come first so every branch below evaluates
            // the gate with a current reason.
            SubscribeToAuthState();
            HydrateGateReasonFromAuth();

            // The completed flag wins over any persisted step; a missing key counts as not
            // completed.
            if (ReadBooleanSetting(KeyHasCompletedOnboarding, false))
            {
                // Sets the completed fields directly instead of going through EnterState, and also
                // clears the interrupted-step key.
                ApplyCompletedState();
                EvaluateAuthenticationGateState();
                _hasStarted = true;
                RaiseStateChanged();
                return Task.CompletedTask;
            }

            // For example, a stored "tour" resumes ShowingFeatureTour, while a stored "completed"
            // without the completed flag falls into the welcome branch below.
            var interruptedStateName = ReadSetting(KeyOnboardingInterruptedAtState);
            var persistedState = ParseStateName(interruptedStateName);

            // No persisted state means fresh install (or first run since this system was added).
            // Start from the welcome screen.
            if (persistedState == OnboardingState.NotStarted ||
                persistedState == OnboardingState.Completed)
            {
                EnterState(OnboardingState.ShowingWelcome);
                EvaluateAuthenticationGateState();
                _hasStarted = true;
                RaiseStateChanged();
                return Task.CompletedTask;
            }

            // Resume from the persisted state at the start of that step.
            // Feature tour page progress is not persisted, so it restarts from page 1.
            EnterState(persistedState);
            EvaluateAuthenticationGateState();
            _hasStarted = true;
            RaiseStateChanged();
            return Task.CompletedTask;
        }
        catch (Exception)
        {
            // Continue with defaults — not fatal.
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Advances the onboarding state machine to the next step.
    /// Persists the interrupted state to LocalSettings while onboarding is incomplete.
    /// </summary>
    public void AdvanceToNextState()
    {
        // The next state is chosen under the lock, but EnterState, gate evaluation and the event
        // run after the lock is released.
        OnboardingState nextState;

        lock (_lock)
        {
            switch (_currentState)
            {
                case OnboardingState.NotStarted:
                case OnboardingState.ShowingWelcome:
                    nextState = OnboardingState.ShowingFeatureTour;
                    // Leaving welcome always starts the tour at page 0; EnterState resets it as
                    // well.
                    _currentFeatureTourPage = 0;
                    break;

                case OnboardingState.ShowingFeatureTour:
                    // Example: page 2 advances to page 3 and stays on the tour, while page 3 moves
                    // on to ShowingAccountPrompt.
                    if (_currentFeatureTourPage < FeatureTourPageCount - 1)
                    {
                        _currentFeatureTourPage++;
                        // Rewrites "tour" only, since the page index is not stored.
                        WriteInterruptedStateLocked(_currentState);
                        // Unlike the other transitions, the event is raised through Task.Run
                        // rather than on the calling thread.
                        RaiseStateChangedAsync();
                        return; // Stay on tour — page index changed
                    }
                    nextState = OnboardingState.ShowingAccountPrompt;
                    break;

                case OnboardingState.ShowingAccountPrompt:
                    // The step holds until email sign-in; AuthService_AuthStateChanged calls this
                    // method again once that happens.
                    if (!AuthService.Instance.IsSignedInWithEmail)
                    {
                        return; // Stay here — email/password required to continue
                    }
                    // Steps already done are skipped: with the agreement accepted and the tutorial
                    // seen, the prompt goes straight to Completed.
                    if (!HasAcceptedUserAgreementLocked())
                    {
                        nextState = OnboardingState.ShowingUserAgreement;
                    }
                    else if (!HasSeenNavigationTutorialLocked())
                    {
                        nextState = OnboardingState.ShowingMenuTooltip;
                    }
                    else
                    {
                        nextState = OnboardingState.Completed;
                    }
                    break;

                case OnboardingState.ShowingUserAgreement:
                    nextState = HasSeenNavigationTutorialLocked() ? OnboardingState.Completed : OnboardingState.ShowingMenuTooltip;
                    break;

                case OnboardingState.ShowingMenuTooltip:
                    // Records the tutorial as seen before completing, so a later pass through the
                    // account prompt skips the tooltip.
                    WriteSetting(KeyHasSeenNavigationTutorial, "true");
                    nextState = OnboardingState.Completed;
                    break;

                default:
                    // Completed and any other value leave the state unchanged and raise no event.
                    return; // Terminal states
            }
        }

        EnterState(nextState);

        if (nextState == OnboardingState.Completed)
        {
            // Runs after EnterState has cleared the interrupted step, and stores the completed,
            // launched-before and version keys.
            CompleteOnboardingPersistently();
        }

        // The gate is re-evaluated after every transition because leaving onboarding is what
        // allows it to turn on.
        EvaluateAuthenticationGateState();
        RaiseStateChanged();
    }

    /// <summary>
    /// Returns to the prior feature-tour page when the user is still on
    /// an internal tour page. No-op everywhere else.
    /// </summary>
    public void GoToPreviousTourPageIfPossible()
    {
        lock (_lock)
        {
            // Only a tour page above 0 can step back; anywhere else the call returns without
            // raising the event.
            if (_currentState != OnboardingState.ShowingFeatureTour) return;
            if (_currentFeatureTourPage <= 0) return;
            _currentFeatureTourPage--;
            WriteInterruptedStateLocked(_currentState);
        }

        RaiseStateChanged();
    }

    /// <summary>Persists user agreement acceptance and advances through onboarding when needed.</summary>
    public void AcceptUserAgreementAndContinue()
    {
        try
        {
            // A failed write is ignored, and the advance below is still attempted.
            WriteSetting(KeyUserAgreement, "1");
        }
        catch
        {
        }

        // Only advances from the agreement step, so accepting elsewhere just records the
        // acceptance.
        if (CurrentState == OnboardingState.ShowingUserAgreement)
        {
            AdvanceToNextState();
        }
    }

    /// <summary>Marks the first-eligible menu guide as complete and advances onboarding.</summary>
    public void CompleteMenuTooltip()
    {
        // Unlike the agreement path, this advances unconditionally: from ShowingMenuTooltip it
        // goes to Completed, and from another step it takes that step's normal transition.
        try
        {
            WriteSetting(KeyHasSeenNavigationTutorial, "true");
        }
        catch
        {
        }

        AdvanceToNextState();
    }

    /// <summary>
    /// Recomputes whether restricted-mode UI should be visible.
    /// This intentionally does not call a gateway function.
    /// </summary>
    public void RefreshGateState()
    {
        // Rereads the stored gate reason through AuthService, then recomputes the gate and
        // notifies listeners.
        HydrateGateReasonFromAuth();
        EvaluateAuthenticationGateState();
        RaiseStateChanged();
    }

    /// <summary>
    /// Clears gate-specific UI state after a successful authenticated gateway validation.
    /// </summary>
    public void MarkAuthenticatedThisSession()
    {
        try
        {
            // This flag makes the gate eligible on later sign-outs even if onboarding was never
            // completed.
            WriteSetting(KeyHasAuthenticatedWithAccountBefore, "true");
            WriteSetting(KeyAuthGateReason, string.Empty);
        }
        catch
        {
        }

        lock (_lock)
        {
            // The in-memory reason is reset even when the writes above failed.
            _currentAuthenticationGateReason = AuthenticationGateReason.None;
        }

        EvaluateAuthenticationGateState();
        RaiseStateChanged();
    }

    private void SubscribeToAuthState()
    {
        // Guarded by a plain flag with no lock.
        if (_isAuthStateSubscribed)
        {
            return;
        }

        AuthService.Instance.AuthStateChanged += AuthService_AuthStateChanged;
        _isAuthStateSubscribed = true;
    }

    private void AuthService_AuthStateChanged()
    {
        // Events that arrive before StartOnboardingAsync has finished are ignored.
        if (!_hasStarted)
        {
            return;
        }

        // Signing in on the account prompt advances the flow, which already evaluates the gate and
        // raises the event, so this returns early.
        if (CurrentState == OnboardingState.ShowingAccountPrompt &&
            AuthService.Instance.IsSignedInWithEmail)
        {
            AdvanceToNextState();
            return;
        }

        HydrateGateReasonFromAuth();
        EvaluateAuthenticationGateState();
        RaiseStateChanged();
    }

    /// <summary>Transitions to a new state, persisting to LocalSettings.</summary>
    private void EnterState(OnboardingState state)
    {
        lock (_lock)
        {
            _currentState = state;
            // Active means any step other than NotStarted and Completed.
            _isOnboardingActive = state != OnboardingState.NotStarted && state != OnboardingState.Completed;

            if (state == OnboardingState.ShowingFeatureTour)
            {
                _currentFeatureTourPage = 0;
            }

            // Active steps persist their name and Completed clears it; NotStarted leaves the
            // stored value as it is.
            if (_isOnboardingActive)
            {
                WriteInterruptedStateLocked(state);
            }
            else if (state == OnboardingState.Completed)
            {
                ClearInterruptedStateLocked();
            }
        }
    }

    private void ApplyCompletedState()
    {
        lock (_lock)
        {
            _currentState = OnboardingState.Completed;
            _isOnboardingActive = false;
            _currentFeatureTourPage = 0;
            ClearInterruptedStateLocked();
        }
    }

    private void CompleteOnboardingPersistently()
    {
        try
        {
            WriteSetting(KeyHasCompletedOnboarding, "true");
            WriteSetting(KeyHasLaunchedBefore, "true");

            // A null assembly version is stored as "0".
            var currentVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString() ?? "0";
            WriteSetting(KeyLastSeenAppVersion, currentVersion);
        }
        catch (Exception)
        {
            // Non-critical.
        }
    }

    private void HydrateGateReasonFromAuth()
    {
        // AuthService is called outside the lock, and only the parsed result is stored under it.
        var rawReason = AuthService.Instance.ReadAuthenticationGateReason();
        lock (_lock)
        {
            _currentAuthenticationGateReason = ParseGateReason(rawReason);
        }
    }

    private void EvaluateAuthenticationGateState()
    {
        lock (_lock)
        {
            // The gate is never shown during onboarding.
            if (_isOnboardingActive)
            {
                _isAuthenticationGateActive = false; // Never show alongside onboarding
                return;
            }

            // An email sign-in turns the gate off and clears any stored reason, both in memory and
            // in storage.
            if (AuthService.Instance.IsSignedInWithEmail)
            {
                _isAuthenticationGateActive = false;
                if (_currentAuthenticationGateReason != AuthenticationGateReason.None)
                {
                    _currentAuthenticationGateReason = AuthenticationGateReason.None;
                    try
                    {
                        WriteSetting(KeyAuthGateReason, string.Empty);
                    }
                    catch
                    {
                    }
                }
                return;
            }

            // Gate is shown only to users who already completed onboarding or previously used an account.
            var hasCompletedOnboarding = ReadBooleanSettingLocked(KeyHasCompletedOnboarding);
            var hasUsedAccountBefore = ReadBooleanSettingLocked(KeyHasAuthenticatedWithAccountBefore);
            var hasAnyReason = _currentAuthenticationGateReason != AuthenticationGateReason.None;
            _isAuthenticationGateActive = hasCompletedOnboarding || hasUsedAccountBefore || hasAnyReason;
        }
    }

    /// <summary>Raises the event on a background task.</summary>
    private void RaiseStateChangedAsync() =>
        Task.Run(RaiseStateChanged);

    /// <summary>Raises the event synchronously but catches subscriber exceptions.</summary>
    private void RaiseStateChanged()
    {
        // A throwing handler stops the remaining handlers in the invocation list, and its
        // exception is discarded.
        try { StateChanged?.Invoke(); }
        catch (Exception) { /* Swallow subscriber errors */ }
    }

    /// <summary>Persists the current interrupted state string (lock must be held).</summary>
    private void WriteInterruptedStateLocked(OnboardingState state)
    {
        try
        {
            // For example, ShowingFeatureTour is stored as "tour".
            WriteSetting(KeyOnboardingInterruptedAtState, StateName(state));
        }
        catch { /* Non-critical */ }
    }

    private void ClearInterruptedStateLocked()
    {
        try
        {
            // An empty value parses back to NotStarted, which StartOnboardingAsync treats as a
            // fresh start.
            WriteSetting(KeyOnboardingInterruptedAtState, string.Empty);
        }
        catch { /* Non-critical */ }
    }

    /// <summary>
    /// A missing key gives false; "TRUE" and "1" give true, and "yes" gives false.
    /// </summary>
    private bool ReadBooleanSettingLocked(string key)
    {
        var raw = ReadSetting(key);
        return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ||
               raw == "1";
    }

    private bool HasAcceptedUserAgreementLocked()
    {
        return ReadBooleanSettingLocked(KeyUserAgreement);
    }

    private bool HasSeenNavigationTutorialLocked()
    {
        return ReadBooleanSettingLocked(KeyHasSeenNavigationTutorial);
    }

    /// <summary>
    /// Differs from ReadBooleanSettingLocked only for a missing key, which returns defaultValue; a
    /// present empty string returns false.
    /// </summary>
    private bool ReadBooleanSetting(string key, bool defaultValue)
    {
        var raw = ReadSetting(key);
        if (raw == null) return defaultValue;
        return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) || raw == "1";
    }

    private static OnboardingState ParseStateName(string? raw)
    {
        // Accepts both the short names from StateName and the full enum names; anything
        // unrecognised becomes NotStarted.
        if (string.IsNullOrWhiteSpace(raw)) return OnboardingState.NotStarted;
        return raw.Trim() switch
        {
            "welcome" or nameof(OnboardingState.ShowingWelcome) => OnboardingState.ShowingWelcome,
            "tour" or nameof(OnboardingState.ShowingFeatureTour) => OnboardingState.ShowingFeatureTour,
            "accountPrompt" or nameof(OnboardingState.ShowingAccountPrompt) => OnboardingState.ShowingAccountPrompt,
            "userAgreement" or nameof(OnboardingState.ShowingUserAgreement) => OnboardingState.ShowingUserAgreement,
            "menuTooltip" or nameof(OnboardingState.ShowingMenuTooltip) => OnboardingState.ShowingMenuTooltip,
            "completed" or nameof(OnboardingState.Completed) => OnboardingState.Completed,
            _ => OnboardingState.NotStarted
        };
    }

    /// <summary>
    /// NotStarted maps to "notStarted", which ParseStateName sends back to NotStarted through its
    /// default arm.
    /// </summary>
    private static string StateName(OnboardingState state) =>
        state switch
        {
            OnboardingState.ShowingWelcome => "welcome",
            OnboardingState.ShowingFeatureTour => "tour",
            OnboardingState.ShowingAccountPrompt => "accountPrompt",
            OnboardingState.ShowingUserAgreement => "userAgreement",
            OnboardingState.ShowingMenuTooltip => "menuTooltip",
            OnboardingState.Completed => "completed",
            _ => "notStarted"
        };

    private static AuthenticationGateReason ParseGateReason(string? raw)
    {
        // Matching is case-sensitive after trimming, so "LoggedOut" yields None.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return AuthenticationGateReason.None;
        }

        return raw.Trim() switch
        {
            "accountDeleted" => AuthenticationGateReason.AccountDeleted,
            "loggedOut" => AuthenticationGateReason.LoggedOut,
            "deviceDeactivated" => AuthenticationGateReason.DeviceDeactivated,
            _ => AuthenticationGateReason.None
        };
    }

    // ════════════════════════════════════════════════════════════════
    // Storage abstraction — LocalSettings with JSON fallback for unpackaged builds
    // ════════════════════════════════════════════════════════════════

    private string? ReadSetting(string key)
    {
        // Once the flag is false, LocalSettings is skipped entirely, for example when the process
        // has no package identity.
        if (_useLocalSettings)
        {
            try
            {
                var rawValue = ApplicationData.Current.LocalSettings.Values;
                // A value stored as a non-string type is treated as missing.
                if (rawValue is { } dict &&
                    dict.TryGetValue(key, out var raw) &&
                    raw is string str)
                {
                    return str;
                }

                // A key missing from LocalSettings returns null without consulting the JSON file.
                return null;
            }
            catch
            {
                // Falls through to the JSON store for this same read.
                _useLocalSettings = false;
            }
        }

        // The whole file is reloaded and parsed on every read.
        return ReadJsonStore().TryGetValue(key, out var val) ? val : null;
    }

    private void WriteSetting(string key, string value)
    {
        if (_useLocalSettings)
        {
            try
            {
                // A null value is stored as an empty string.
                ApplicationData.Current.LocalSettings.Values[key] = value ?? string.Empty;
                return;
            }
            catch
            {
                _useLocalSettings = false;
            }
        }

        // Each write loads the current file, sets one key and rewrites the whole dictionary.
        var dict = ReadJsonStore();
        dict[key] = value ?? string.Empty;
        WriteJsonStore(dict);
    }

    /// <summary>
    /// A missing, empty or unparseable file gives an empty dictionary, so every key reads as
    /// absent.
    /// </summary>
    private static Dictionary<string, string> ReadJsonStore()
    {
        try
        {
            var path = GetUnpackagedFilePath();
            if (!File.Exists(path))
                return new Dictionary<string, string>();

            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return new Dictionary<string, string>();

            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private static void WriteJsonStore(Dictionary<string, string> dict)
    {
        try
        {
            var path = GetUnpackagedFilePath();
            // Creates the folder on first write; failures are dropped, so the setting is lost.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(dict));
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Resolves to a fixed folder and file name under the user's ApplicationData special folder.
    /// </summary>
    private static string GetUnpackagedFilePath()
    {
        var appDataFolder = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appDataFolder, UnpackagedFolderName, UnpackagedFileName);
    }
}
