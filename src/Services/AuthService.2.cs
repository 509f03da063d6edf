/*
 * Manages the app's Firebase Authentication session through the Identity Toolkit and Secure Token
 * REST endpoints. It covers bootstrapping an anonymous user, email sign-up, sign-in and
 * anonymous-to-email linking, ID token refresh, email verification lookup, sign-out and account
 * deletion. Session values live in private fields of one shared instance and are mirrored to one
 * of three stores, tried in this order: an injected dictionary, the packaged app's local settings,
 * or a per-user DPAPI-encrypted file. Updates that follow a network call are guarded by an
 * AccountSessionTracker snapshot taken beforehand, so a sign-in or sign-out that happens in
 * between makes the update a no-op. After an email sign-in, CompletePostEmailAuthSetupAsync runs
 * verification, persistence, user document setup, entitlement refresh and device registration in
 * that order, rechecking the snapshot after each await.
 */
using AFOQTTBASPrep.Firebase;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AFOQTTBASPrep.Services
{
    public sealed class AuthService
    {
        /// <summary>
        /// Lazy in its default thread-safety mode builds the instance once, on the first read of
        /// Instance. The private constructor then loads any persisted session. The internal test
        /// constructor does not go through this field.
        /// </summary>
        private static readonly Lazy<AuthService> Singleton = new Lazy<AuthService>(() => new AuthService());

        /// <summary>
        /// The five Identity Toolkit endpoints take camelCase JSON bodies with the key as a query
        /// parameter. The refresh endpoint below takes a form-encoded body instead, and it answers
        /// in snake_case, so RefreshTokenAsync parses different field names than
        /// ApplySignInResponse does.
        /// </summary>
        private const string IdentitySignUpUrl = "https://identitytoolkit.googleapis.com/v1/accounts:signUp";
        private const string IdentitySignInUrl = "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword";
        private const string IdentityLookupUrl = "https://identitytoolkit.googleapis.com/v1/accounts:lookup";
        private const string IdentityUpdateUrl = "https://identitytoolkit.googleapis.com/v1/accounts:update";
        private const string IdentityOobCodeUrl = "https://identitytoolkit.googleapis.com/v1/accounts:sendOobCode";
        private const string IdentityRefreshTokenUrl = "https://securetoken.googleapis.com/v1/token";
        /// <summary>
        /// KeyIdToken and KeyRefreshToken are the only keys routed through ProtectedTokenSettings,
        /// as IsTokenSetting shows; the rest are plain strings in local settings.
        /// ClearPersistedSession removes the session keys but not KeyHasAuthenticatedBefore or
        /// KeyAuthGateReason, so those two outlive sign-out and deletion.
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
        private const string KeyAuthGateReason = "authenticationGateReason";
        /// <summary>
        /// The folder and file name locate the fallback settings file under the user's local
        /// application data folder. The entropy tag is UTF-8 encoded and passed to DPAPI both for
        /// that file and for the protected token values, so values written under one tag fail to
        /// unprotect under another.
        /// </summary>
        private const string UnpackagedFolderName = "AFOQTPrep";
        private const string UnpackagedFileName = "auth_settings.dat";
        private const string UnpackagedEntropyTag = "AFOQTPrep.AuthService.SecureSettings.v1";

        /// <summary>
        /// Immutable outcome of the public account actions. ErrorCode is null on success. On
        /// failure it holds one of three things: a snake_case code set in this class, a code passed
        /// through from the functions gateway, or the raw identity-service text when
        /// MapIdentityError recognizes nothing.
        /// </summary>
        public sealed class AuthActionResult
        {
            public bool IsSuccess { get; }
            public string UserMessage { get; }
            public string ErrorCode { get; }

            private AuthActionResult(bool isSuccess, string userMessage, string errorCode)
            {
                IsSuccess = isSuccess;
                UserMessage = userMessage;
                ErrorCode = errorCode;
            }

            public static AuthActionResult Success(string userMessage = "")
            {
                return new AuthActionResult(true, userMessage, null);
            }

            /// <summary>
            /// errorCode may be null, as MapIdentityError produces for a blank error text.
            /// </summary>
            public static AuthActionResult Fail(string userMessage, string errorCode = null)
            {
                return new AuthActionResult(false, userMessage, errorCode);
            }
        }

        /// <summary>
        /// Callers share this one instance and its session fields, locks and event.
        /// </summary>
        public static AuthService Instance => Singleton.Value;

        /// <summary>
        /// Redirects are not followed, so a redirect reply shows up as a non-success status. Each
        /// request is capped at 15 seconds. A timeout surfaces as an exception, which both HTTP
        /// paths in this class catch and report as a failed call.
        /// </summary>
        internal static HttpClient CreateAuthHttpClient()
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;
            HttpClient client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(15);
            return client;
        }

        /// <summary>
        /// One client is reused for every identity and token request made by the instance.
        /// </summary>
        private readonly HttpClient _httpClient = CreateAuthHttpClient();
        /// <summary>
        /// _persistenceLock serializes CommitSessionAsync so two commits never interleave their
        /// writes. _tokenRefreshLock lets only one GetValidIdTokenAsync caller at a time reach
        /// RefreshTokenAsync.
        /// </summary>
        private readonly SemaphoreSlim _persistenceLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _tokenRefreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Snapshots from Sessions.Capture are handed back later to ApplyIfCurrent or IsCurrent.
        /// The code treats a false answer as a changed account session and abandons the operation
        /// instead of writing.
        /// </summary>
        internal AccountSessionTracker Sessions { get; } = new AccountSessionTracker();
        /// <summary>
        /// Raised only through RaiseAuthStateChanged, which passes the call to Sessions.Notify.
        /// </summary>
        public event Action AuthStateChanged;

        /// <summary>
        /// These fields back the public properties. CommitSessionAsync is the only place that
        /// writes the session keys from them, ClearPersistedSession resets them, and
        /// HydratePersistedSession fills them at construction.
        /// </summary>
        private string _idToken;
        private string _refreshToken;
        private string _uid;
        private DateTime? _idTokenExpiresAtUtc;
        private string _email;
        /// <summary>
        /// Starts true, so an instance with nothing stored reports an anonymous state rather than a
        /// signed-in one.
        /// </summary>
        private bool _isAnonymous = true;
        private bool _isEmailVerified;
        /// <summary>
        /// Remembers the most recent email account. ApplySignInResponse sets these only for
        /// non-anonymous sign-ins, so a later anonymous bootstrap leaves them in place, while
        /// ClearPersistedSession wipes them.
        /// </summary>
        private string _lastKnownAccountEmail;
        private string _lastKnownAccountUid;
        private bool _lastKnownAccountIsEmailVerified;
        /// <summary>
        /// Non-null only when the test constructor supplied it. Every settings read, write and
        /// removal then targets this dictionary, and RefreshTokenAsync sends a literal key string
        /// instead of FirebaseWebApiKey.
        /// </summary>
        private readonly IDictionary<string, string> _injectedSettings;
        /// <summary>
        /// BeforeCommit is awaited with a label ahead of each commit; the test constructor can
        /// substitute another scheduler.
        /// </summary>
        private readonly SessionWorkScheduler _sessionScheduler = new SessionWorkScheduler();

        public string CurrentUid => _uid;
        public string CurrentEmail => _email;
        public bool IsAnonymous => _isAnonymous;
        public bool IsEmailVerified => _isEmailVerified;
        /// <summary>
        /// Checks presence only; the token may already be expired.
        /// </summary>
        public bool HasIdToken => !string.IsNullOrWhiteSpace(_idToken);
        public string LastKnownAccountEmail => _lastKnownAccountEmail;
        public string LastKnownAccountUid => _lastKnownAccountUid;
        public bool LastKnownAccountIsEmailVerified => _lastKnownAccountIsEmailVerified;
        /// <summary>
        /// Depends on the email alone; the last-known uid may still be null.
        /// </summary>
        public bool HasLastKnownAccountIdentity => !string.IsNullOrWhiteSpace(_lastKnownAccountEmail);
        /// <summary>
        /// Requires all three: a non-anonymous flag, a uid and an email. DeleteAccountAsync and
        /// SendAccountVerificationEmailAsync use it as their entry gate.
        /// </summary>
        public bool IsSignedInWithEmail => !_isAnonymous && !string.IsNullOrWhiteSpace(_uid) && !string.IsNullOrWhiteSpace(_email);

        /// <summary>
        /// Starts true and turns false the first time any local settings access throws. From then
        /// on this instance uses the encrypted file and never retries local settings.
        /// </summary>
        private bool _useLocalSettings = true;

        // Test seam: uses the supplied session tracker, HttpClient, settings store and scheduler
        // instead of the singleton's own.
        internal AuthService(AccountSessionTracker sessions, HttpClient client, IDictionary<string, string> settings, SessionWorkScheduler scheduler)
        {
            // Unlike the private constructor, this one does not call Sessions.SetUser. It also
            // lets exceptions from HydratePersistedSession reach the caller.
            Sessions = sessions;
            _injectedSettings = settings;
            _sessionScheduler = scheduler;
            _httpClient = client;
            HydratePersistedSession();
        }

        private AuthService()
        {
            try
            {
                // Reads the store first and then tells the tracker which uid is current, which is
                // null when nothing is stored. The catch matters because a Lazy in this mode
                // caches a constructor exception and rethrows it on every read of Instance.
                HydratePersistedSession();
                Sessions.SetUser(_uid);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"AuthService startup failure (non-fatal): {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true whenever a token and uid are already held, even if the refresh inside
        /// EnsureFreshTokenAsync fails. Only the bootstrap path can return false, for one of three
        /// reasons: a missing API key, a failed call, or a session change between capture and
        /// apply.
        /// </summary>
        public async Task<bool> SignInAnonymouslyIfNeededAsync()
        {
            // Captured before any await, so the anonymous response is applied only if no other
            // sign-in or sign-out changed the session while the request was in flight.
            AccountSessionTracker.Snapshot loginSession = Sessions.Capture();
            if (!string.IsNullOrWhiteSpace(_idToken) && !string.IsNullOrWhiteSpace(_uid))
            {
                await EnsureFreshTokenAsync().ConfigureAwait(false);
                ValidateProjectAlignmentFromToken(_idToken, "restore_session");
                return true;
            }

            // No request is made without a configured key; offline callers get false here or from
            // the failed call below.
            string apiKey = FirebaseInitializer.FirebaseWebApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return false;
            }

            // Posting to signUp with no email or password creates a new anonymous user. The reply
            // carries idToken, refreshToken, expiresIn and localId.
            JsonElement? root = await PostIdentityToolkitAsync(
                IdentitySignUpUrl,
                apiKey,
                new
                {
                    returnSecureToken = true
                }).ConfigureAwait(false);

            if (!root.HasValue)
            {
                return false;
            }

            // ApplySignInResponse only updates memory; PersistSessionAsync below writes it, and
            // the event is raised last, after the write.
            if (!ApplySignInResponse(root.Value, true, null, loginSession))
            {
                return false;
            }

            ValidateProjectAlignmentFromToken(_idToken, "anonymous_bootstrap");
            await PersistSessionAsync().ConfigureAwait(false);
            RaiseAuthStateChanged();
            return true;
        }

        /// <summary>
        /// Returns a token valid for at least 60 more seconds, refreshing when needed. Without a
        /// refresh token nothing can be refreshed, so the cached token is returned as is, possibly
        /// null or stale, or null when a refresh was forced. Example: with expiry 100 s away the
        /// test is now+60 &lt; now+100, so the cached token is returned; with expiry 50 s away the
        /// test fails and a refresh runs.
        /// </summary>
        public async Task<string> GetValidIdTokenAsync(bool forceRefresh = false)
        {
            if (string.IsNullOrWhiteSpace(_refreshToken))
            {
                return forceRefresh ? null : _idToken;
            }

            if (!forceRefresh && _idTokenExpiresAtUtc.HasValue &&
                DateTime.UtcNow.AddSeconds(60) < _idTokenExpiresAtUtc.Value &&
                !string.IsNullOrWhiteSpace(_idToken))
            {
                return _idToken;
            }

            // Double-checked under the lock. Callers queued behind an in-progress refresh find the
            // new expiry on the second check and return its token without another network call. A
            // missing expiry always leads to a refresh.
            await _tokenRefreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!forceRefresh && _idTokenExpiresAtUtc.HasValue &&
                    DateTime.UtcNow.AddSeconds(60) < _idTokenExpiresAtUtc.Value &&
                    !string.IsNullOrWhiteSpace(_idToken))
                {
                    return _idToken;
                }

                // Any refresh failure becomes null here: a network error, a rejected token, a uid
                // mismatch or a session change. Callers must treat null as having no usable token.
                return await RefreshTokenAsync().ConfigureAwait(false) ? _idToken : null;
            }
            finally
            {
                _tokenRefreshLock.Release();
            }
        }

        /// <summary>
        /// Exchanges the refresh token for a new ID token and returns false, rather than throwing,
        /// on any failure. On success the new values are applied and written through
        /// CommitSessionAsync, and only if the snapshot taken at entry is still current.
        /// </summary>
        public async Task<bool> RefreshTokenAsync()
        {
            // Captured before the request, so a sign-out or account switch during the round trip
            // turns the commit into a no-op.
            AccountSessionTracker.Snapshot session = Sessions.Capture();

            string apiKey = _injectedSettings != null ? "synthetic-api-key" : FirebaseInitializer.FirebaseWebApiKey;
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(_refreshToken))
            {
                return false;
            }

            // The token endpoint expects a form-encoded body, not JSON. The content belongs to the
            // request and is disposed with it.
            FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", _refreshToken)
            });

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post,
                IdentityRefreshTokenUrl + "?key=" + apiKey))
            {
            request.Content = content;
            try
            {
                string json;
                JsonElement root;

                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A non-success status, such as a rejected or expired refresh token, returns
                    // false and leaves the stored session as it was.
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }

                    using (JsonDocument doc = JsonDocument.Parse(json))
                    {
                        root = doc.RootElement;
                        // Fields here are snake_case, and expires_in is read as a JSON string. A
                        // reply without an id_token counts as failure and changes nothing.
                        string newIdToken = root.TryGetProperty("id_token", out JsonElement idToken) ? idToken.GetString() : null;
                        string newRefreshToken = root.TryGetProperty("refresh_token", out JsonElement refreshToken) ? refreshToken.GetString() : null;
                        string expiresInString = root.TryGetProperty("expires_in", out JsonElement expiresIn) ? expiresIn.GetString() : null;
                        if (string.IsNullOrWhiteSpace(newIdToken)) {
                            return false;
                        }

                        // A user_id different from the snapshot's uid means the refreshed token is
                        // for another account than the session being updated, so nothing is
                        // committed. When user_id is absent, this check is skipped.
                        if (root.TryGetProperty("user_id", out JsonElement responseUid) && responseUid.GetString() != session.Uid)
                        {
                            return false;
                        }

                        // Scheduler hook labelled for refresh; CommitSessionAsync then runs its
                        // own persistence hook.
                        await _sessionScheduler.BeforeCommit("auth.refresh");
                        // Inside the commit, a missing refresh_token keeps the old one. A missing,
                        // unparsable or non-positive expires_in keeps the previous expiry. For
                        // "3600", the expiry becomes now plus one hour.
                        return await CommitSessionAsync(session, () =>
                        {
                            _idToken = newIdToken;
                            if (!string.IsNullOrWhiteSpace(newRefreshToken))
                                _refreshToken = newRefreshToken;
                            if (int.TryParse(expiresInString, out int seconds) && seconds > 0)
                                _idTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(seconds);
                            ValidateProjectAlignmentFromToken(_idToken, "refresh_token");
                        }).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception ends as false, including a timeout, malformed JSON or a field of
                // the wrong kind.
                return false;
            }
            }
        }

        /// <summary>
        /// Validates input locally and makes sure an anonymous session exists. It then tries to
        /// upgrade that anonymous user in place by linking. Only one specific policy refusal makes
        /// it clear the session and create a separate account by direct sign-up.
        /// </summary>
        public async Task<AuthActionResult> SignUpWithEmailPasswordAsync(string email, string password)
        {
            AccountSessionTracker.Snapshot loginSession = Sessions.Capture();
            string normalizedEmail = (email ?? string.Empty).Trim();
            // These checks run before any network call. The address must pass IsLikelyEmail and
            // the password needs at least 8 characters, so "abc" fails with weak_password without
            // contacting the server.
            if (!IsLikelyEmail(normalizedEmail))
            {
                return AuthActionResult.Fail("Enter a valid email address.", "invalid_email");
            }

            if (string.IsNullOrEmpty(password) || password.Length < 8)
            {
                return AuthActionResult.Fail("Password must be at least 8 characters.", "weak_password");
            }

            // Checked before the anonymous bootstrap, so a build without a key never starts one
            // from this path.
            string apiKey = FirebaseInitializer.FirebaseWebApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return AuthActionResult.Fail("Sign-up is unavailable in this build. Set FIREBASE_WEB_API_KEY.", "missing_api_key");
            }

            // Makes sure a uid and token exist for linking. When offline with nothing stored,
            // sign-up stops here.
            if (!await SignInAnonymouslyIfNeededAsync().ConfigureAwait(false))
            {
                return AuthActionResult.Fail("Unable to start authentication right now. Check your connection and try again.", "auth_not_ready");
            }

            // Linking upgrades the existing anonymous user rather than creating a second one.
            if (IsAnonymous)
            {
                AuthActionResult linkResult = await LinkAnonymousToEmailAsync(normalizedEmail, password).ConfigureAwait(false);
                if (linkResult.IsSuccess)
                {
                    return linkResult;
                }

                // Every other link failure is returned unchanged. The fallback test works because
                // LinkAnonymousToEmailAsync returns the policy refusal with the raw error text as
                // its ErrorCode, not a mapped code.
                if (!ShouldFallbackToDirectSignUp(linkResult.ErrorCode))
                {
                    return linkResult;
                }

                // The anonymous session is discarded first and the snapshot taken again
                // afterwards, so the direct sign-up response is checked against the session that
                // exists after the clear rather than the one before it.
                ClearPersistedSession();
                loginSession = Sessions.Capture();
            }

            // Direct sign-up creates a new uid. Failures go through MapIdentityError, so
            // EMAIL_EXISTS becomes email_exists.
            var (root, responseError) = await PostIdentityToolkitWithErrorAsync(
                IdentitySignUpUrl,
                apiKey,
                new
                {
                    email = normalizedEmail,
                    password,
                    returnSecureToken = true
                }
            ).ConfigureAwait(false);

            if (!root.HasValue)
            {
                return MapIdentityError(responseError, "Sign-up failed. Try again.");
            }

            // The user is marked non-anonymous, and the normalized email is used when the reply
            // carries none.
            if (!ApplySignInResponse(root.Value, false, normalizedEmail, loginSession))
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }

            ValidateProjectAlignmentFromToken(_idToken, "sign_up");
            return await CompletePostEmailAuthSetupAsync("Account created successfully.").ConfigureAwait(false);
        }

        /// <summary>
        /// An existing anonymous session is not cleared first; a successful reply replaces it,
        /// provided the entry snapshot is still current. Only the password's presence is checked
        /// here, not its length.
        /// </summary>
        public async Task<AuthActionResult> SignInWithEmailPasswordAsync(string email, string password)
        {
            AccountSessionTracker.Snapshot loginSession = Sessions.Capture();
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

            // Failures arrive as raw text. INVALID_LOGIN_CREDENTIALS and INVALID_PASSWORD map to
            // different user messages.
            var (root, responseError) = await PostIdentityToolkitWithErrorAsync(
                IdentitySignInUrl,
                apiKey,
                new
                {
                    email = normalizedEmail,
                    password,
                    returnSecureToken = true
                }
            ).ConfigureAwait(false);

            if (!root.HasValue)
            {
                return MapIdentityError(responseError, "Sign-in failed. Try again.");
            }

            if (!ApplySignInResponse(root.Value, false, normalizedEmail, loginSession))
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }

            ValidateProjectAlignmentFromToken(_idToken, "sign_in");
            return await CompletePostEmailAuthSetupAsync("Signed in successfully.").ConfigureAwait(false);
        }

        /// <summary>
        /// Goes through the functions gateway instead of the Identity Toolkit and leaves the
        /// session untouched. The success message reads the same whatever the server found for the
        /// address. A failure passes the gateway's message and code through, with a default message
        /// when none is given.
        /// </summary>
        public async Task<AuthActionResult> SendPasswordResetEmailAsync(string email)
        {
            string normalizedEmail = (email ?? string.Empty).Trim();
            if (!IsLikelyEmail(normalizedEmail))
            {
                return AuthActionResult.Fail("Enter a valid email address.", "invalid_email");
            }

            // The call names the gateway function and sends only the trimmed address.
            var response = await WindowsFunctionsGatewayService.Instance.PostAsync(
                "sendPasswordResetEmail",
                new Dictionary<string, object>
                {
                    ["email"] = normalizedEmail
                },
                false,
                default(CancellationToken),
                null).ConfigureAwait(false);

            if (response.IsSuccess)
            {
                return AuthActionResult.Success("If an AFOQT account exists for that email, we'll send a reset link.");
            }

            return AuthActionResult.Fail(
                response.ErrorMessage ?? "Unable to send reset email. Try again later.",
                response.ErrorCode);
        }

        public async Task<AuthActionResult> SendAccountVerificationEmailAsync()
        {
            if (!IsSignedInWithEmail)
            {
                return AuthActionResult.Fail("Please sign in to verify your email.", "not_signed_in");
            }

            // The request has no body; the gateway works from the signed-in account.
            var response = await WindowsFunctionsGatewayService.Instance.PostAsync("sendAccountVerificationEmail", null, true, default(CancellationToken), null).ConfigureAwait(false);

            if (response.IsSuccess)
            {
                return AuthActionResult.Success("Check your inbox and spam folder for the verification link.");
            }

            return AuthActionResult.Fail(
                response.ErrorMessage ?? "Unable to send verification email. Try again later.",
                response.ErrorCode);
        }

        /// <summary>
        /// Looks up the account with the current ID token and stores its emailVerified value in
        /// both the current and last-known fields, persisting them through CommitSessionAsync.
        /// Passing raiseStateChanged false lets CompletePostEmailAuthSetupAsync hold the event
        /// until its own steps are done.
        /// </summary>
        public async Task<AuthActionResult> RefreshEmailVerificationStatusAsync(bool forceTokenRefresh = false, bool raiseStateChanged = true)
        {
            AccountSessionTracker.Snapshot profileSession = Sessions.Capture();
            string apiKey = FirebaseInitializer.FirebaseWebApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return AuthActionResult.Fail("Verification check unavailable.", "missing_api_key");
            }

            // With forceTokenRefresh and no refresh token, GetValidIdTokenAsync returns null,
            // which ends here as missing_id_token.
            string token = await GetValidIdTokenAsync(forceTokenRefresh).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                return AuthActionResult.Fail("Sign in to refresh verification status.", "missing_id_token");
            }

            var (root, responseError) = await PostIdentityToolkitWithErrorAsync(
                IdentityLookupUrl,
                apiKey,
                new
                {
                    idToken = token
                }
            ).ConfigureAwait(false);

            if (!root.HasValue)
            {
                return MapIdentityError(responseError, "Verification check failed.");
            }

            // Only the first entry of users is read. A localId different from the snapshot means
            // the token answered for another account. A missing localId is accepted.
            if (root.Value.TryGetProperty("users", out JsonElement users) &&
                users.ValueKind == JsonValueKind.Array &&
                users.GetArrayLength() > 0)
            {
                JsonElement user = users[0];
                if (user.TryGetProperty("localId", out JsonElement localId) &&
                    localId.GetString() != profileSession.Uid)
                {
                    return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
                }

                // Only a JSON true counts as verified; false, the string "true" or a missing field
                // all give false.
                bool verified = user.TryGetProperty("emailVerified", out JsonElement ev)
                    && ev.ValueKind == JsonValueKind.True;
                // Current and last-known flags are written together, so the stored last-known
                // value cannot lag behind the live one after a lookup.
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

                return AuthActionResult.Success();
            }

            // A reply with no users array, or an empty one, gives lookup_failed and leaves the
            // stored flag unchanged.
            return AuthActionResult.Fail("Could not look up verification status.", "lookup_failed");
        }

        /// <summary>
        /// Clears the session only if it is still the one captured at entry. Otherwise nothing is
        /// torn down and the caller is told the session changed. Dependent services are then
        /// stopped or reset one by one, each guarded so one failure does not skip the rest, and the
        /// method ends by bootstrapping a new anonymous user.
        /// </summary>
        public async Task<AuthActionResult> SignOutAsync()
        {
            AccountSessionTracker.Snapshot departing = Sessions.Capture();
            if (!Sessions.ApplyIfCurrent(departing, ClearPersistedSession))
            {
                return AuthActionResult.Fail(
                    "The account session changed. Please sign in again.",
                    "account_session_changed");
            }

            try
            {
                DeviceManagementService.Instance.StopDeactivationListener();
            }
            catch
            {
                // Non-blocking listener shutdown; sign-out must still complete.
            }

            try
            {
                // The departing snapshot is passed on so the sync teardown concerns the account
                // that was just cleared.
                ProgressSyncManager.Instance.OnSignOut(departing);
            }
            catch
            {
            }

            // The gate reason is removed on an ordinary sign-out, whereas DeleteAccountAsync sets
            // one.
            RemoveSetting(KeyAuthGateReason);
            try
            {
                EntitlementService.Instance.ResetToFreeAccess(departing);
            }
            catch
            {
            }

            // Raised before the bootstrap so subscribers see the signed-out state. A successful
            // bootstrap raises the event again for the new anonymous uid. Because
            // ClearPersistedSession emptied the token and uid, SignInAnonymouslyIfNeededAsync
            // takes its sign-up path.
            RaiseAuthStateChanged();
            if (await SignInAnonymouslyIfNeededAsync().ConfigureAwait(false))
            {
                return AuthActionResult.Success("Signed out successfully.");
            }

            return AuthActionResult.Fail(
                "Signed out, but anonymous fallback is unavailable while offline.",
                "anonymous_signin_failed");
        }

        /// <summary>
        /// Requires an email sign-in and a freshly refreshed token, then asks the gateway to delete
        /// the account, sending the uid, email and device id. Local cleanup runs only after the
        /// server reports success; a server failure leaves the session and local data as they were.
        /// </summary>
        public async Task<AuthActionResult> DeleteAccountAsync()
        {
            if (!IsSignedInWithEmail)
            {
                return AuthActionResult.Fail("Please sign in to delete your account.", "not_signed_in");
            }

            // Forcing a refresh means the gateway is called only after the token endpoint accepted
            // the stored refresh token. If it did not, the method stops with missing_id_token.
            string token = await GetValidIdTokenAsync(true).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                return AuthActionResult.Fail("Unable to verify your account right now. Please sign in again.", "missing_id_token");
            }

            var response = await WindowsFunctionsGatewayService.Instance.PostAsync(
                "deleteUserAccount",
                new Dictionary<string, object>
                {
                    ["uid"] = _uid,
                    ["email"] = _email,
                    ["deviceId"] = DeviceManagementService.Instance.CurrentDeviceId
                },
                true,
                default(CancellationToken),
                null).ConfigureAwait(false);

            if (!response.IsSuccess)
            {
                return AuthActionResult.Fail(
                    response.ErrorMessage ?? "Unable to delete account. Try again later.",
                    response.ErrorCode);
            }

            try
            {
                ProgressSyncManager.Instance.OnSignOut();
            }
            catch
            {
            }

            // Local progress and the database file are cleared before the session, so the
            // anonymous user that follows starts without the deleted account's local data.
            await ClearLocalProgressForDeletedAccountAsync().ConfigureAwait(false);

            try
            {
                DeviceManagementService.Instance.StopDeactivationListener();
            }
            catch
            {
                // Non-blocking listener shutdown; account deletion must still complete.
            }

            // ClearPersistedSession leaves the gate reason key alone, so the accountDeleted reason
            // written next persists. ReadAuthenticationGateReason returns it until a sign-out or a
            // successful email sign-in removes it.
            ClearPersistedSession();
            SetAuthenticationGateReason("accountDeleted");
            try
            {
                EntitlementService.Instance.ResetToFreeAccess();
            }
            catch
            {
            }

            RaiseAuthStateChanged();
            // ClearPersistedSession emptied the token and uid just above, so this always takes the
            // anonymous sign-up path.
            if (await SignInAnonymouslyIfNeededAsync().ConfigureAwait(false))
            {
                return AuthActionResult.Success("Your account has been deleted.");
            }

            return AuthActionResult.Fail(
                "Account was deleted, but anonymous fallback is unavailable while offline.",
                "anonymous_signin_failed");
        }

        /// <summary>
        /// Captures the session at call time. The private overload instead takes the snapshot from
        /// CompletePostEmailAuthSetupAsync, so the rollback applies only to the sign-in that
        /// registration refused.
        /// </summary>
        public Task RollBackSessionAfterBlockedDeviceRegistrationAsync()
        {
            return RollBackSessionAfterBlockedDeviceRegistrationAsync(Sessions.Capture());
        }

        /// <summary>
        /// Same teardown as SignOutAsync, minus the progress sync and gate reason steps. If the
        /// snapshot is no longer current it returns at once. The result of the anonymous bootstrap
        /// is ignored.
        /// </summary>
        private async Task RollBackSessionAfterBlockedDeviceRegistrationAsync(AccountSessionTracker.Snapshot departing)
        {
            if (!Sessions.ApplyIfCurrent(departing, ClearPersistedSession))
            {
                return;
            }

            try
            {
                DeviceManagementService.Instance.StopDeactivationListener();
            }
            catch
            {
            }

            try
            {
                EntitlementService.Instance.ResetToFreeAccess(departing);
            }
            catch
            {
                // Local session teardown still proceeds after rollback.
            }

            RaiseAuthStateChanged();
            await SignInAnonymouslyIfNeededAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs inside Sessions.End. It resets every session field to its signed-out value and
        /// deletes the ten session keys, leaving the authenticated-before flag and the gate reason
        /// untouched. It does no snapshot check itself; SignOutAsync and the rollback wrap it in
        /// ApplyIfCurrent.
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
        /// A null or blank reason removes the stored one; any other value is stored trimmed.
        /// Subscribers are notified in both cases, and store failures are logged instead of thrown.
        /// </summary>
        public void SetAuthenticationGateReason(string reason)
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
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to update auth gate reason (non-fatal): {ex.Message}");
            }
        }

        public string ReadAuthenticationGateReason()
        {
            try
            {
                // Returns null when no reason is stored or the read throws.
                return ReadSetting(KeyAuthGateReason);
            }
            catch
            {
                return null;
            }
        }

        public bool ReadHasAuthenticatedWithAccountBeforeFlag()
        {
            try
            {
                // Only "true", in any letter case, counts. A missing key or a read failure gives
                // false.
                return string.Equals(ReadSetting(KeyHasAuthenticatedBefore), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reached on every successful email sign-in or link via CompletePostEmailAuthSetupAsync.
        /// It also clears any gate reason, such as the accountDeleted one, and raises no event.
        /// </summary>
        public void SetAuthenticatedWithAccountBeforeFlag()
        {
            try
            {
                WriteSetting(KeyHasAuthenticatedBefore, "true");
                RemoveSetting(KeyAuthGateReason);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to persist authenticated-with-account-before flag (non-fatal): {ex.Message}");
            }
        }

        /// <summary>
        /// Each await is followed by an IsCurrent check, so a sign-out or another sign-in mid-way
        /// stops later steps with account_session_changed rather than letting them act for the
        /// wrong account. Verification is looked up before persisting so the written session
        /// already carries the verified flag. The device registration outcome then decides between
        /// full success, success with a warning, and rollback.
        /// </summary>
        private async Task<AuthActionResult> CompletePostEmailAuthSetupAsync(string successMessage)
        {
            AccountSessionTracker.Snapshot setupSession = Sessions.Capture();
            // The lookup result is ignored; a failed lookup leaves the flag false, as
            // ApplySignInResponse set it, and setup continues.
            await RefreshEmailVerificationStatusAsync(false, false).ConfigureAwait(false);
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

            // Failures here are logged inside EnsureUserDocumentForCurrentSessionAsync and do not
            // stop setup.
            await EnsureUserDocumentForCurrentSessionAsync().ConfigureAwait(false);
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }

            await EntitlementService.Instance.RefreshEntitlementAsync().ConfigureAwait(false);
            if (!Sessions.IsCurrent(setupSession))
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }

            DeviceManagementService.DeviceOperationResult registration;
            try
            {
                registration = await DeviceManagementService.Instance.RegisterDeviceAsync().ConfigureAwait(false);
                if (!Sessions.IsCurrent(setupSession))
                {
                    return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
                }
            }
            catch (Exception ex)
            {
                // An exception from registration still counts as success with a warning. Progress
                // sync starts for the captured uid, but the deactivation listener is not started
                // on this path.
                Debug.WriteLine($"Post-auth device registration threw {ex.GetType().Name}: {ex.Message}");
                ProgressSyncManager.Instance.OnSignInAsync(setupSession.Uid, setupSession);
                RaiseAuthStateChanged();
                return AuthActionResult.Success(successMessage + " Device registration could not be confirmed right now.");
            }

            if (!registration.IsSuccess)
            {
                // Only these two codes count as a hard refusal. The whole sign-in is rolled back
                // to an anonymous session and the registration message is returned as a failure.
                // Every other code falls through to the warning path below.
                if (string.Equals(registration.ErrorCode, "device_limit_reached", StringComparison.Ordinal) ||
                    string.Equals(registration.ErrorCode, "device_cooldown_active", StringComparison.Ordinal))
                {
                    await RollBackSessionAfterBlockedDeviceRegistrationAsync(setupSession).ConfigureAwait(false);
                    return AuthActionResult.Fail(
                        registration.UserMessage ?? "Device registration failed. Please try again.",
                        registration.ErrorCode);
                }

                // Fail open: a transient registration error (network, server availability) should
                // not strand an otherwise-authenticated user.
                await DeviceManagementService.Instance.StartDeactivationListenerAsync().ConfigureAwait(false);
                if (!Sessions.IsCurrent(setupSession))
                {
                    return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
                }

                // Sync uses the uid and snapshot captured at the start of setup, not the live
                // fields.
                ProgressSyncManager.Instance.OnSignInAsync(setupSession.Uid, setupSession);
                RaiseAuthStateChanged();
                string warningMessage = registration.UserMessage ?? "Device registration could not be confirmed right now.";
                return AuthActionResult.Success(successMessage + " " + warningMessage);
            }

            // Full success. The event is raised after sync has been started, so subscribers see a
            // completed sign-in.
            ProgressSyncManager.Instance.OnSignInAsync(setupSession.Uid, setupSession);
            RaiseAuthStateChanged();
            return AuthActionResult.Success(successMessage);
        }

        /// <summary>
        /// Posts the anonymous ID token with the new email and password to the update endpoint,
        /// turning the anonymous user into an email user. The reply is then applied like a sign-in,
        /// against the snapshot captured at entry.
        /// </summary>
        private async Task<AuthActionResult> LinkAnonymousToEmailAsync(string email, string password)
        {
            AccountSessionTracker.Snapshot loginSession = Sessions.Capture();
            string token = await GetValidIdTokenAsync(false).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token))
            {
                return AuthActionResult.Fail("Unable to prepare account linking right now. Please try again.", "missing_id_token");
            }

            string apiKey = FirebaseInitializer.FirebaseWebApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return AuthActionResult.Fail("Sign-up is unavailable in this build. Set FIREBASE_WEB_API_KEY.", "missing_api_key");
            }

            var (root, responseError) = await PostIdentityToolkitWithErrorAsync(
                IdentityUpdateUrl,
                apiKey,
                new
                {
                    idToken = token,
                    email,
                    password,
                    returnSecureToken = true
                }
            ).ConfigureAwait(false);

            if (!root.HasValue)
            {
                // The policy refusal is tested before mapping, because MapIdentityError would turn
                // it into operation_not_allowed. SignUpWithEmailPasswordAsync's fallback test
                // needs the raw text, which is passed here as the ErrorCode.
                if (ShouldFallbackToDirectSignUp(responseError))
                {
                    return AuthActionResult.Fail(
                        "Anonymous account linking was blocked by Firebase policy; falling back to direct account creation.",
                        responseError);
                }

                return MapIdentityError(responseError, "Unable to link this account right now. Please try again.");
            }

            if (!ApplySignInResponse(root.Value, false, email, loginSession))
            {
                return AuthActionResult.Fail("The account session changed. Please sign in again.", "account_session_changed");
            }

            ValidateProjectAlignmentFromToken(_idToken, "link_anonymous");
            return await CompletePostEmailAuthSetupAsync("Account created successfully.").ConfigureAwait(false);
        }

        /// <summary>
        /// Both phrases must be present. Comparison happens after upper-casing, so the message's
        /// case does not matter, and null gives false. An OPERATION_NOT_ALLOWED error without the
        /// second phrase does not trigger the fallback.
        /// </summary>
        private static bool ShouldFallbackToDirectSignUp(string firebaseError)
        {
            string normalized = (firebaseError ?? string.Empty).ToUpperInvariant();
            return normalized.Contains("OPERATION_NOT_ALLOWED", StringComparison.Ordinal) &&
                normalized.Contains("VERIFY THE NEW EMAIL BEFORE CHANGING EMAIL", StringComparison.Ordinal);
        }

        private async Task EnsureUserDocumentForCurrentSessionAsync()
        {
            try
            {
                // A failure to set up the user document is logged, and sign-in continues.
                await UserDocumentService.Instance.InitializeUserAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UserDocumentService.InitializeUserAsync failed (non-fatal): {ex.Message}");
            }
        }

        /// <summary>
        /// Uses a two-minute margin, wider than the 60 seconds in GetValidIdTokenAsync, and
        /// refreshes whenever no expiry is known. It calls RefreshTokenAsync directly and ignores
        /// its result, so a failed refresh leaves the old token in place.
        /// </summary>
        private async Task EnsureFreshTokenAsync()
        {
            if (string.IsNullOrWhiteSpace(_refreshToken))
            {
                return;
            }

            if (_idTokenExpiresAtUtc.HasValue)
            {
                if (DateTime.UtcNow.AddMinutes(2) < _idTokenExpiresAtUtc.Value)
                {
                    return;
                }
            }

            await RefreshTokenAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Applies an Identity Toolkit sign-in reply in memory only; callers persist afterwards.
        /// The update runs inside BeginUser with the reply's localId, or the current uid when
        /// localId is absent, wrapped in ApplyIfCurrent, whose bool becomes the result. Token
        /// fields become null when missing from the reply.
        /// </summary>
        private bool ApplySignInResponse(JsonElement root, bool isAnonymous, string emailFromResponse, AccountSessionTracker.Snapshot expectedSession)
        {
            return Sessions.ApplyIfCurrent(expectedSession, () => Sessions.BeginUser(
                root.TryGetProperty("localId", out JsonElement localId) ? localId.GetString() : _uid,
                () =>
                {
                    _idToken = root.TryGetProperty("idToken", out JsonElement idToken)
                        ? idToken.GetString()
                        : null;

                    _refreshToken = root.TryGetProperty("refreshToken", out JsonElement refreshToken)
                        ? refreshToken.GetString()
                        : null;

                    string expiresInString = root.TryGetProperty("expiresIn", out JsonElement expiresInValue)
                        ? expiresInValue.GetString()
                        : null;

                    _uid = root.TryGetProperty("localId", out JsonElement responseLocalId)
                        ? responseLocalId.GetString()
                        : _uid;

                    // A string email in the reply wins; otherwise the caller's value is used. The
                    // anonymous bootstrap passes null, so its email is null unless the reply has
                    // one.
                    _email = root.TryGetProperty("email", out JsonElement responseEmail) &&
                             responseEmail.ValueKind == JsonValueKind.String
                        ? responseEmail.GetString()
                        : emailFromResponse;

                    _isAnonymous = isAnonymous;
                    // Always reset here; CompletePostEmailAuthSetupAsync looks up the real value
                    // afterwards.
                    _isEmailVerified = false;

                    // A missing, unparsable or non-positive expiresIn gives a 45-minute expiry.
                    // "3600" gives now plus 3600 seconds.
                    if (int.TryParse(expiresInString, out int expiresInSeconds) && expiresInSeconds > 0)
                    {
                        _idTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresInSeconds);
                    }
                    else
                    {
                        _idTokenExpiresAtUtc = DateTime.UtcNow.AddMinutes(45);
                    }

                    // The last-known record copies the just-reset verified flag, false, until the
                    // verification lookup updates both.
                    if (!isAnonymous && !string.IsNullOrWhiteSpace(_email) && !string.IsNullOrWhiteSpace(_uid))
                    {
                        _lastKnownAccountEmail = _email;
                        _lastKnownAccountUid = _uid;
                        _lastKnownAccountIsEmailVerified = _isEmailVerified;
                    }
                }));
        }

        /// <summary>
        /// Discards the error text. Only the anonymous bootstrap calls this wrapper.
        /// </summary>
        private async Task<JsonElement?> PostIdentityToolkitAsync(string endpoint, string apiKey, object payload)
        {
            var (root, _) = await PostIdentityToolkitWithErrorAsync(endpoint, apiKey, payload).ConfigureAwait(false);
            return root;
        }

        /// <summary>
        /// Returns both the successful response root element and the raw Firebase
        /// error message (for failures), so callers can map specific error codes
        /// like <c>EMAIL_NOT_FOUND</c> or <c>INVALID_PASSWORD</c> into user-friendly
        /// messages. Exceptions (network failure, timeout) return the exception message.
        /// </summary>
        private async Task<(JsonElement? Root, string ErrorMessage)> PostIdentityToolkitWithErrorAsync(
            string endpoint,
            string apiKey,
            object payload)
        {
            try
            {
                // The anonymous-type payload is serialized with its property names unchanged, so
                // returnSecureToken and idToken appear under those names in the JSON.
                string requestJson = JsonSerializer.Serialize(payload);

                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint + "?key=" + apiKey))
                {
                    request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                    using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (!response.IsSuccessStatusCode)
                        {
                            // On a non-success status, the error.message string is used when
                            // present. Otherwise the raw body is returned, which may be empty text
                            // or HTML.
                            string errorMessage = null;
                            try
                            {
                                using (JsonDocument errorDoc = JsonDocument.Parse(body))
                                {
                                    JsonElement errorRoot = errorDoc.RootElement;
                                    if (errorRoot.TryGetProperty("error", out JsonElement error) &&
                                        error.TryGetProperty("message", out JsonElement errorMessageElement) &&
                                        errorMessageElement.ValueKind == JsonValueKind.String)
                                    {
                                        errorMessage = errorMessageElement.GetString();
                                    }
                                }
                            }
                            catch
                            {
                                // Non-JSON error body: fall back to raw text below.
                            }

                            return (null, errorMessage ?? body);
                        }

                        using (JsonDocument doc = JsonDocument.Parse(body))
                        {
                            JsonElement root = doc.RootElement;
                            // Clone detaches the element from the JsonDocument, which is disposed
                            // when this using block ends. Returning RootElement directly would
                            // hand callers an element over a disposed document.
                            return (root.Clone(), null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"PostIdentityToolkitWithErrorAsync failed for {endpoint}: {ex.Message}");
                // Network failures and timeouts end here with the exception message as error text.
                // MapIdentityError usually recognizes none of it and returns the caller's default
                // message.
                return (null, ex.Message);
            }
        }

        /// <summary>
        /// Maps well-known Firebase Identity Toolkit error codes to user-friendly
        /// messages. Any code not recognized falls through to the caller-supplied
        /// default message.
        /// </summary>
        private static AuthActionResult MapIdentityError(string errorCode, string defaultMessage)
        {
            if (string.IsNullOrWhiteSpace(errorCode))
            {
                return AuthActionResult.Fail(defaultMessage);
            }

            // Matching uses ordinal, case-sensitive substring tests in a fixed order, and the
            // first match wins. So "INVALID_LOGIN_CREDENTIALS" passes the two earlier tests and
            // maps to invalid_credentials, while a lower-case "invalid_password" matches nothing.
            string code = errorCode;
            if (code.Contains("EMAIL_NOT_FOUND"))
            {
                return AuthActionResult.Fail(
                    "No AFOQT account exists for that email. Create a free account to continue.",
                    "email_not_found");
            }

            if (code.Contains("INVALID_PASSWORD"))
            {
                return AuthActionResult.Fail(
                    "Incorrect password. Try again or reset your password.",
                    "invalid_password");
            }

            if (code.Contains("INVALID_LOGIN_CREDENTIALS"))
            {
                return AuthActionResult.Fail(
                    "The email or password is incorrect. Try again, reset your password, or create a free account.",
                    "invalid_credentials");
            }

            if (code.Contains("EMAIL_EXISTS"))
            {
                return AuthActionResult.Fail(
                    "An AFOQT account already exists for this email. Sign in instead, or reset your password.",
                    "email_exists");
            }

            if (code.Contains("USER_DISABLED"))
            {
                return AuthActionResult.Fail(
                    "This account has been disabled. Contact support.",
                    "user_disabled");
            }

            if (code.Contains("OPERATION_NOT_ALLOWED"))
            {
                return AuthActionResult.Fail(
                    "This sign-in method is currently disabled. Try again later.",
                    "operation_not_allowed");
            }

            if (code.Contains("TOO_MANY_ATTEMPTS_TRY_LATER"))
            {
                return AuthActionResult.Fail(
                    "Too many attempts. Please wait a few minutes and try again.",
                    "too_many_attempts");
            }

            if (code.Contains("WEAK_PASSWORD"))
            {
                return AuthActionResult.Fail(
                    "Password must be at least 8 characters.",
                    "weak_password");
            }

            if (code.Contains("INVALID_EMAIL"))
            {
                return AuthActionResult.Fail(
                    "Enter a valid email address.",
                    "invalid_email");
            }

            // Unrecognized text is kept as the ErrorCode, which is what lets a caller re-test the
            // raw message.
            return AuthActionResult.Fail(defaultMessage, errorCode);
        }

        /// <summary>
        /// Diagnostic only. It reads the project from the token and logs when it differs from the
        /// configured project id, ignoring case and surrounding spaces. It never throws and never
        /// blocks the operation, and it skips the check when either value is missing.
        /// </summary>
        private static void ValidateProjectAlignmentFromToken(string idToken, string operation)
        {
            try
            {
                string tokenProjectId = TryReadProjectIdFromIdToken(idToken);
                if (string.IsNullOrWhiteSpace(tokenProjectId))
                {
                    return;
                }

                string expected = FirebaseInitializer.ProjectId;
                if (string.IsNullOrWhiteSpace(expected))
                {
                    return;
                }

                bool projectMatches = string.Equals(
                    tokenProjectId.Trim(),
                    expected.Trim(),
                    StringComparison.OrdinalIgnoreCase);

                if (!projectMatches)
                {
                    Debug.WriteLine($"Project mismatch detected (operation={operation}).");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Project alignment validation failed (operation={operation}, non-fatal): {ex.Message}");
            }
        }

        /// <summary>
        /// Decodes the second dot-separated segment of a JWT without checking its signature. That
        /// segment is base64url, so '-' and '_' are mapped back to '+' and '/' and the padding
        /// restored before decoding.
        /// </summary>
        private static string TryReadProjectIdFromIdToken(string idToken)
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
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Padding restores a multiple of four: a 10-character segment gets "==" and an
                // 11-character one gets "=". A remainder of 1 is never valid base64, so
                // FromBase64String throws and the catch returns null.
                switch (payload.Length % 4)
                {
                    case 2:
                        payload += "==";
                        break;
                    case 3:
                        payload += "=";
                        break;
                }

                byte[] payloadBytes = Convert.FromBase64String(payload);
                string json = Encoding.UTF8.GetString(payloadBytes);
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    // aud is preferred. If it is missing or blank, the text after the last slash
                    // of iss is used, so "a/b/proj" gives "proj". An iss ending in a slash, or
                    // containing none, yields null.
                    if (root.TryGetProperty("aud", out JsonElement aud) && aud.ValueKind == JsonValueKind.String)
                    {
                        string audValue = aud.GetString();
                        if (!string.IsNullOrWhiteSpace(audValue))
                        {
                            return audValue.Trim();
                        }
                    }

                    if (root.TryGetProperty("iss", out JsonElement iss) && iss.ValueKind == JsonValueKind.String)
                    {
                        string issValue = iss.GetString();
                        if (!string.IsNullOrWhiteSpace(issValue))
                        {
                            int lastSlash = issValue.LastIndexOf('/');
                            if (lastSlash >= 0 && lastSlash < issValue.Length - 1)
                            {
                                return issValue.Substring(lastSlash + 1).Trim();
                            }
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        private static bool IsLikelyEmail(string value)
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

        private void RaiseAuthStateChanged()
        {
            // Goes through Sessions.Notify rather than invoking the handlers directly.
            Sessions.Notify(RaiseAuthStateChangedCore);
        }
        
        private void RaiseAuthStateChangedCore()
        {
            try
            {
                // The local copy keeps the null check and the call on the same delegate even if
                // handlers change in between. An exception from one handler is logged, and
                // handlers after it in the invocation list are skipped for that raise.
                Action handlers = AuthStateChanged;
                handlers?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"AuthService.RaiseAuthStateChanged handler exception (non-fatal): {ex.Message}");
            }
        }

        /// <summary>
        /// Only these two keys get DPAPI protection inside local settings.
        /// </summary>
        private static bool IsTokenSetting(string key) =>
            key == KeyIdToken || key == KeyRefreshToken;

        /// <summary>
        /// Wraps the local settings container in a ProtectedTokenSettings that is given DPAPI
        /// protect and unprotect delegates, bound to the current user and the entropy tag. A new
        /// wrapper is built on every call.
        /// </summary>
        private static ProtectedTokenSettings ProtectedTokens(IDictionary<string, object> values)
        {
            byte[] entropy = Encoding.UTF8.GetBytes(UnpackagedEntropyTag);
            return new ProtectedTokenSettings(
                values,
                bytes => ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser),
                bytes => ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Fills the fields from whichever store is active. Missing keys give null or false, except
        /// _isAnonymous, which stays true unless the stored value is "false". An empty store leaves
        /// every default in place.
        /// </summary>
        private void HydratePersistedSession()
        {
            Dictionary<string, string> settings = ReadAllSettings();
            if (settings.Count == 0)
            {
                return;
            }

            _idToken = settings.TryGetValue(KeyIdToken, out string idToken) ? idToken : null;
            _refreshToken = settings.TryGetValue(KeyRefreshToken, out string refreshToken) ? refreshToken : null;
            _uid = settings.TryGetValue(KeyUid, out string uid) ? uid : null;
            _email = settings.TryGetValue(KeyEmail, out string email) ? email : null;
            _isAnonymous = !(settings.TryGetValue(KeyIsAnonymous, out string anonymousValue) &&
                             string.Equals(anonymousValue, "false", StringComparison.OrdinalIgnoreCase));
            _isEmailVerified = settings.TryGetValue(KeyEmailVerified, out string emailVerifiedValue) &&
                               string.Equals(emailVerifiedValue, "true", StringComparison.OrdinalIgnoreCase);

            // CommitSessionAsync writes the expiry in round-trip "O" format, and these styles
            // treat a value without an offset as UTC. An empty or unparsable value leaves the
            // expiry null, which makes the next GetValidIdTokenAsync refresh.
            if (settings.TryGetValue(KeyIdTokenExpiresAtUtc, out string expiresAtText) &&
                DateTime.TryParse(expiresAtText, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime expiresAtUtc))
            {
                _idTokenExpiresAtUtc = expiresAtUtc.ToUniversalTime();
            }

            _lastKnownAccountEmail = settings.TryGetValue(KeyLastKnownAccountEmail, out string lastKnownEmail) ? lastKnownEmail : null;
            _lastKnownAccountUid = settings.TryGetValue(KeyLastKnownAccountUid, out string lastKnownUid) ? lastKnownUid : null;
            _lastKnownAccountIsEmailVerified = settings.TryGetValue(KeyLastKnownAccountEmailVerified, out string lastKnownVerified) &&
                                              string.Equals(lastKnownVerified, "true", StringComparison.OrdinalIgnoreCase);
        }

        private Task PersistSessionAsync()
        {
            // Writes the current fields unchanged. If the session changed since Capture, the write
            // is skipped, and the bool result is discarded.
            return CommitSessionAsync(Sessions.Capture(), () => { });
        }

        /// <summary>
        /// The scheduler hook runs first, then the persistence lock is taken, then the update and
        /// all writes run inside ApplyIfCurrent, so a stale snapshot skips both and returns false.
        /// Null tokens and uid are written as empty strings, a blank email or last-known uid is
        /// removed, and the last-known verified flag is kept only while a last-known email exists.
        /// </summary>
        internal async Task<bool> CommitSessionAsync(AccountSessionTracker.Snapshot session, Action update)
        {
            await _sessionScheduler.BeforeCommit("auth.persistence");
            await _persistenceLock.WaitAsync().ConfigureAwait(false);
            try
            {
                return Sessions.ApplyIfCurrent(session, () =>
                {
                    update();
                    WriteSetting(KeyIdToken, _idToken ?? string.Empty);
                    WriteSetting(KeyRefreshToken, _refreshToken ?? string.Empty);
                    WriteSetting(KeyUid, _uid ?? string.Empty);

                    if (!string.IsNullOrWhiteSpace(_email))
                    {
                        WriteSetting(KeyEmail, _email);
                    }
                    else
                    {
                        RemoveSetting(KeyEmail);
                    }

                    WriteSetting(KeyIsAnonymous, _isAnonymous ? "true" : "false");
                    WriteSetting(KeyEmailVerified, _isEmailVerified ? "true" : "false");
                    // An empty string is stored when there is no expiry; HydratePersistedSession
                    // then fails to parse it and leaves the expiry null.
                    WriteSetting(KeyIdTokenExpiresAtUtc, _idTokenExpiresAtUtc?.ToString("O") ?? string.Empty);

                    if (!string.IsNullOrWhiteSpace(_lastKnownAccountEmail))
                    {
                        WriteSetting(KeyLastKnownAccountEmail, _lastKnownAccountEmail);
                    }
                    else
                    {
                        RemoveSetting(KeyLastKnownAccountEmail);
                    }

                    if (!string.IsNullOrWhiteSpace(_lastKnownAccountUid))
                    {
                        WriteSetting(KeyLastKnownAccountUid, _lastKnownAccountUid);
                    }
                    else
                    {
                        RemoveSetting(KeyLastKnownAccountUid);
                    }

                    if (!string.IsNullOrWhiteSpace(_lastKnownAccountEmail))
                    {
                        WriteSetting(KeyLastKnownAccountEmailVerified, _lastKnownAccountIsEmailVerified ? "true" : "false");
                    }
                    else
                    {
                        RemoveSetting(KeyLastKnownAccountEmailVerified);
                    }
                });
            }
            finally
            {
                _persistenceLock.Release();
            }
        }

        /// <summary>
        /// Lookup order is the injected dictionary, then local settings, then the encrypted file.
        /// An exception while using local settings switches the instance to the file for good, and
        /// the read falls through to the file. Token keys are read through ProtectedTokenSettings;
        /// other values must be strings, and anything else reads as null.
        /// </summary>
        private string ReadSetting(string key)
        {
            if (_injectedSettings != null)
            {
                return _injectedSettings.TryGetValue(key, out var val) ? val : null;
            }

            if (_useLocalSettings)
            {
                try
                {
                    var values = ApplicationData.Current.LocalSettings.Values;
                    if (IsTokenSetting(key))
                    {
                        return ProtectedTokens(values).Read(key);
                    }

                    if (values?.TryGetValue(key, out object value) == true &&
                        value is string text)
                    {
                        return text;
                    }

                    return null;
                }
                catch
                {
                    _useLocalSettings = false;
                }
            }

            return ReadAllSettings().TryGetValue(key, out string val2) ? val2 : null;
        }

        /// <summary>
        /// Uses the same order as ReadSetting. Here only fetching the local settings container can
        /// switch to the file. The file path reads the whole file, changes one key and rewrites it,
        /// storing null as empty text.
        /// </summary>
        private void WriteSetting(string key, string value)
        {
            if (_injectedSettings != null)
            {
                _injectedSettings[key] = value;
                return;
            }

            if (_useLocalSettings)
            {
                IDictionary<string, object> values = null;
                try
                {
                    values = ApplicationData.Current.LocalSettings.Values;
                }
                catch
                {
                    _useLocalSettings = false;
                }

                if (values != null)
                {
                    if (IsTokenSetting(key))
                    {
                        ProtectedTokens(values).Write(key, value);
                        return;
                    }

                    values[key] = value;
                    return;
                }
            }

            var settings = ReadAllSettings();
            settings[key] = value ?? string.Empty;
            WriteAllSettings(settings);
        }

        /// <summary>
        /// A failure during the local settings removal switches to the file. The file is rewritten
        /// only when the key was present there.
        /// </summary>
        private void RemoveSetting(string key)
        {
            if (_injectedSettings != null)
            {
                _injectedSettings.Remove(key);
                return;
            }

            if (_useLocalSettings)
            {
                try
                {
                    var values = ApplicationData.Current.LocalSettings.Values;
                    if (IsTokenSetting(key))
                    {
                        ProtectedTokens(values).Remove(key);
                    }
                    else
                    {
                        values.Remove(key);
                    }
                    return;
                }
                catch
                {
                    _useLocalSettings = false;
                }
            }

            var settings = ReadAllSettings();
            if (settings.Remove(key))
            {
                WriteAllSettings(settings);
            }
        }

        /// <summary>
        /// Always returns a new dictionary, never the live store. The local settings branch reads
        /// only the twelve known keys, so other entries in the container are ignored. The file
        /// branch decrypts with DPAPI for the current user, and a missing file, a failed decryption
        /// or bad JSON all give an empty dictionary.
        /// </summary>
        private Dictionary<string, string> ReadAllSettings()
        {
            if (_injectedSettings != null)
            {
                return new Dictionary<string, string>(_injectedSettings);
            }

            if (_useLocalSettings)
            {
                try
                {
                    var values = ApplicationData.Current.LocalSettings.Values;
                    if (values == null) return new Dictionary<string, string>();

                    var results = new Dictionary<string, string>();
                    foreach (var key in new[] {
                        KeyIdToken, KeyRefreshToken, KeyUid, KeyIdTokenExpiresAtUtc,
                        KeyEmail, KeyIsAnonymous, KeyEmailVerified, KeyLastKnownAccountEmail,
                        KeyLastKnownAccountUid, KeyLastKnownAccountEmailVerified,
                        KeyHasAuthenticatedBefore, KeyAuthGateReason })
                    {
                        if (IsTokenSetting(key))
                        {
                            string value = ProtectedTokens(values).Read(key);
                            if (value != null)
                            {
                                results[key] = value;
                            }
                        }
                        else if (values.TryGetValue(key, out object opaque) &&
                                 opaque is string text)
                        {
                            results[key] = text;
                        }
                    }
                    return results;
                }
                catch
                {
                    _useLocalSettings = false;
                }
            }

            try
            {
                string filePath = GetUnpackagedSettingsFilePath();
                if (!File.Exists(filePath))
                    return new Dictionary<string, string>();

                byte[] protectedData = File.ReadAllBytes(filePath);
                byte[] entropy = Encoding.UTF8.GetBytes(UnpackagedEntropyTag);
                byte[] plainBytes = ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
                string plainText = Encoding.UTF8.GetString(plainBytes);

                var result = JsonSerializer.Deserialize<Dictionary<string, string>>(plainText);
                return result ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"AuthService.ReadAllSettings failed (non-fatal): {ex.Message}");
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// An empty dictionary deletes the file instead of writing an empty one. Otherwise the JSON
        /// is encrypted with the same entropy and scope that ReadAllSettings uses and overwrites
        /// the file. Failures are logged only.
        /// </summary>
        private void WriteAllSettings(Dictionary<string, string> dict)
        {
            try
            {
                string filePath = GetUnpackagedSettingsFilePath();
                if (dict.Count == 0)
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    return;
                }

                // Creates the per-user folder on first write; an existing folder is left as is.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                string json = JsonSerializer.Serialize(dict);

                byte[] plainBytes = Encoding.UTF8.GetBytes(json);
                byte[] entropy = Encoding.UTF8.GetBytes(UnpackagedEntropyTag);
                byte[] protectedData = ProtectedData.Protect(plainBytes, entropy, DataProtectionScope.CurrentUser);

                File.WriteAllBytes(filePath, protectedData);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"AuthService.WriteAllSettings failed (non-fatal): {ex.Message}");
            }
        }

        private static string GetUnpackagedSettingsFilePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                UnpackagedFolderName,
                UnpackagedFileName);
        }

        // Deleted-account cleanup must clear local progress so the next account does not inherit the prior owner's data.
        private async Task ClearLocalProgressForDeletedAccountAsync()
        {
            // The two steps are guarded separately, so a failure clearing progress still lets the
            // database file removal run, and neither failure stops account deletion.
            try
            {
                await UserProgressService.Instance.ClearAllProgressForAccountDeletionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Account deletion local progress reset failed (non-fatal): {ex.Message}");
            }

            try
            {
                await DatabaseService.Instance.DeleteDatabaseFileForDebugAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Account deletion local database cleanup failed (non-fatal): {ex.Message}");
            }
        }
    }
}
