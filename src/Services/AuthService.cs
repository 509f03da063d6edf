using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Normal callers use the single process-wide Instance; the internal constructor builds separate
/// instances with caller-supplied collaborators and settings.
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// Each endpoint property is recomputed on every access, so a change to
    /// FirebaseInitializer.AuthBaseUrl takes effect on the next request without rebuilding
    /// anything.
    /// </summary>
    private static string IdentitySignUpUrl => AuthUrl("https://identitytoolkit.googleapis.com/v1/accounts:signUp");
    private static string IdentitySignInUrl => AuthUrl("https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword");
    private static string IdentityLookupUrl => AuthUrl("https://identitytoolkit.googleapis.com/v1/accounts:lookup");
    private static string IdentityUpdateUrl => AuthUrl("https://identitytoolkit.googleapis.com/v1/accounts:update");
    private static string IdentityOobCodeUrl => AuthUrl("https://identitytoolkit.googleapis.com/v1/accounts:sendOobCode");
    /// <summary>
    /// The token endpoint is on a different host from the five account endpoints, but AuthUrl keeps
    /// only the path, so with an override origin all six calls go to that single origin.
    /// </summary>
    private static string IdentityRefreshTokenUrl => AuthUrl("https://securetoken.googleapis.com/v1/token");

    /// <summary>
    /// With FirebaseInitializer.AuthBaseUrl set (a loopback sign-in stand-in), the host part of a
    /// sign-in URL is replaced by that origin: ".../v1/accounts:signUp" or ".../v1/token".
    /// </summary>
    private static string AuthUrl(string url)
        => FirebaseInitializer.AuthBaseUrl is { } origin ? origin + new Uri(url).AbsolutePath : url;

    /// <summary>
    /// Storage names for the session; renaming one leaves values saved under the old name unread on
    /// existing installs, and ReadAllSettings repeats the same names for its LocalSettings path.
    /// </summary>
    private const string KeyIdToken = "firebaseIdToken";
    private const string KeyRefreshToken = "firebaseRefreshToken";
    private const string KeyUid = "firebaseUid";
    private const string KeyIdTokenExpiresAtUtc = "firebaseIdTokenExpiresAtUtc";
    private const string KeyEmail = "firebaseEmail";
    private const string KeyIsAnonymous = "firebaseIsAnonymous";
    private const string KeyEmailVerified = "firebaseEmailVerified";
    private const string KeyLastKnownAccountEmail = "lastKnownAccountEmail";
    private const string KeyLastKnownAccountUid = "lastKnownAccountUid";
    private const string KeyLastKnownAccountEmailVerified = "lastKnownAccountIsEmailVerified";
    private const string KeyHasAuthenticatedBefore = "hasAuthenticatedWithAccountBefore";
    /// <summary>
    /// Written by SetAuthenticationGateReason and cleared by SignOutAsync and
    /// SetAuthenticatedWithAccountBeforeFlag; ClearPersistedSession does not touch it, so the value
    /// set during DeleteAccountAsync survives that method's session wipe.
    /// </summary>
    private const string KeyAuthGateReason = "authenticationGateReason";
    // Which account last owned this PC's local study data. Recorded whenever local data
    // is claimed. Local-only: deliberately NOT part of ReadAllSettings()'s result.
    private const string KeyLocalDataOwnerUid = "localProgressOwnerUid";
    // Set once this PC's pre-v1 local data (which predates owner tracking) has been
    // deliberately claimed by an account — see AdoptLegacyLocalDataOwner.
    private const string KeyLocalDataOwnerAdopted = "localProgressOwnerAdoptedV1";

    /// <summary>
    /// Recorded as a PC's local data owner when this install predates owner tracking and
    /// there was no account record to attribute it to — see AdoptLegacyLocalDataOwner.
    /// </summary>
    internal const string PreviousAccountOwner = "previous-account";

    /// <summary>
    /// Used only when LocalSettings is unavailable: the whole settings dictionary becomes one
    /// encrypted file under the user's local application data folder. The entropy tag's bytes go to
    /// both Protect and Unprotect, for that file and for the token keys in LocalSettings, so the
    /// tag must stay the same for stored data to read back.
    /// </summary>
    private const string UnpackagedFolderName = "AFOQTPrep";
    private const string UnpackagedFileName = "auth_settings.dat";
    private const string UnpackagedEntropyTag = "AFOQTPrep.AuthService.SecureSettings.v1";

    /// <summary>
    /// In-memory copy of the session. HydratePersistedSession fills it at construction,
    /// ApplySignInResponse and the refresh commit change it, ClearPersistedSession resets it, and
    /// CommitSessionAsync writes it out.
    /// </summary>
    private string? _idToken;
    private string? _refreshToken;
    private string? _uid;
    private DateTime? _idTokenExpiresAtUtc;
    private string? _email;
    private bool _isEmailVerified;
    /// <summary>
    /// The last-known-account fields are set only for non-anonymous sign-ins that carry both an
    /// email and a uid, and they are wiped together with the rest of the session.
    /// </summary>
    private string? _lastKnownAccountEmail;
    private string? _lastKnownAccountUid;
    private bool _lastKnownAccountIsEmailVerified;

    /// <summary>
    /// Non-null only for instances from the internal constructor; then every read, write and remove
    /// goes to this dictionary, and neither LocalSettings nor the file is touched.
    /// </summary>
    private readonly IDictionary<string, string>? _injectedSettings;

    /// <summary>
    /// The first read runs the private constructor through the Lazy field at the end of the class;
    /// later reads return that same object.
    /// </summary>
    public static AuthService Instance
    {
        get
        {
            return Singleton.Value;
        }
    }

    internal static HttpClient CreateAuthHttpClient()
    {
        return new HttpClient(new HttpClientHandler
        {
            // Never follow redirects, so requests carrying credentials cannot move to another host.
            AllowAutoRedirect = false
        })
        {
            // A request that runs past 15 seconds is cancelled with an exception. The callers here
            // catch it and report failure: RefreshTokenAsync returns false, and
            // PostIdentityToolkitWithErrorAsync returns the exception message as the error.
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// <summary>
    /// Raised through Sessions.Notify rather than invoked directly; RaiseAuthStateChangedCore
    /// swallows exceptions thrown by handlers.
    /// </summary>
    public event Action? AuthStateChanged;


    /// <summary>
    /// The internal constructor replaces this client, the tracker, the scheduler and the clear
    /// delegate with its own arguments, so these initializers only matter for the singleton.
    /// </summary>
    private readonly HttpClient _httpClient = CreateAuthHttpClient();
    internal AccountSessionTracker Sessions { get; } = new();
    /// <summary>
    /// Serializes CommitSessionAsync, so two commits cannot interleave their key writes.
    /// </summary>
    private readonly SemaphoreSlim _persistenceLock = new(1, 1);
    /// <summary>
    /// Starts true, so an install with nothing stored reads as anonymous; HydratePersistedSession
    /// likewise treats a missing flag as anonymous.
    /// </summary>
    private bool _isAnonymous = true;
    /// <summary>
    /// Lets only one GetValidIdTokenAsync caller run a network refresh at a time; RefreshTokenAsync
    /// itself does not take it.
    /// </summary>
    private readonly SemaphoreSlim _tokenRefreshLock = new(1, 1);
    private readonly SessionWorkScheduler _sessionScheduler = new();
    /// <summary>
    /// For the singleton, clearing waits for sync to go idle and secures unrecorded run legs first
    /// (see ClearLocalAccountDataAfterSyncAsync); the internal constructor supplies its own
    /// delegate or a no-op.
    /// </summary>
    private readonly Func<Task> _clearLocalAccountData = ClearLocalAccountDataAfterSyncAsync;
    // Serializes local-data claim, release and account-scoped writes.
    private readonly SemaphoreSlim _localDataLock = new(1, 1);
    /// <summary>
    /// Set to false the first time ApplicationData.Current throws and never set back for this
    /// instance, so every later call goes straight to the encrypted file.
    /// </summary>
    private bool _useLocalSettings = true;

    /// <summary>
    /// Builds an instance wired to the supplied collaborators and restores the session from the
    /// supplied dictionary. Unlike the private constructor, it does not call Sessions.SetUser or
    /// AdoptLegacyLocalDataOwner. Without a clear delegate, clearing local data is a no-op that
    /// reports success, so claims never fail on a wipe.
    /// </summary>
    internal AuthService(
        AccountSessionTracker sessions,
        HttpClient client,
        IDictionary<string, string> settings,
        SessionWorkScheduler scheduler,
        Func<Task>? clearLocalAccountData = null)
    {
        Sessions = sessions;
        _injectedSettings = settings;
        _clearLocalAccountData = clearLocalAccountData ?? (() => Task.CompletedTask);
        _sessionScheduler = scheduler;
        _httpClient = client;
        HydratePersistedSession();
    }

    /// <summary>
    /// Order matters: the session has to be hydrated before SetUser receives _uid, and before
    /// AdoptLegacyLocalDataOwner checks IsSignedInWithEmail, which reads the restored fields.
    /// </summary>
    private AuthService()
    {
        try
        {
            HydratePersistedSession();
            Sessions.SetUser(_uid);
            AdoptLegacyLocalDataOwner();
        }
        catch (Exception)
        {
            // Keep singleton init fail-safe.
        }
    }

    /// <summary>
    /// Plain reads of the in-memory fields; they reflect the last sign-in response, refresh commit
    /// or hydration, not a fresh server check.
    /// </summary>
    public string? CurrentUid => _uid;
    public string? CurrentEmail => _email;
    public bool IsAnonymous => _isAnonymous;
    public bool IsEmailVerified => _isEmailVerified;

    /// <summary>
    /// True when a Firebase ID token exists on this device (anonymous or email-based session).
    /// </summary>
    public bool HasIdToken => !string.IsNullOrWhiteSpace(_idToken);
    public string? LastKnownAccountEmail => _lastKnownAccountEmail;
    public string? LastKnownAccountUid => _lastKnownAccountUid;
    public bool LastKnownAccountIsEmailVerified => _lastKnownAccountIsEmailVerified;
    public bool HasLastKnownAccountIdentity => !string.IsNullOrWhiteSpace(_lastKnownAccountEmail);
    /// <summary>
    /// All three conditions must hold: not anonymous, a non-blank uid and a non-blank email. An
    /// anonymous session that carries an email still reads false.
    /// </summary>
    public bool IsSignedInWithEmail => !_isAnonymous && !string.IsNullOrWhiteSpace(_uid) && !string.IsNullOrWhiteSpace(_email);

    /// <summary>
    /// With a stored token and uid it returns true after a refresh attempt whose outcome does not
    /// change the return value. Otherwise it calls signUp with no credentials, which creates an
    /// anonymous account. It applies the response under the entry snapshot, persists, raises the
    /// state event and returns true. A missing API key, a failed request or a changed session
    /// returns false, with no persistence and no event.
    /// </summary>
    public async Task<bool> SignInAnonymouslyIfNeededAsync()
    {
        // The snapshot is taken before any await, so a sign-in or sign-out that finishes during
        // the request makes ApplySignInResponse reject this response.
        var loginSession = Sessions.Capture();
        // Already have a valid session — ensure token is fresh and return.
        if (!string.IsNullOrWhiteSpace(_idToken) && !string.IsNullOrWhiteSpace(_uid))
        {
            await EnsureFreshTokenAsync().ConfigureAwait(false);
            ValidateProjectAlignmentFromToken(_idToken, "restore_session");
            return true;
        }

        string apiKey = FirebaseInitializer.FirebaseWebApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return false;
        }

        var payload = new { returnSecureToken = true };
        JsonElement? response = await PostIdentityToolkitAsync(IdentitySignUpUrl, apiKey, payload).ConfigureAwait(false);
        if (!response.HasValue)
        {
            return false;
        }

        // False here means the session changed while the request was in flight; the anonymous
        // account created on the server is not stored locally.
        if (!ApplySignInResponse(response.Value, isAnonymous: true, emailFromResponse: null, loginSession))
        {
            return false;
        }
        ValidateProjectAlignmentFromToken(_idToken, "anonymous_bootstrap");
        await PersistSessionAsync().ConfigureAwait(false);
        RaiseAuthStateChanged();
        return true;
    }

    /// <summary>
    /// With no refresh token, it returns the stored token unchanged, or null when forced. Otherwise
    /// a token is reused only when it expires more than 60 seconds from now. Example: expiry
    /// 10:05:00 and now 10:04:30 give 10:05:30, which is not earlier than the expiry, so a refresh
    /// runs. A missing expiry also forces a refresh. A failed refresh yields null, never the old
    /// token.
    /// </summary>
    public async Task<string?> GetValidIdTokenAsync(bool forceRefresh = false)
    {
        // Fast path: token still valid (or not refreshable) — no lock needed.
        if (string.IsNullOrWhiteSpace(_refreshToken))
        {
            return forceRefresh ? null : _idToken;
        }
        if (!forceRefresh && _idTokenExpiresAtUtc.HasValue && DateTime.UtcNow.AddSeconds(60) < _idTokenExpiresAtUtc.Value
            && !string.IsNullOrWhiteSpace(_idToken))
        {
            return _idToken;
        }

        // Only one concurrent caller should perform the network refresh.
        await _tokenRefreshLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-check inside the lock: another caller may have already refreshed the token.
            if (!forceRefresh && _idTokenExpiresAtUtc.HasValue && DateTime.UtcNow.AddSeconds(60) < _idTokenExpiresAtUtc.Value
                && !string.IsNullOrWhiteSpace(_idToken))
            {
                return _idToken;
            }

            // Runs while holding _tokenRefreshLock; direct calls to RefreshTokenAsync, such as the
            // one in EnsureFreshTokenAsync, do not wait on this lock.
            var refreshed = await RefreshTokenAsync().ConfigureAwait(false);
            return refreshed ? _idToken : null;
        }
        finally
        {
            _tokenRefreshLock.Release();
        }
    }

    /// <summary>
    /// Exchanges the refresh token for a new id token, sending both as form fields. Any non-success
    /// status, a missing id_token, a user_id different from the snapshot's uid, a changed session
    /// or any exception returns false, and state is left untouched. On success the id token is
    /// always replaced. The refresh token is replaced only by a non-blank value. The expiry changes
    /// only when expires_in parses to a positive integer; otherwise the previous expiry stays.
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        var session = Sessions.Capture();
        // For instances built through the internal constructor, a fixed literal key is used in
        // place of FirebaseInitializer's key, so this path does not depend on that configuration.
        string apiKey = _injectedSettings is null
            ? FirebaseInitializer.FirebaseWebApiKey
            : "synthetic-api-key";
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(_refreshToken))
        {
            return false;
        }

        FormUrlEncodedContent? payload = new(new KeyValuePair<string, string>[]
        {
            new("grant_type", "refresh_token"),
            new("refresh_token", _refreshToken)
        });

        using HttpRequestMessage request = new(HttpMethod.Post, IdentityRefreshTokenUrl + "?key=" + apiKey)
        {
            Content = payload
        };

        try
        {
            using HttpResponseMessage? response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            string? newIdToken = root.TryGetProperty("id_token", out JsonElement idTokenElement) ? idTokenElement.GetString() : null;
            string? newRefreshToken = root.TryGetProperty("refresh_token", out JsonElement refreshTokenElement) ? refreshTokenElement.GetString() : null;
            string? expiresInString = root.TryGetProperty("expires_in", out JsonElement expiresInElement) ? expiresInElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(newIdToken))
            {
                return false;
            }
            // A response without user_id is accepted. One naming a different uid is rejected, so a
            // refresh started for one account cannot load its token into another.
            if (root.TryGetProperty("user_id", out JsonElement refreshedUid)
                && refreshedUid.GetString() != session.Uid)
            {
                return false;
            }

            // Named checkpoint on the scheduler before the commit; CommitSessionAsync then runs
            // its own checkpoint with a different name.
            await _sessionScheduler.BeforeCommit("auth.refresh");
            // The assignments run inside CommitSessionAsync, so they apply and persist only while
            // the snapshot is still current, and the method returns the commit's result.
            return await CommitSessionAsync(session, () =>
            {
                _idToken = newIdToken;
                if (!string.IsNullOrWhiteSpace(newRefreshToken))
                {
                    _refreshToken = newRefreshToken;
                }

                if (int.TryParse(expiresInString, out int expiresInSeconds) && expiresInSeconds > 0)
                {
                    _idTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresInSeconds);
                }
                ValidateProjectAlignmentFromToken(_idToken, "refresh_token");
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the input locally before any network call: the trimmed email must look like an
    /// address, and the password must be at least 8 characters. Then it makes sure a session
    /// exists. From an anonymous session it first tries to link the email to the anonymous uid.
    /// Only the specific "verify the new email" rejection falls through to a plain signUp; every
    /// other link result, success or failure, is returned as is.
    /// </summary>
    public async Task<AuthActionResult> SignUpWithEmailPasswordAsync(string email, string password)
    {
        var loginSession = Sessions.Capture();
        string normalizedEmail = (email ?? string.Empty).Trim();
        if (!IsLikelyEmail(normalizedEmail))
        {
            return AuthActionResult.Fail("Enter a valid email address.", "invalid_email");
        }

        if (string.IsNullOrEmpty(password) || password.Length < 8)
        {
            return AuthActionResult.Fail("Password must be at least 8 characters.", "weak_password");
        }

        string apiKey = FirebaseInitializer.FirebaseWebApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return AuthActionResult.Fail("Sign-up is unavailable in this build. Set FIREBASE_WEB_API_KEY.", "missing_api_key");
        }

        // A session must exist for IsAnonymous to mean anything. If the current session is already
        // an email account, linking is skipped and a separate account is created through signUp.
        if (!await SignInAnonymouslyIfNeededAsync().ConfigureAwait(false))
        {
            return AuthActionResult.Fail("Unable to start authentication right now. Check your connection and try again.", "auth_not_ready");
        }

        if (IsAnonymous)
        {
            // Preserve anonymous UID by linking email/password to current account first.
            AuthActionResult linkResult = await LinkAnonymousToEmailAsync(normalizedEmail, password).ConfigureAwait(false);
            if (linkResult.IsSuccess)
            {
                return linkResult;
            }

            if (!ShouldFallbackToDirectSignUp(linkResult.ErrorCode))
            {
                return linkResult;
            }

            // Firebase rejects anonymous linking with OPERATION_NOT_ALLOWED when the
            // new email must be verified first. In that case, drop the anonymous
            // token and create a fresh account via signUp.
            ClearPersistedSession();
            // A new snapshot is taken after the clear, so the signUp response is checked against
            // the session that follows the wipe rather than the one just ended.
            loginSession = Sessions.Capture();
        }

        var payload = new { email = normalizedEmail, password, returnSecureToken = true };
        var firebase = await PostIdentityToolkitWithErrorAsync(IdentitySignUpUrl, apiKey, payload).ConfigureAwait(false);
        JsonElement? response = firebase.Response;
        if (!response.HasValue)
        {
            return MapIdentityError(firebase.Error, "Sign-up failed. Try again.");
        }

        // The server account may already exist when this fails; only the local session is left
        // unchanged.
        if (!ApplySignInResponse(response.Value, isAnonymous: false, emailFromResponse: normalizedEmail, loginSession))
        {
            return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
        }
        ValidateProjectAlignmentFromToken(_idToken, "sign_up");

        return await CompletePostEmailAuthSetupAsync("Account created successfully.").ConfigureAwait(false);
    }

    /// <summary>
    /// Same shape as sign-up without the linking step: only a non-empty password is required. The
    /// signInWithPassword response replaces whatever session was current, including an anonymous
    /// one, as long as the snapshot still matches.
    /// </summary>
    public async Task<AuthActionResult> SignInWithEmailPasswordAsync(string email, string password)
    {
        var loginSession = Sessions.Capture();
        string normalizedEmail = (email ?? string.Empty).Trim();
        if (!IsLikelyEmail(normalizedEmail))
        {
            return AuthActionResult.Fail("Enter a valid email address.", "invalid_email");
        }

        if (string.IsNullOrEmpty(password))
        {
            return AuthActionResult.Fail("Enter your password.", "missing_password");
        }

        string apiKey = FirebaseInitializer.FirebaseWebApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return AuthActionResult.Fail("Sign-in is unavailable in this build. Set FIREBASE_WEB_API_KEY.", "missing_api_key");
        }

        var payload = new { email = normalizedEmail, password, returnSecureToken = true };
        var firebase = await PostIdentityToolkitWithErrorAsync(IdentitySignInUrl, apiKey, payload).ConfigureAwait(false);
        JsonElement? response = firebase.Response;
        if (!response.HasValue)
        {
            return MapIdentityError(firebase.Error, "Sign-in failed. Try again.");
        }

        if (!ApplySignInResponse(response.Value, isAnonymous: false, emailFromResponse: normalizedEmail, loginSession))
        {
            return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
        }
        ValidateProjectAlignmentFromToken(_idToken, "sign_in");

        return await CompletePostEmailAuthSetupAsync("Signed in successfully.").ConfigureAwait(false);
    }

    /// <summary>
    /// Goes through the functions gateway without an auth token rather than an identity endpoint,
    /// so it works while signed out. The success text does not say whether an account exists for
    /// the address.
    /// </summary>
    public async Task<AuthActionResult> SendPasswordResetEmailAsync(string email)
    {
        string normalizedEmail = (email ?? string.Empty).Trim();
        if (!IsLikelyEmail(normalizedEmail))
        {
            return AuthActionResult.Fail("Enter a valid email address.", "invalid_email");
        }

        var payload = new Dictionary<string, object?>
        {
            ["email"] = normalizedEmail
        };

        var response = await WindowsFunctionsGatewayService.Instance.PostAsync(
            "sendPasswordResetEmail",
            payload,
            includeAuthToken: false).ConfigureAwait(false);
        if (response.IsSuccess)
        {
            return AuthActionResult.Success("If an AFOQT account exists for that email, we'll send a reset link.");
        }

        return AuthActionResult.Fail(response.ErrorMessage ?? "Unable to send reset email. Try again later.", response.ErrorCode);
    }

    /// <summary>
    /// Requires an email session and sends the request with the auth token and no payload; gateway
    /// errors pass through with their own message and code.
    /// </summary>
    public async Task<AuthActionResult> SendAccountVerificationEmailAsync()
    {
        if (!IsSignedInWithEmail)
        {
            return AuthActionResult.Fail("Please sign in to verify your email.", "not_signed_in");
        }

        var response = await WindowsFunctionsGatewayService.Instance.PostAsync(
            "sendAccountVerificationEmail",
            null,
            includeAuthToken: true).ConfigureAwait(false);
        if (response.IsSuccess)
        {
            return AuthActionResult.Success("Check your inbox and spam folder for the verification link.");
        }

        return AuthActionResult.Fail(response.ErrorMessage ?? "Unable to send verification email. Try again later.", response.ErrorCode);
    }

    /// <summary>
    /// Looks up the account by its id token and copies emailVerified into both the current and the
    /// last-known flags. Only a JSON true counts, so a missing or non-boolean field sets both to
    /// false. A reply for a different uid, or a session change before the commit, returns
    /// account_session_changed. An empty or missing users array returns lookup_failed.
    /// </summary>
    public async Task<AuthActionResult> RefreshEmailVerificationStatusAsync(bool forceTokenRefresh = false, bool raiseStateChanged = true)
    {
        var profileSession = Sessions.Capture();
        string apiKey = FirebaseInitializer.FirebaseWebApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return AuthActionResult.Fail("Verification check unavailable.", "missing_api_key");
        }

        // With forceTokenRefresh true and no refresh token, GetValidIdTokenAsync returns null, so
        // this fails with missing_id_token instead of using the cached token.
        string? idToken = await GetValidIdTokenAsync(forceTokenRefresh).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
        {
            return AuthActionResult.Fail("Sign in to refresh verification status.", "missing_id_token");
        }

        var payload = new
        {
            idToken
        };

        var firebase = await PostIdentityToolkitWithErrorAsync(IdentityLookupUrl, apiKey, payload).ConfigureAwait(false);
        JsonElement? response = firebase.Response;
        if (!response.HasValue)
        {
            return MapIdentityError(firebase.Error, "Verification check failed.");
        }

        if (response.Value.TryGetProperty("users", out JsonElement users)
            && users.ValueKind == JsonValueKind.Array
            && users.GetArrayLength() > 0)
        {
            JsonElement user = users[0];
            if (user.TryGetProperty("localId", out JsonElement lookedUpUid)
                && lookedUpUid.GetString() != profileSession.Uid)
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }
            bool verified = user.TryGetProperty("emailVerified", out JsonElement verifiedElement)
                && verifiedElement.ValueKind == JsonValueKind.True;
            if (!await CommitSessionAsync(profileSession, () =>
            {
                _isEmailVerified = verified;
                _lastKnownAccountIsEmailVerified = verified;
            }).ConfigureAwait(false))
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }
            if (raiseStateChanged)
            {
                RaiseAuthStateChanged();
            }
            // Success carries an empty message; CompletePostEmailAuthSetupAsync ignores this
            // result and only relies on the committed flags.
            return AuthActionResult.Success("");
        }

        return AuthActionResult.Fail("Could not look up verification status.", "lookup_failed");
    }

    /// <summary>
    /// Clears the session first, guarded by the snapshot, so a sign-in that completes meanwhile is
    /// not wiped. The following steps use the departing snapshot, so progress sync and entitlement
    /// reset target the account being left. Local data is released before the anonymous sign-in, so
    /// the next session cannot pick up the previous owner's rows. If the anonymous sign-in fails,
    /// the user is still signed out.
    /// </summary>
    public async Task<AuthActionResult> SignOutAsync()
    {
        AccountSessionTracker.Snapshot departing = Sessions.Capture();
        if (!Sessions.ApplyIfCurrent(departing, ClearPersistedSession))
        {
            return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
        }

        // Stop listener for the departing account and release its local data before
        // anonymous fallback starts the next session.
        try { DeviceManagementService.Instance.StopDeactivationListener(); } catch { }
        try { ProgressSyncManager.Instance.OnSignOut(departing); } catch { }
        // If the wipe fails (sync not idle, or legs not secured), the owner record stays, so the
        // next ClaimLocalDataAsync for a different uid tries the clear again.
        await ReleaseLocalDataAsync().ConfigureAwait(false);
        RemoveSetting(KeyAuthGateReason);
        // Drop the departing account's entitlement before the auth-state event.
        try { EntitlementService.Instance.ResetToFreeAccess(departing); } catch { }
        RaiseAuthStateChanged();

        bool signedInAnonymously = await SignInAnonymouslyIfNeededAsync().ConfigureAwait(false);
        return signedInAnonymously
            ? AuthActionResult.Success("Signed out successfully.")
            : AuthActionResult.Fail("Signed out, but anonymous fallback is unavailable while offline.", "anonymous_signin_failed");
    }

    /// <summary>
    /// Forces a token refresh first, so a session whose refresh token no longer works fails here
    /// before anything is sent. Local cleanup begins only after the gateway reports success, and
    /// every cleanup step afterwards is best-effort.
    /// </summary>
    public async Task<AuthActionResult> DeleteAccountAsync()
    {
        if (!IsSignedInWithEmail)
        {
            return AuthActionResult.Fail("Please sign in to delete your account.", "not_signed_in");
        }

        string? idToken = await GetValidIdTokenAsync(forceRefresh: true).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
        {
            return AuthActionResult.Fail("Unable to verify your account right now. Please sign in again.", "missing_id_token");
        }

        // Capture the account being deleted before any further await, so a newer
        // sign-in cannot redirect the cleanup below.
        string deletedUid = _uid!;
        AccountSessionTracker.Snapshot departing = Sessions.Capture();
        // The payload is built from the current fields before the gateway await, together with
        // this device's id.
        var payload = new Dictionary<string, object?>
        {
            ["uid"] = _uid,
            ["email"] = _email,
            ["deviceId"] = DeviceManagementService.Instance.CurrentDeviceId,
        };
        var response = await WindowsFunctionsGatewayService.Instance.PostAsync(
            "deleteUserAccount",
            payload,
            includeAuthToken: true).ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            return AuthActionResult.Fail(response.ErrorMessage ?? "Unable to delete account. Try again later.", response.ErrorCode);
        }

        // Cleared without a snapshot check, unlike SignOutAsync, because the server-side deletion
        // has already succeeded at this point.
        ClearPersistedSession();
        try { ProgressSyncManager.Instance.OnSignOut(departing); } catch { }
        // Discard the deleted account's unrecorded TBAS runs before its local files are
        // removed, so they can never upload into the next account.
        if (!string.IsNullOrWhiteSpace(deletedUid))
        {
            // Uses the uid captured earlier, since ClearPersistedSession has already set _uid to
            // null.
            TBASRun.TbasRunHost.DiscardUnrecordedOfOwner(deletedUid);
        }
        // The order is: discard the uid's unrecorded runs, release local data and clear progress,
        // then call TbasRunHost.DeleteOwner and the run-data DeleteOwner for that uid.
        await ClearLocalProgressForDeletedAccountAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(deletedUid))
        {
            TBASRun.TbasRunHost.DeleteOwner(deletedUid);
        }
        // Best-effort: a failed per-run delete must not read as a failed account deletion.
        if (!string.IsNullOrWhiteSpace(deletedUid)
            && !FullAfoqtRunDataService.Instance.DeleteOwner(deletedUid))
        {
            // The logging task is not awaited, so deletion continues without waiting for the
            // report to send.
            _ = ErrorReportingService.Instance.LogFeedbackAsync(
                "Full AFOQT: the deleted account's run files could not be fully removed on this PC.",
                new Dictionary<string, object?> { ["owner_uid"] = deletedUid });
        }

        try { DeviceManagementService.Instance.StopDeactivationListener(); } catch { }
        // Written after the session wipe and kept by it, because ClearPersistedSession does not
        // remove the gate-reason key; here ResetToFreeAccess is called without a snapshot.
        SetAuthenticationGateReason("accountDeleted");
        try { EntitlementService.Instance.ResetToFreeAccess(); } catch { }
        RaiseAuthStateChanged();

        bool signedInAnonymously = await SignInAnonymouslyIfNeededAsync().ConfigureAwait(false);
        return signedInAnonymously
            ? AuthActionResult.Success("Your account has been deleted.")
            : AuthActionResult.Fail("Account was deleted, but anonymous fallback is unavailable while offline.", "anonymous_signin_failed");
    }

    /// <summary>
    /// After a Firebase account signs in but the device row cannot be written (limit, cooldown, no connectivity),
    /// drop the account session so the app does not stay signed in locally with a stray backend row.
    /// Restores an anonymous session when possible.
    /// </summary>
    public Task RollBackSessionAfterBlockedDeviceRegistrationAsync()
        => RollBackSessionAfterBlockedDeviceRegistrationAsync(Sessions.Capture());

    /// <summary>
    /// Does nothing when the snapshot is stale, so a rollback from an older sign-in cannot end a
    /// newer session. Unlike SignOutAsync, it neither releases local data nor notifies progress
    /// sync before restoring an anonymous session.
    /// </summary>
    private async Task RollBackSessionAfterBlockedDeviceRegistrationAsync(AccountSessionTracker.Snapshot departing)
    {
        if (!Sessions.ApplyIfCurrent(departing, ClearPersistedSession))
        {
            return;
        }

        try { DeviceManagementService.Instance.StopDeactivationListener(); } catch { }
        try { EntitlementService.Instance.ResetToFreeAccess(departing); } catch { }
        RaiseAuthStateChanged();

        await SignInAnonymouslyIfNeededAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The reset runs inside Sessions.End, so ending the tracked session and wiping fields and
    /// stored keys happen as one step. The gate reason, the has-authenticated flag and both
    /// local-data owner keys are left in place.
    /// </summary>
    public void ClearPersistedSession()
    {
        Sessions.End(() =>
        {
            _idToken = null;
            _refreshToken = null;
            _uid = null;
            _idTokenExpiresAtUtc = null;
            _email = null;
            _isAnonymous = true;
            _isEmailVerified = false;
            _lastKnownAccountEmail = null;
            _lastKnownAccountUid = null;
            _lastKnownAccountIsEmailVerified = false;

            RemoveSetting(KeyIdToken);
            RemoveSetting(KeyRefreshToken);
            RemoveSetting(KeyUid);
            RemoveSetting(KeyIdTokenExpiresAtUtc);
            RemoveSetting(KeyEmail);
            RemoveSetting(KeyIsAnonymous);
            RemoveSetting(KeyEmailVerified);
            RemoveSetting(KeyLastKnownAccountEmail);
            RemoveSetting(KeyLastKnownAccountUid);
            RemoveSetting(KeyLastKnownAccountEmailVerified);
        });
    }

    /// <summary>
    /// Null or whitespace removes the reason; any other value is stored trimmed. The state event is
    /// raised either way, and any exception, including one from the write, is swallowed.
    /// </summary>
    public void SetAuthenticationGateReason(string? reason)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                RemoveSetting(KeyAuthGateReason);
            }
            else
            {
                WriteSetting(KeyAuthGateReason, reason.Trim());
            }

            RaiseAuthStateChanged();
        }
        catch (Exception)
        {
        }
    }

    public string? ReadAuthenticationGateReason()
    {
        try
        {
            return ReadSetting(KeyAuthGateReason);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only a stored "true" in any letter case counts; a missing value or a read error gives false.
    /// </summary>
    public bool ReadHasAuthenticatedWithAccountBeforeFlag()
    {
        try
        {
            string? raw = ReadSetting(KeyHasAuthenticatedBefore);
            return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recording an account sign-in also clears any pending gate reason, such as the
    /// "accountDeleted" value set by DeleteAccountAsync.
    /// </summary>
    public void SetAuthenticatedWithAccountBeforeFlag()
    {
        try
        {
            WriteSetting(KeyHasAuthenticatedBefore, "true");
            RemoveSetting(KeyAuthGateReason);
        }
        catch (Exception)
        {
            // Keep auth UX fail-safe: this is a local-access hint only.
        }
    }

    /// <summary>
    /// Runs after an email sign-in, sign-up or link has been applied. Steps: verification lookup,
    /// has-authenticated flag, persistence, user document, entitlement, device registration,
    /// progress sync. The snapshot is rechecked after each await, and a mismatch stops the sequence
    /// with account_session_changed. The state event is raised once, at the end of each successful
    /// branch.
    /// </summary>
    private async Task<AuthActionResult> CompletePostEmailAuthSetupAsync(string successMessage)
    {
        var setupSession = Sessions.Capture();
        // The result is ignored: a failed lookup leaves _isEmailVerified false as
        // ApplySignInResponse set it, and the event is held back until setup finishes.
        await RefreshEmailVerificationStatusAsync(forceTokenRefresh: false, raiseStateChanged: false).ConfigureAwait(false);
        if (!Sessions.IsCurrent(setupSession))
        {
            return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
        }
        SetAuthenticatedWithAccountBeforeFlag();
        await PersistSessionAsync().ConfigureAwait(false);
        if (!Sessions.IsCurrent(setupSession))
        {
            return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
        }

        // Create (or update) the user document before entitlement and device registration.
        await EnsureUserDocumentForCurrentSessionAsync().ConfigureAwait(false);
        if (!Sessions.IsCurrent(setupSession))
        {
            return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
        }

        // Refresh entitlement for the signed-in account.
        await EntitlementService.Instance.RefreshEntitlementAsync().ConfigureAwait(false);
        if (!Sessions.IsCurrent(setupSession))
        {
            return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
        }

        DeviceManagementService.DeviceOperationResult deviceRegistration;
        try
        {
            deviceRegistration = await DeviceManagementService.Instance.RegisterDeviceAsync().ConfigureAwait(false);
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }
        }
        catch (Exception)
        {
            // Registration threw: sync still starts, and the sign-in is reported as success with a
            // note appended to the message.
            await StartProgressSyncAsync(setupSession).ConfigureAwait(false);
            RaiseAuthStateChanged();
            return AuthActionResult.Success(successMessage + " Device registration could not be confirmed right now.");
        }

        if (!deviceRegistration.IsSuccess)
        {
            // Only these two codes undo the sign-in. Any other registration failure keeps the
            // session and is reported as success, with the server's message or a fallback
            // appended.
            if (string.Equals(deviceRegistration.ErrorCode, "device_limit_reached", StringComparison.Ordinal)
                || string.Equals(deviceRegistration.ErrorCode, "device_cooldown_active", StringComparison.Ordinal))
            {
                await RollBackSessionAfterBlockedDeviceRegistrationAsync(setupSession).ConfigureAwait(false);
                return AuthActionResult.Fail(
                    deviceRegistration.UserMessage ?? "Device registration failed. Please try again.",
                    deviceRegistration.ErrorCode);
            }

            // Keep listening for deactivation even when registration was not confirmed.
            await DeviceManagementService.Instance.StartDeactivationListenerAsync().ConfigureAwait(false);
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }
            await StartProgressSyncAsync(setupSession).ConfigureAwait(false);
            RaiseAuthStateChanged();
            string fallback = deviceRegistration.UserMessage ?? "Device registration could not be confirmed right now.";
            return AuthActionResult.Success(successMessage + " " + fallback);
        }

        await StartProgressSyncAsync(setupSession).ConfigureAwait(false);
        RaiseAuthStateChanged();
        return AuthActionResult.Success(successMessage);
    }

    /// <summary>
    /// Sends the anonymous id token with the new email and password to accounts:update, which keeps
    /// the anonymous uid. For the fallback case it returns a failure whose ErrorCode is the raw
    /// identity error text, so SignUpWithEmailPasswordAsync can test it again with
    /// ShouldFallbackToDirectSignUp. Other errors go through MapIdentityError.
    /// </summary>
    private async Task<AuthActionResult> LinkAnonymousToEmailAsync(string email, string password)
    {
        var loginSession = Sessions.Capture();
        string? idToken = await GetValidIdTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
        {
            return AuthActionResult.Fail("Unable to prepare account linking right now. Please try again.", "missing_id_token");
        }

        string apiKey = FirebaseInitializer.FirebaseWebApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return AuthActionResult.Fail("Sign-up is unavailable in this build. Set FIREBASE_WEB_API_KEY.", "missing_api_key");
        }

        var payload = new { idToken, email, password, returnSecureToken = true };
        var firebase = await PostIdentityToolkitWithErrorAsync(IdentityUpdateUrl, apiKey, payload).ConfigureAwait(false);
        JsonElement? response = firebase.Response;
        if (!response.HasValue)
        {
            if (ShouldFallbackToDirectSignUp(firebase.Error))
            {
                return AuthActionResult.Fail("Anonymous account linking was blocked by Firebase policy; falling back to direct account creation.", firebase.Error);
            }
            return MapIdentityError(firebase.Error, "Unable to link this account right now. Please try again.");
        }

        if (!ApplySignInResponse(response.Value, isAnonymous: false, emailFromResponse: email, loginSession))
        {
            return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
        }
        ValidateProjectAlignmentFromToken(_idToken, "link_anonymous");

        return await CompletePostEmailAuthSetupAsync("Account created successfully.").ConfigureAwait(false);
    }

    /// <summary>
    /// Both fragments must be present after upper-casing the whole message. OPERATION_NOT_ALLOWED
    /// on its own does not qualify; LinkAnonymousToEmailAsync then maps it to
    /// operation_not_allowed.
    /// </summary>
    private static bool ShouldFallbackToDirectSignUp(string? firebaseError)
    {
        string normalized = (firebaseError ?? string.Empty).ToUpperInvariant();
        return normalized.Contains("OPERATION_NOT_ALLOWED", StringComparison.Ordinal)
               && normalized.Contains("VERIFY THE NEW EMAIL BEFORE CHANGING EMAIL", StringComparison.Ordinal);
    }

    /// <summary>
    /// Align Firestore user doc with Auth (signupProvider provider vs anonymous) and createdAt.
    /// </summary>
    private async Task EnsureUserDocumentForCurrentSessionAsync()
    {
        try
        {
            await UserDocumentService.Instance.InitializeUserAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Non-fatal; sync/entitlement refresh can retry on a later launch.
        }
    }

    /// <summary>
    /// Uses a wider margin than GetValidIdTokenAsync: it refreshes when under two minutes remain or
    /// no expiry is known, does nothing without a refresh token, and discards the refresh result.
    /// </summary>
    private async Task EnsureFreshTokenAsync()
    {
        if (string.IsNullOrWhiteSpace(_refreshToken))
        {
            return;
        }

        if (_idTokenExpiresAtUtc.HasValue && DateTime.UtcNow.AddMinutes(2) < _idTokenExpiresAtUtc.Value)
        {
            return;
        }

        await RefreshTokenAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Applies a signUp, signInWithPassword or update response, only while the snapshot is current,
    /// inside Sessions.BeginUser. Returns the ApplyIfCurrent result, so false means nothing was
    /// applied.
    /// </summary>
    private bool ApplySignInResponse(JsonElement root, bool isAnonymous, string? emailFromResponse,
        AccountSessionTracker.Snapshot expectedSession)
    {
        return Sessions.ApplyIfCurrent(expectedSession, () =>
        {
            // The uid passed to BeginUser is read the same way as _uid below: localId from the
            // response when present, otherwise the current uid.
            Sessions.BeginUser(
                root.TryGetProperty("localId", out JsonElement uidElement) ? uidElement.GetString() : _uid,
                () =>
            {
            // A missing idToken or refreshToken field sets the stored value to null rather than
            // keeping the old one.
            _idToken = root.TryGetProperty("idToken", out JsonElement tokenElement) ? tokenElement.GetString() : null;
            _refreshToken = root.TryGetProperty("refreshToken", out JsonElement refreshElement) ? refreshElement.GetString() : null;
            string? expiresInString = root.TryGetProperty("expiresIn", out JsonElement expiresInElement) ? expiresInElement.GetString() : null;

            _uid = root.TryGetProperty("localId", out JsonElement uidResult) ? uidResult.GetString() : _uid;

            // The server's email is used only when it is a JSON string; otherwise the caller's
            // email is used, which is null for an anonymous sign-in.
            _email = root.TryGetProperty("email", out JsonElement emailElement) && emailElement.ValueKind == JsonValueKind.String
                ? emailElement.GetString()
                : emailFromResponse;

            _isAnonymous = isAnonymous;
            // Verification is always reset here; CompletePostEmailAuthSetupAsync looks it up again
            // afterwards.
            _isEmailVerified = false;

            // expiresIn arrives as a string of seconds: "3600" gives now plus one hour, and a
            // missing, zero, negative or unparsable value gives the 45-minute fallback.
            if (int.TryParse(expiresInString, out int seconds) && seconds > 0)
            {
                _idTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(seconds);
            }
            else
            {
                // Safety fallback if expires_in is unavailable.
                _idTokenExpiresAtUtc = DateTime.UtcNow.AddMinutes(45);
            }

            // Captures the last-known account only for email sign-ins, with the verification flag
            // still false at this point.
            if (!isAnonymous && !string.IsNullOrWhiteSpace(_email) && !string.IsNullOrWhiteSpace(_uid))
            {
                _lastKnownAccountEmail = _email;
                _lastKnownAccountUid = _uid;
                _lastKnownAccountIsEmailVerified = _isEmailVerified;
            }
            });
        });
    }

    /// <summary>
    /// Convenience wrapper that keeps the parsed body and drops the error text.
    /// </summary>
    private async Task<JsonElement?> PostIdentityToolkitAsync(string endpoint, string apiKey, object payload)
    {
        return (await PostIdentityToolkitWithErrorAsync(endpoint, apiKey, payload).ConfigureAwait(false)).Response;
    }

    /// <summary>
    /// Posts the payload as JSON with the key in the query string. Three outcomes: the parsed body
    /// with a null error on a success status; a null body with error.message, or the raw body, on
    /// other statuses; and a null body with the exception message on any throw, including a timeout
    /// or a success body that is not valid JSON.
    /// </summary>
    private async Task<(JsonElement? Response, string? Error)> PostIdentityToolkitWithErrorAsync(string endpoint, string apiKey, object payload)
    {
        try
        {
            string jsonPayload = JsonSerializer.Serialize(payload);
            using HttpRequestMessage request = new(HttpMethod.Post, endpoint + "?key=" + apiKey);
            request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            using HttpResponseMessage? response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string? error = null;
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(body);
                    JsonElement root = doc.RootElement;
                    if (root.TryGetProperty("error", out JsonElement errorElement)
                        && errorElement.TryGetProperty("message", out JsonElement messageElement)
                        && messageElement.ValueKind == JsonValueKind.String)
                    {
                        error = messageElement.GetString();
                    }
                }
                catch
                {
                    // ignore parse errors and return the raw body below
                }

                return (null, error ?? body);
            }

            using JsonDocument successDoc = JsonDocument.Parse(body);
            JsonElement successRoot = successDoc.RootElement;
            // Clone detaches the element from successDoc, which is disposed when the method
            // returns; without it, callers would read from a disposed document.
            return (successRoot.Clone(), null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Checks substrings in a fixed order, case-sensitively, and returns the first match. For
    /// example, "WEAK_PASSWORD : Password should be at least 6 characters" maps to weak_password.
    /// An unmatched code returns the caller's default message with the raw text as ErrorCode; a
    /// blank code returns the default with no ErrorCode.
    /// </summary>
    private static AuthActionResult MapIdentityError(string? errorCode, string defaultMessage)
    {
        if (string.IsNullOrWhiteSpace(errorCode))
        {
            return AuthActionResult.Fail(defaultMessage);
        }

        string normalized = errorCode;
        if (normalized.Contains("EMAIL_NOT_FOUND"))
        {
            return AuthActionResult.Fail("No AFOQT account exists for that email. Create a free account to continue.", "email_not_found");
        }
        if (normalized.Contains("INVALID_PASSWORD"))
        {
            return AuthActionResult.Fail("Incorrect password. Try again or reset your password.", "invalid_password");
        }
        if (normalized.Contains("INVALID_LOGIN_CREDENTIALS"))
        {
            return AuthActionResult.Fail("The email or password is incorrect. Try again, reset your password, or create a free account.", "invalid_credentials");
        }
        if (normalized.Contains("EMAIL_EXISTS"))
        {
            return AuthActionResult.Fail("An AFOQT account already exists for this email. Sign in instead, or reset your password.", "email_exists");
        }
        if (normalized.Contains("USER_DISABLED"))
        {
            return AuthActionResult.Fail("This account has been disabled. Contact support.", "user_disabled");
        }
        if (normalized.Contains("OPERATION_NOT_ALLOWED"))
        {
            return AuthActionResult.Fail("This sign-in method is currently disabled. Try again later.", "operation_not_allowed");
        }
        if (normalized.Contains("TOO_MANY_ATTEMPTS_TRY_LATER"))
        {
            return AuthActionResult.Fail("Too many attempts. Please wait a few minutes and try again.", "too_many_attempts");
        }
        if (normalized.Contains("WEAK_PASSWORD"))
        {
            return AuthActionResult.Fail("Password must be at least 8 characters.", "weak_password");
        }
        if (normalized.Contains("INVALID_EMAIL"))
        {
            return AuthActionResult.Fail("Enter a valid email address.", "invalid_email");
        }

        return AuthActionResult.Fail(defaultMessage, errorCode);
    }


    /// <summary>
    /// Compares JWT audience (project id) against the packaged Firebase project id.
    /// </summary>
    private static void ValidateProjectAlignmentFromToken(string? idToken, string operation)
    {
        try
        {
            // Returns early when the token's project id or the configured one is blank; every
            // exception is swallowed, so a malformed token never interrupts sign-in or refresh.
            string? tokenProjectId = TryReadProjectIdFromIdToken(idToken);
            if (string.IsNullOrWhiteSpace(tokenProjectId))
            {
                return;
            }

            string configuredProjectId = FirebaseInitializer.ProjectId;
            if (string.IsNullOrWhiteSpace(configuredProjectId))
            {
                return;
            }

            string normalizedToken = tokenProjectId.Trim();
            string normalizedConfigured = configuredProjectId.Trim();
            _ = string.Equals(normalizedToken, normalizedConfigured, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reads the JWT payload, the second dot-separated part. It prefers aud and otherwise uses the
    /// text after the last slash of iss. Returns null for a blank token, fewer than two parts,
    /// invalid Base64 or JSON, or when neither claim yields a value.
    /// </summary>
    private static string? TryReadProjectIdFromIdToken(string? idToken)
    {
        if (string.IsNullOrWhiteSpace(idToken))
        {
            return null;
        }

        string[] parts = idToken.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            // JWT parts use the URL-safe Base64 alphabet without padding, so '-' and '_' are
            // mapped back to '+' and '/' before decoding.
            string payload = parts[1]
                .Replace('-', '+')
                .Replace('_', '/');
            // Restores the padding that was stripped: a length of 10 leaves remainder 2 and gets
            // two '=' for 12 characters, while a multiple of 4 is left as is. A remainder of 1
            // gets three '='; FromBase64String then throws, and the catch below returns null.
            int remainder = payload.Length % 4;
            if (remainder > 0)
            {
                payload = payload.PadRight(payload.Length + (4 - remainder), '=');
            }

            byte[] payloadBytes = Convert.FromBase64String(payload);
            using JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("aud", out JsonElement audElement) && audElement.ValueKind == JsonValueKind.String)
            {
                string? aud = audElement.GetString();
                if (!string.IsNullOrWhiteSpace(aud))
                {
                    return aud.Trim();
                }
            }

            if (root.TryGetProperty("iss", out JsonElement issElement) && issElement.ValueKind == JsonValueKind.String)
            {
                string? iss = issElement.GetString();
                if (!string.IsNullOrWhiteSpace(iss))
                {
                    // Takes the segment after the last slash: "x/proj" yields "proj". A trailing
                    // slash puts slash at Length-1 and is skipped, and a missing slash gives -1.
                    int slash = iss.LastIndexOf('/');
                    if (slash >= 0 && slash < iss.Length - 1)
                    {
                        return iss[(slash + 1)..].Trim();
                    }
                }
            }
        }
        catch
        {
            // Best-effort diagnostics only; never surface token internals.
        }

        return null;
    }

    private static bool IsLikelyEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            return Regex.IsMatch(value, @"^[^\s@]+@[^\s@]+\.[^\s@]+$");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Delivery goes through Sessions.Notify, which receives the core method as its callback.
    /// </summary>
    private void RaiseAuthStateChanged()
    {
        Sessions.Notify(RaiseAuthStateChangedCore);
    }

    private void RaiseAuthStateChangedCore()
    {
        try
        {
            AuthStateChanged?.Invoke();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only these two keys go through ProtectedTokenSettings in LocalSettings; every other key is
    /// stored there as a plain string.
    /// </summary>
    private static bool IsTokenSetting(string key) =>
        key == KeyIdToken || key == KeyRefreshToken;

    /// <summary>
    /// Builds a new wrapper around the given collection on each call, with Protect and Unprotect
    /// bound to the same entropy bytes as the file store.
    /// </summary>
    private static ProtectedTokenSettings ProtectedTokens(
        IDictionary<string, object> values)
    {
        byte[] entropy = Encoding.UTF8.GetBytes(UnpackagedEntropyTag);
        return new(values,
            bytes => UserDataProtection.Protect(bytes, entropy),
            bytes => UserDataProtection.Unprotect(bytes, entropy));
    }

    /// <summary>
    /// Restores the in-memory fields from ReadAllSettings. An empty result leaves the defaults:
    /// anonymous with no token. Missing keys become null or false, except IsAnonymous, which is
    /// true unless the stored text is "false" in any case. A token stored as an empty string, which
    /// is how CommitSessionAsync saves null, comes back empty, and HasIdToken treats that as no
    /// token.
    /// </summary>
    private void HydratePersistedSession()
    {
        Dictionary<string, string> values = ReadAllSettings();
        if (values.Count == 0)
        {
            return;
        }

        _idToken = values.TryGetValue(KeyIdToken, out string? idToken) ? idToken : null;
        _refreshToken = values.TryGetValue(KeyRefreshToken, out string? refreshToken) ? refreshToken : null;
        _uid = values.TryGetValue(KeyUid, out string? uid) ? uid : null;
        _email = values.TryGetValue(KeyEmail, out string? email) ? email : null;
        _isAnonymous = !values.TryGetValue(KeyIsAnonymous, out string? anonymousRaw) || !string.Equals(anonymousRaw, "false", StringComparison.OrdinalIgnoreCase);
        _isEmailVerified = values.TryGetValue(KeyEmailVerified, out string? verifiedRaw) && string.Equals(verifiedRaw, "true", StringComparison.OrdinalIgnoreCase);
        // CommitSessionAsync writes the round-trip "O" format, and these styles parse it to UTC.
        // An empty or unparsable value leaves the expiry null, which the freshness checks treat as
        // needing a refresh.
        if (values.TryGetValue(KeyIdTokenExpiresAtUtc, out string? expiryRaw)
            && DateTime.TryParse(expiryRaw, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime expiryUtc))
        {
            _idTokenExpiresAtUtc = expiryUtc.ToUniversalTime();
        }

        _lastKnownAccountEmail = values.TryGetValue(KeyLastKnownAccountEmail, out string? lastKnownEmail) ? lastKnownEmail : null;
        _lastKnownAccountUid = values.TryGetValue(KeyLastKnownAccountUid, out string? lastKnownUid) ? lastKnownUid : null;
        _lastKnownAccountIsEmailVerified = values.TryGetValue(KeyLastKnownAccountEmailVerified, out string? lastKnownVerifiedRaw)
                                          && string.Equals(lastKnownVerifiedRaw, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Persists the current fields with a no-op update; a stale snapshot makes the commit return
    /// false, which this Task drops.
    /// </summary>
    private Task PersistSessionAsync()
        => CommitSessionAsync(Sessions.Capture(), () => { });

    /// <summary>
    /// Applies the update and persists the session, but only while the captured
    /// session is still the current one.
    /// </summary>
    internal async Task<bool> CommitSessionAsync(
        AccountSessionTracker.Snapshot session,
        Action update)
    {
        // The scheduler checkpoint runs before the lock is taken, so waiting on it never holds
        // _persistenceLock.
        await _sessionScheduler.BeforeCommit("auth.persistence");
        await _persistenceLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Token, uid and expiry keys are written as empty strings when null, while email and
            // last-known keys are removed. The last-known verification flag is kept only alongside
            // a last-known email.
            return Sessions.ApplyIfCurrent(session, () =>
            {
                update();
                WriteSetting(KeyIdToken, _idToken ?? string.Empty);
                WriteSetting(KeyRefreshToken, _refreshToken ?? string.Empty);
                WriteSetting(KeyUid, _uid ?? string.Empty);
                if (string.IsNullOrWhiteSpace(_email)) RemoveSetting(KeyEmail); else WriteSetting(KeyEmail, _email);
                WriteSetting(KeyIsAnonymous, _isAnonymous ? "true" : "false");
                WriteSetting(KeyEmailVerified, _isEmailVerified ? "true" : "false");
                WriteSetting(KeyIdTokenExpiresAtUtc, _idTokenExpiresAtUtc?.ToString("O") ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(_lastKnownAccountEmail)) WriteSetting(KeyLastKnownAccountEmail, _lastKnownAccountEmail); else RemoveSetting(KeyLastKnownAccountEmail);
                if (!string.IsNullOrWhiteSpace(_lastKnownAccountUid)) WriteSetting(KeyLastKnownAccountUid, _lastKnownAccountUid); else RemoveSetting(KeyLastKnownAccountUid);
                if (!string.IsNullOrWhiteSpace(_lastKnownAccountEmail)) WriteSetting(KeyLastKnownAccountEmailVerified, _lastKnownAccountIsEmailVerified ? "true" : "false"); else RemoveSetting(KeyLastKnownAccountEmailVerified);
            });
        }
        finally
        {
            _persistenceLock.Release();
        }
    }

    /// <summary>
    /// Reads from the first available store: the injected dictionary, then LocalSettings (token
    /// keys through the protected wrapper, any non-string value read as null), then the file.
    /// </summary>
    private string? ReadSetting(string key)
    {
        if (_injectedSettings is not null)
        {
            return _injectedSettings.TryGetValue(key, out string? injectedValue) ? injectedValue : null;
        }

        if (_useLocalSettings)
        {
            try
            {
                Windows.Foundation.Collections.IPropertySet? settings =
                    Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                if (IsTokenSetting(key))
                {
                    return ProtectedTokens(settings).Read(key);
                }

                return settings is not null &&
                    settings.TryGetValue(key, out object? value) && value is string text
                    ? text
                    : null;
            }
            catch
            {
                // Unpackaged app (F5): ApplicationData.Current throws — use file settings.
                _useLocalSettings = false;
            }
        }

        // Reached only after LocalSettings has failed on this call or an earlier one; each single
        // read decrypts and parses the whole file.
        return ReadAllSettings().TryGetValue(key, out string? fileValue) ? fileValue : null;
    }

    /// <summary>
    /// Uses the same store order as ReadSetting. In the file fallback, each write reads and
    /// decrypts the whole file, changes one entry, then encrypts and rewrites it.
    /// </summary>
    private void WriteSetting(string key, string value)
    {
        if (_injectedSettings is not null)
        {
            _injectedSettings[key] = value;
            return;
        }

        if (_useLocalSettings)
        {
            IDictionary<string, object>? settings = null;
            try
            {
                settings = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
            }
            catch
            {
                // Only fetching the collection is guarded; an exception from the protected write
                // or the plain assignment below reaches the caller.
                _useLocalSettings = false;
            }

            if (settings is not null)
            {
                if (IsTokenSetting(key))
                {
                    ProtectedTokens(settings).Write(key, value);
                }
                else
                {
                    settings[key] = value;
                }
                return;
            }
        }

        Dictionary<string, string> all = ReadAllSettings();
        all[key] = value ?? string.Empty;
        WriteAllSettings(all);
    }

    /// <summary>
    /// In the file fallback the file is rewritten only when the key was present, and removing the
    /// last remaining key deletes the file through WriteAllSettings.
    /// </summary>
    private void RemoveSetting(string key)
    {
        if (_injectedSettings is not null)
        {
            _injectedSettings.Remove(key);
            return;
        }

        if (_useLocalSettings)
        {
            try
            {
                var settings = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                if (IsTokenSetting(key))
                {
                    ProtectedTokens(settings).Remove(key);
                }
                else
                {
                    settings.Remove(key);
                }
                return;
            }
            catch
            {
                _useLocalSettings = false;
            }
        }

        Dictionary<string, string> all = ReadAllSettings();
        if (all.Remove(key))
        {
            WriteAllSettings(all);
        }
    }

    /// <summary>
    /// Returns a new dictionary in every case, so callers can change it without affecting the
    /// store. Any failure in the file path (decryption, JSON or I/O) yields an empty dictionary,
    /// which HydratePersistedSession treats as no stored session.
    /// </summary>
    private Dictionary<string, string> ReadAllSettings()
    {
        if (_injectedSettings is not null)
        {
            return new Dictionary<string, string>(_injectedSettings);
        }

        if (_useLocalSettings)
        {
            try
            {
                Windows.Foundation.Collections.IPropertySet? localSettings =
                    Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                if (localSettings is null)
                {
                    return new Dictionary<string, string>();
                }
                var all = new Dictionary<string, string>();
                // Enumerate the known auth keys only, not every LocalSettings entry.
                foreach (string key in new[] { KeyIdToken, KeyRefreshToken, KeyUid,
                    KeyIdTokenExpiresAtUtc, KeyEmail, KeyIsAnonymous, KeyEmailVerified,
                    KeyLastKnownAccountEmail, KeyLastKnownAccountUid,
                    KeyLastKnownAccountEmailVerified, KeyHasAuthenticatedBefore,
                    KeyAuthGateReason })
                {
                    if (IsTokenSetting(key))
                    {
                        string? text = ProtectedTokens(localSettings).Read(key);
                        if (text is not null)
                        {
                            all[key] = text;
                        }
                    }
                    else if (localSettings.TryGetValue(key, out object? value) &&
                        value is string text)
                    {
                        all[key] = text;
                    }
                }
                return all;
            }
            catch
            {
                _useLocalSettings = false;
            }
        }

        try
        {
            string path = GetUnpackagedSettingsFilePath();
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>();
            }

            byte[] encrypted = File.ReadAllBytes(path);
            byte[] entropy = Encoding.UTF8.GetBytes(UnpackagedEntropyTag);
            byte[] raw = UserDataProtection.Unprotect(encrypted, entropy);
            string json = Encoding.UTF8.GetString(raw);

            // A JSON literal null deserializes to null and becomes an empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch (Exception)
        {
            return new Dictionary<string, string>();
        }
    }

    private void WriteAllSettings(Dictionary<string, string> dict)
    {
        try
        {
            string path = GetUnpackagedSettingsFilePath();
            // An empty dictionary deletes the file instead of writing an encrypted empty object,
            // so no file remains once the last key is removed.
            if (dict.Count == 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }

            string directory = Path.GetDirectoryName(path)!;
            // Creates the app folder on the first write; CreateDirectory does nothing when it
            // already exists.
            Directory.CreateDirectory(directory);

            string json = JsonSerializer.Serialize(dict);
            byte[] plaintext = Encoding.UTF8.GetBytes(json);
            byte[] entropy = Encoding.UTF8.GetBytes(UnpackagedEntropyTag);
            byte[] encrypted = UserDataProtection.Protect(plaintext, entropy);

            // WriteAllBytes replaces the whole file. Failures at any step are swallowed, so after
            // a failed write the disk can lag behind the in-memory session.
            File.WriteAllBytes(path, encrypted);
        }
        catch (Exception)
        {
            // Unpackaged fallback is best effort only.
        }
    }

    private static string GetUnpackagedSettingsFilePath()
    {
        // Uses the per-user local, non-roaming application data folder.
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, UnpackagedFolderName, UnpackagedFileName);
    }


    /// <summary>
    /// Sync starts only after this session owns the local data; when the claim fails, sync is not
    /// started for this session.
    /// </summary>
    private async Task StartProgressSyncAsync(AccountSessionTracker.Snapshot session)
    {
        if (!await ClaimLocalDataAsync(session).ConfigureAwait(false))
        {
            return;
        }

        ProgressSyncManager.Instance.OnSignInAsync(session.Uid, session);
    }

    /// <summary>
    /// Takes a snapshot of whatever session is current at the time of the call and runs the same
    /// claim-then-sync path.
    /// </summary>
    public Task StartProgressSyncForRestoredSessionAsync()
        => StartProgressSyncAsync(Sessions.Capture());

    /// <summary>
    /// Claim this device's local study data for the current account. If it still
    /// carries another account's owner record it belongs to that other account and is
    /// cleared first, so a later sign-in can never push it into the new account's
    /// Firestore.
    ///
    /// Returns false when removing the other account's data failed — in that case
    /// this PC's data could NOT be made safe to sync, so sync is withheld entirely
    /// rather than risk pushing the other account's progress under the new account.
    /// </summary>
    internal async Task<bool> ClaimLocalDataAsync(AccountSessionTracker.Snapshot session)
    {
        string uid = session.Uid!;
        // A blank uid returns false before the lock is taken, so nothing is cleared or recorded.
        if (string.IsNullOrWhiteSpace(uid))
        {
            return false;
        }
        await _localDataLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked after waiting for the lock, because a release or another claim may have
            // changed the session while it was held.
            if (!Sessions.IsCurrent(session))
            {
                return false;
            }

            string? owner = ReadSetting(KeyLocalDataOwnerUid);
            // Three cases. The "previous-account" marker from legacy adoption never equals a real
            // uid, so the first account to claim clears that data. A matching owner keeps its
            // data. No owner record means the uid is recorded without clearing anything.
            bool hasForeignData = !string.IsNullOrWhiteSpace(owner)
                && !string.Equals(owner, uid, StringComparison.Ordinal);
            if (hasForeignData && !await ClearLocalAccountDataAsync().ConfigureAwait(false))
            {
                return false;
            }

            // If the session changed during the clear, nothing is written and false is returned,
            // so sync stays off for that snapshot.
            return Sessions.ApplyIfCurrent(session,
                () => WriteSetting(KeyLocalDataOwnerUid, uid));
        }
        finally
        {
            _localDataLock.Release();
        }
    }

    /// <summary>
    /// Every local account-data write enters here. It revalidates the exact owner
    /// under the same lock used by claim/release, so an account-scoped
    /// progress computed during one session cannot commit into a later one.
    /// </summary>
    internal async Task<bool> WriteLocalDataAsync(
        AccountSessionTracker.Snapshot owner,
        Func<Task<bool>> write)
    {
        // The write delegate is never invoked when the owner snapshot is stale; otherwise its
        // result is returned. It runs while holding _localDataLock, a non-reentrant SemaphoreSlim,
        // so calling ClaimLocalDataAsync, ReleaseLocalDataAsync or this method from inside it
        // would wait forever.
        await _localDataLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return Sessions.IsCurrent(owner) && await write().ConfigureAwait(false);
        }
        finally
        {
            _localDataLock.Release();
        }
    }

    /// <summary>Drop this device's local study data and forget its recorded owner.</summary>
    internal async Task ReleaseLocalDataAsync()
    {
        // The owner record is removed only after a successful wipe; if the wipe fails, both the
        // data and its owner stay for the next attempt.
        await _localDataLock.WaitAsync().ConfigureAwait(false);
        try
        {
            bool cleared = await ClearLocalAccountDataAsync().ConfigureAwait(false);
            if (cleared)
            {
                RemoveSetting(KeyLocalDataOwnerUid);
            }
        }
        finally
        {
            _localDataLock.Release();
        }
    }

    /// <summary>
    /// Legacy adoption of this PC's pre-v1 local data. Data written before owner
    /// tracking existed has no owner record; the signed-in email account is treated
    /// as its owner. If there is no such account but an account has signed in here
    /// before, it is recorded as a previous-account owner so the first new account
    /// still clears it. Runs once per install.
    /// </summary>
    internal void AdoptLegacyLocalDataOwner()
    {
        try
        {
            // Once the flag reads exactly "true", nothing here runs again, and an existing owner
            // record is never replaced by this method.
            if (string.Equals(ReadSetting(KeyLocalDataOwnerAdopted), "true", StringComparison.Ordinal))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(ReadSetting(KeyLocalDataOwnerUid)))
            {
                // IsSignedInWithEmail reflects the hydrated session. Without an email session, the
                // has-authenticated flag earns the "previous-account" marker. A device with
                // neither records no owner but is still marked as adopted.
                if (IsSignedInWithEmail && !string.IsNullOrWhiteSpace(_uid))
                {
                    WriteSetting(KeyLocalDataOwnerUid, _uid!);
                }
                else if (ReadHasAuthenticatedWithAccountBeforeFlag())
                {
                    WriteSetting(KeyLocalDataOwnerUid, PreviousAccountOwner);
                }
            }

            WriteSetting(KeyLocalDataOwnerAdopted, "true");
        }
        catch (Exception)
        {
            // Best-effort; the flag is retried on the next launch.
        }
    }

    /// <summary>
    /// Remove every piece of account-scoped data stored on this device. Returns
    /// false instead of throwing so the caller can decide what an unsafe device
    /// means.
    /// </summary>
    private async Task<bool> ClearLocalAccountDataAsync()
    {
        // Any exception from the clear delegate, including the timeout and I/O exceptions thrown
        // by ClearLocalAccountDataAfterSyncAsync, becomes false.
        try
        {
            await _clearLocalAccountData().ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Each failed precondition throws instead of returning, so ClearLocalAccountDataAsync reports
    /// false and LocalAccountDataService.ClearAsync is never reached.
    /// </summary>
    private static async Task ClearLocalAccountDataAfterSyncAsync()
    {
        // Wait a bounded time for an in-flight sync to finish before wiping.
        if (!await ProgressSyncManager.Instance.WaitForSyncIdleAsync(TimeSpan.FromSeconds(15))
                .ConfigureAwait(false))
        {
            // Better to keep the local rows until the next release attempt than
            // remove data still being written.
            throw new TimeoutException("progress sync still running");
        }
        // Unrecorded TBAS legs must be secured before the local data is cleared.
        if (!await TBASRun.TbasRunHost.SecureUnrecordedLegsBeforeClearAsync(null).ConfigureAwait(false))
        {
            // An uncommitted leg still needs its local file; keep the local rows
            // until the next attempt.
            throw new IOException("a saved Full TBAS leg is not kept on disk yet");
        }

        // Reached only after sync went idle within 15 seconds and every unrecorded leg was
        // secured.
        await LocalAccountDataService.ClearAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Remove all locally cached study data after a confirmed account deletion.
    /// </summary>
    private async Task ClearLocalProgressForDeletedAccountAsync()
    {
        // Releases and clears local data through the shared lock first, then clears account
        // progress, then deletes the database file; failures in the last two are swallowed.
        await ReleaseLocalDataAsync().ConfigureAwait(false);

        try
        {
            await UserProgressService.Instance.ClearAllProgressForAccountDeletionAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        try
        {
            // Errors are swallowed, so account deletion still reports its server-side success.
            await DatabaseService.Instance.DeleteDatabaseFileForDebugAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Lazy in its default thread-safety mode runs the private constructor once, even when Instance
    /// is first read from several threads at once.
    /// </summary>
    private static readonly Lazy<AuthService> Singleton = new(() => new AuthService());

    /// <summary>
    /// Immutable outcome of each public auth action; the private constructor means instances come
    /// only from Success and Fail.
    /// </summary>
    public sealed class AuthActionResult
    {
        public bool IsSuccess { get; }
        public string? UserMessage { get; }
        public string? ErrorCode { get; }

        private AuthActionResult(bool isSuccess, string? userMessage, string? errorCode)
        {
            IsSuccess = isSuccess;
            UserMessage = userMessage;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Success always has a null ErrorCode; the message defaults to empty, which
        /// RefreshEmailVerificationStatusAsync also passes.
        /// </summary>
        public static AuthActionResult Success(string? userMessage = "") =>
            new(true, userMessage, null);

        /// <summary>
        /// The code is optional, and MapIdentityError omits it when the identity error text is
        /// blank.
        /// </summary>
        public static AuthActionResult Fail(string userMessage, string? errorCode = null) =>
            new(false, userMessage, errorCode);
    }
}
