/*
 * Sends JSON POST requests to named cloud functions on an allowed base URL and reports request
 * failures as GatewayResponse values rather than exceptions. Each typed method builds a small
 * payload dictionary, picks a function name and decides whether a bearer token is needed, then
 * hands off to PostAsync. PostAsync validates the name and origin, fetches the ID token and guards
 * against an account switch between awaits. It then sends through SendJsonAsync, resending at most
 * once after a 401 and once in a wrapped form after a 400. Progress uploads first pass through a
 * normalizer that rewrites known date fields as round-trip UTC strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Services
{
    public sealed class WindowsFunctionsGatewayService : ICloudContentGateway
    {
        /// <summary>
        /// Shared by every request this instance sends. Its timeout and redirect handling decide
        /// how SendJsonAsync sees slow responses and 3xx responses.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Token source whose bool argument asks for a forced refresh. PostAsync calls it with
        /// false first and with true only on its refresh paths. Any exception it throws is
        /// swallowed and treated as an empty token.
        /// </summary>
        private readonly Func<bool, Task<string>> _getValidIdTokenAsync;
        /// <summary>
        /// Lazy defers building the production instance, and its HttpClient, until Instance is
        /// first read. The default Lazy mode runs the factory only once even when several threads
        /// race on first access.
        /// </summary>
        private static readonly Lazy<WindowsFunctionsGatewayService> Singleton =
            new(() => new WindowsFunctionsGatewayService());
        /// <summary>
        /// When this elapses, HttpClient raises TaskCanceledException, which SendJsonAsync reports
        /// as status 408 with code "timeout".
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Upper bound checked by IsValidFunctionName, so a name of 129 characters is rejected
        /// before any URL is built.
        /// </summary>
        private const int MaximumFunctionNameLength = 128;

        /// <summary>
        /// Null unless the four-argument constructor supplies a tracker. When it is null, PostAsync
        /// reads AuthService.Instance.Sessions on each authenticated call instead.
        /// </summary>
        private readonly AccountSessionTracker _sessions;

        /// <summary>
        /// Process-wide instance that uses the production token source and a client from
        /// CreateHttpClient.
        /// </summary>
        public static WindowsFunctionsGatewayService Instance => Singleton.Value;

        private WindowsFunctionsGatewayService()
            : this(CreateHttpClient(), GetProductionIdTokenAsync)
        {
        }

        /// <summary>
        /// Accepts a caller-supplied HttpClient but keeps the production token source.
        /// </summary>
        internal WindowsFunctionsGatewayService(HttpClient httpClient)
            : this(httpClient, GetProductionIdTokenAsync)
        {
        }

        /// <summary>
        /// Both dependencies are required, so a null for either throws here rather than failing
        /// later inside PostAsync.
        /// </summary>
        internal WindowsFunctionsGatewayService(
            HttpClient httpClient,
            Func<bool, Task<string>> getValidIdTokenAsync)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _getValidIdTokenAsync = getValidIdTokenAsync ?? throw new ArgumentNullException(nameof(getValidIdTokenAsync));
        }

        /// <summary>
        /// Unlike the other two arguments, sessions is not null-checked; passing null just selects
        /// the AuthService fallback in PostAsync.
        /// </summary>
        internal WindowsFunctionsGatewayService(
            HttpClient httpClient,
            Func<bool, Task<string>> getValidIdTokenAsync,
            AccountSessionTracker sessions)
            : this(httpClient, getValidIdTokenAsync)
        {
            _sessions = sessions;
        }

        internal static HttpClient CreateHttpClient()
        {
            // Automatic redirects are turned off so a 3xx reaches SendJsonAsync, which rejects it,
            // instead of being followed to another origin with the bearer header attached.
            var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = RequestTimeout
            };
            return httpClient;
        }

        /// <summary>
        /// Sends no payload fields. When expectedUid is given, the call is rejected with 409 unless
        /// both the captured session and the ID token belong to that account.
        /// </summary>
        public Task<GatewayResponse> GetEntitlementAsync(
            CancellationToken cancellationToken = default,
            string expectedUid = null)
            => PostAsync("windowsGetEntitlement", null, includeAuthToken: true, cancellationToken, expectedUid);

        public Task<GatewayResponse> ListDevicesAsync(
            string currentDeviceId = null,
            CancellationToken cancellationToken = default)
        {
            // A null or whitespace device id is left out entirely rather than sent as an empty
            // value.
            var payload = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(currentDeviceId))
            {
                payload["currentDeviceId"] = currentDeviceId;
            }

            return PostAsync("windowsListDevices", payload, includeAuthToken: true, cancellationToken);
        }

        /// <summary>
        /// The caller's dictionary is forwarded as is. PostAsync copies it before adding anything,
        /// so the caller's instance is never modified here.
        /// </summary>
        public Task<GatewayResponse> UpsertUserDocumentAsync(
            IDictionary<string, object> payload,
            CancellationToken cancellationToken = default)
            => PostAsync("windowsUpsertUserDocument", payload, includeAuthToken: true, cancellationToken);

        public Task<GatewayResponse> SubmitFeedbackAsync(
            IDictionary<string, object> payload,
            CancellationToken cancellationToken = default)
            => PostAsync("windowsSubmitFeedback", payload, includeAuthToken: true, cancellationToken);

        /// <summary>
        /// A null or blank channel is sent as "published". The token decision below reads the raw
        /// argument, so only a channel equal to "testing", in any letter case, is sent with
        /// authentication.
        /// </summary>
        public Task<GatewayResponse> GetContentVersionAsync(
            string channel = "published",
            CancellationToken cancellationToken = default)
        {
            var payload = new Dictionary<string, object>
            {
                ["channel"] = string.IsNullOrWhiteSpace(channel) ? "published" : channel
            };
            var includeToken = string.Equals(channel, "testing", StringComparison.OrdinalIgnoreCase);
            return PostAsync("windowsGetContentVersion", payload, includeToken, cancellationToken);
        }

        /// <summary>
        /// Level-aware function names used by the V2 paths of the content methods below.
        /// </summary>
        internal const string FunctionGetContentVersionV2 = "windowsGetContentVersionV2";
        internal const string FunctionGetContentQuestionsV2 = "windowsGetContentQuestionsV2";
        internal const string FunctionGetContentLessonsV2 = "windowsGetContentLessonsV2";
        internal const string FunctionGetContentOrderingV2 = "windowsGetContentOrderingV2";
        internal const string FunctionGetContentProfilesV2 = "windowsGetContentProfilesV2";

        /// <summary>
        /// Always authenticated. The cap is sent as the given integer, and the channel is defaulted
        /// by ContentLevelVersionPayload.
        /// </summary>
        public Task<GatewayResponse> GetContentLevelVersionAsync(
            string channel,
            int contentLevelMax,
            CancellationToken cancellationToken = default)
            => PostAsync(
                FunctionGetContentVersionV2,
                ContentLevelVersionPayload(channel, contentLevelMax),
                includeAuthToken: true,
                cancellationToken);
        /// <summary>
        /// Same V2 function as GetContentLevelVersionAsync, but without a contentLevelMax field.
        /// </summary>
        public Task<GatewayResponse> GetContentVersionV2Async(
            string channel,
            CancellationToken cancellationToken = default)
            => PostAsync(
                FunctionGetContentVersionV2,
                new Dictionary<string, object>
                {
                    ["channel"] = string.IsNullOrWhiteSpace(channel) ? "published" : channel
                },
                includeAuthToken: true,
                cancellationToken);

        /// <summary>
        /// Example: a null channel with a cap of 3 produces a channel of "published" and a
        /// contentLevelMax of 3.
        /// </summary>
        internal static Dictionary<string, object> ContentLevelVersionPayload(string channel, int contentLevelMax) =>
            new()
            {
                ["channel"] = string.IsNullOrWhiteSpace(channel) ? "published" : channel,
                ["contentLevelMax"] = contentLevelMax
            };
        /// <summary>
        /// levelVersion switches both the function and authentication: false calls the anonymous V1
        /// function, true calls the V2 function with a token. A null versionId or subject is still
        /// sent, serialized as JSON null.
        /// </summary>
        public Task<GatewayResponse> GetContentQuestionsAsync(
            string versionId,
            string subject,
            CancellationToken cancellationToken = default,
            bool levelVersion = false)
        {
            var payload = new Dictionary<string, object>
            {
                ["versionId"] = versionId,
                ["subject"] = subject
            };
            return PostAsync(
                levelVersion ? FunctionGetContentQuestionsV2 : "windowsGetContentQuestions",
                payload,
                includeAuthToken: levelVersion,
                cancellationToken);
        }

        /// <summary>
        /// Follows the same V1/V2 and token switch as GetContentQuestionsAsync, with only versionId
        /// in the payload.
        /// </summary>
        public Task<GatewayResponse> GetContentLessonsAsync(
            string versionId,
            CancellationToken cancellationToken = default,
            bool levelVersion = false)
        {
            var payload = new Dictionary<string, object>
            {
                ["versionId"] = versionId
            };
            return PostAsync(
                levelVersion ? FunctionGetContentLessonsV2 : "windowsGetContentLessons",
                payload,
                includeAuthToken: levelVersion,
                cancellationToken);
        }

        /// <summary>
        /// Follows the same V1/V2 and token switch, sending the version and the document name whose
        /// ordering is requested.
        /// </summary>
        public Task<GatewayResponse> GetContentOrderingAsync(
            string versionId,
            string documentName,
            CancellationToken cancellationToken = default,
            bool levelVersion = false)
        {
            var payload = new Dictionary<string, object>
            {
                ["versionId"] = versionId,
                ["documentName"] = documentName
            };
            return PostAsync(
                levelVersion ? FunctionGetContentOrderingV2 : "windowsGetContentOrdering",
                payload,
                includeAuthToken: levelVersion,
                cancellationToken);
        }

        /// <summary>
        /// Follows the same V1/V2 and token switch, with only versionId in the payload.
        /// </summary>
        public Task<GatewayResponse> GetContentProfilesAsync(
            string versionId,
            CancellationToken cancellationToken = default,
            bool levelVersion = false)
        {
            var payload = new Dictionary<string, object>
            {
                ["versionId"] = versionId
            };
            return PostAsync(
                levelVersion ? FunctionGetContentProfilesV2 : "windowsGetContentProfiles",
                payload,
                includeAuthToken: levelVersion,
                cancellationToken);
        }

        /// <summary>
        /// Requests the full snapshot. It differs from GetProgressMetadataAsync only by the missing
        /// metadataOnly flag.
        /// </summary>
        public Task<GatewayResponse> GetProgressSnapshotAsync(
            CancellationToken cancellationToken = default,
            string expectedUid = null)
            => PostAsync(
                "windowsGetProgressSnapshot",
                null,
                includeAuthToken: true,
                cancellationToken,
                expectedUid);

        /// <summary>
        /// Calls the same function as GetProgressSnapshotAsync, adding the flag built by
        /// ProgressMetadataPayload.
        /// </summary>
        public Task<GatewayResponse> GetProgressMetadataAsync(
            CancellationToken cancellationToken = default,
            string expectedUid = null)
            => PostAsync(
                "windowsGetProgressSnapshot",
                ProgressMetadataPayload(),
                includeAuthToken: true,
                cancellationToken,
                expectedUid);

        internal static Dictionary<string, object> ProgressMetadataPayload() =>
            new() { ["metadataOnly"] = true };

        /// <summary>
        /// Categories are normalized before sending, so date fields travel as round-trip UTC
        /// strings. A null deviceId is sent as an empty string, and a null or empty category map
        /// becomes an empty object.
        /// </summary>
        public Task<GatewayResponse> PushProgressBatchAsync(
            Dictionary<string, object> categoriesPayload,
            string deviceId,
            bool updateMetadata = true,
            CancellationToken cancellationToken = default,
            string expectedUid = null)
        {
            var categories = NormalizeProgressCategoriesPayload(categoriesPayload);
            var payload = new Dictionary<string, object>
            {
                ["categories"] = categories,
                ["deviceId"] = deviceId ?? string.Empty,
                ["updateMetadata"] = updateMetadata
            };
            return PostAsync("windowsPushProgressBatch", payload, includeAuthToken: true, cancellationToken, expectedUid);
        }

        /// <summary>
        /// Runs local checks first, each returning a failure without touching the network, then
        /// gets the token and sends. A single call makes at most three HTTP requests: the first
        /// send, one resend after a 401 when refreshTokenOn401 is set, and one wrapped resend after
        /// a 400. If the captured account session stops being current at any await, the call
        /// returns 409 "account_session_changed".
        /// </summary>
        public async Task<GatewayResponse> PostAsync(
            string functionName,
            IDictionary<string, object> payload,
            bool includeAuthToken,
            CancellationToken cancellationToken = default,
            string expectedUid = null,
            bool retryAsCallableOn400 = true,
            bool refreshTokenOn401 = false)
        {
            // The name is appended raw to the URL, so it is checked before any URL or token work.
            if (!IsValidFunctionName(functionName))
            {
                return GatewayResponse.Fail(0, "Function name is not allowed", "invalid_function_name");
            }

            // The environment value is handed to FunctionsOriginPolicy, which decides whether it
            // switches network access off.
            var functionsDisabledFlag = Environment.GetEnvironmentVariable("AFOQT_TEST_DISABLE_FIREBASE_FUNCTIONS_NETWORK");
            if (FunctionsOriginPolicy.IsFunctionsNetworkDisabled(functionsDisabledFlag))
            {
                return GatewayResponse.Fail(0, "Firebase Functions network access is disabled", "functions_network_disabled");
            }

            // The base URL must pass the origin policy. Development overrides count only when
            // FirebaseInitializer allows them, and any failure returns status 0 with
            // "functions_origin_not_allowed".
            if (!FunctionsOriginPolicy.TryNormalizeAllowedOrigin(FirebaseInitializer.FunctionsBaseUrl, allowDevelopmentOverrides: FirebaseInitializer.AllowDevelopmentFunctionsOverrides, out var normalizedBaseUrl))
            {
                return GatewayResponse.Fail(0, "Functions base URL is not allowed", "functions_origin_not_allowed");
            }

            // Trailing slashes are trimmed so the base and the name are joined by exactly one
            // slash, whether or not the configured base ends in one.
            var functionUrl = normalizedBaseUrl.TrimEnd('/') + "/" + functionName;

            // Capture the session up front so it can guard the request
            // against a changed account and be re-checked between awaits
            // below. Anonymous posts skip the capture.
            AccountSessionTracker sessions = includeAuthToken ? (_sessions ?? AuthService.Instance.Sessions) : null;
            var session = sessions?.Capture() ?? default(AccountSessionTracker.Snapshot);
            // This comparison uses the session captured above. A mismatch stops the call before
            // any token or network work is done.
            if (expectedUid != null &&
                !string.Equals(expectedUid, session.Uid, StringComparison.Ordinal))
            {
                return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
            }

            string idToken = null;
            if (includeAuthToken)
            {
                try
                {
                    // The first attempt does not force a refresh. A thrown exception leaves
                    // idToken null, which ends in the 401 "missing_id_token" result below unless
                    // the refresh path supplies a token.
                    idToken = await _getValidIdTokenAsync(false).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Ignore token retrieval exceptions.
                }

                if (SessionChanged(sessions, session))
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }

                // When no token came back and the caller allowed refresh, one forced refresh is
                // tried now. The flag is then cleared so a later 401 response does not trigger a
                // second refresh.
                if (string.IsNullOrWhiteSpace(idToken) && refreshTokenOn401)
                {
                    try
                    {
                        idToken = await _getValidIdTokenAsync(true).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Ignore token retrieval exceptions.
                    }

                    if (SessionChanged(sessions, session))
                    {
                        return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                    }

                    refreshTokenOn401 = false;
                }

                // An authenticated call never goes out without a bearer token. This result is
                // produced locally, not by the server.
                if (string.IsNullOrWhiteSpace(idToken))
                {
                    return GatewayResponse.Fail(401, "Missing Firebase ID token", "missing_id_token");
                }

                // The token itself must belong to expectedUid, not just the session. This catches
                // a token issued for a different account than the one the caller pinned.
                if (expectedUid != null &&
                    !AccountSessionTracker.TokenMatchesAccount(idToken, expectedUid))
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }
            }

            if (SessionChanged(sessions, session))
            {
                return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
            }

            // The caller's payload is copied so adding expectedUid does not change the dictionary
            // the caller passed in.
            var requestPayload = payload != null
                ? new Dictionary<string, object>(payload)
                : new Dictionary<string, object>();
            if (expectedUid != null)
            {
                requestPayload["expectedUid"] = expectedUid;
            }
            // The same JSON string is reused for the 401 resend, so both attempts send identical
            // bodies.
            var requestJson = SerializePayload(requestPayload);
            var rawResponse = await SendJsonAsync(functionUrl, requestJson, idToken, cancellationToken).ConfigureAwait(false);

            if (SessionChanged(sessions, session))
            {
                return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
            }

            // Runs only when refresh was requested and not already used before sending. If the
            // refreshed token is empty, the original 401 response is returned unchanged.
            if (refreshTokenOn401 && includeAuthToken && rawResponse.StatusCode == 401)
            {
                string refreshedToken = null;
                try
                {
                    refreshedToken = await _getValidIdTokenAsync(true).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Ignore token retrieval exceptions.
                }

                if (SessionChanged(sessions, session))
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }

                if (string.IsNullOrWhiteSpace(refreshedToken))
                {
                    return rawResponse;
                }

                // The refreshed token is held to the same account rule as the first token before
                // it is used.
                if (expectedUid != null &&
                    !AccountSessionTracker.TokenMatchesAccount(refreshedToken, expectedUid))
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }

                idToken = refreshedToken;
                // This resend can itself return 400, in which case it still goes through the
                // wrapped retry below.
                rawResponse = await SendJsonAsync(functionUrl, requestJson, idToken, cancellationToken).ConfigureAwait(false);

                if (SessionChanged(sessions, session))
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }
            }

            // callableRequest compatibility: retry failed 400 responses using the legacy { "data": payload } wrapper.
            if (retryAsCallableOn400 && !rawResponse.IsSuccess && rawResponse.StatusCode == 400)
            {
                // The wrapped body nests the same requestPayload, including any expectedUid, under
                // a single "data" key.
                var callableWrappedJson = SerializePayload(new Dictionary<string, object>
                {
                    ["data"] = requestPayload
                });

                var callableResponse = await SendJsonAsync(functionUrl, callableWrappedJson, idToken, cancellationToken).ConfigureAwait(false);
                if (SessionChanged(sessions, session))
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }

                // The wrapped attempt's outcome is returned whether it succeeds or fails, so a
                // second 400 is not retried again.
                return callableResponse;
            }

            return rawResponse;
        }

        // Delta-seconds takes precedence over the HTTP-date form (RFC
        // 7231 §7.1.3); a date already in the past means retry now.
        internal static TimeSpan? ReadRetryAfter(
            System.Net.Http.Headers.RetryConditionHeaderValue header)
        {
            // A zero or negative delta yields null, just like an absent header. Example: a delta
            // of 30 seconds returns 30 seconds.
            if (header?.Delta is { } delta)
            {
                return delta > TimeSpan.Zero ? delta : null;
            }

            // The date is turned into a wait from the current UTC time. A date already reached
            // yields null.
            if (header?.Date is { } date)
            {
                var fromNow = date - DateTimeOffset.UtcNow;
                return fromNow > TimeSpan.Zero ? fromNow : null;
            }

            return null;
        }

        /// <summary>
        /// Sends one POST and maps every outcome to a GatewayResponse. Exceptions from the client
        /// are caught and returned as failures, never thrown.
        /// </summary>
        internal async Task<GatewayResponse> SendJsonAsync(
            string url,
            string requestJson,
            string idToken,
            CancellationToken cancellationToken)
        {
            // Both the request and the response are disposed when the method leaves, including on
            // every early return.
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
            };

            // A missing or blank token sends the request with no Authorization header at all,
            // which is how anonymous content calls go out.
            if (!string.IsNullOrWhiteSpace(idToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            }

            try
            {
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // Because the handler does not follow redirects, any 300 to 399 status arrives
                // here. It is refused without reading the body.
                if (IsRedirectStatusCode(response.StatusCode))
                {
                    return GatewayResponse.Fail((int)response.StatusCode, $"HTTP {(int)response.StatusCode}: Firebase Functions redirects are not allowed", "redirect_not_allowed");
                }

                var rawJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // The error text comes from the body when TryReadError finds one; otherwise it
                    // falls back to a generic form such as "HTTP 503".
                    var (errorText, errorCode) = TryReadError(rawJson);
                    var failed = GatewayResponse.Fail((int)response.StatusCode, errorText ?? $"HTTP {(int)response.StatusCode}", errorCode);
                    // Fail has no RetryAfter parameter, so its fields are copied into a new
                    // response that also carries the server's Retry-After wait.
                    return new GatewayResponse
                    {
                        IsSuccess = false,
                        StatusCode = failed.StatusCode,
                        ErrorMessage = failed.ErrorMessage,
                        ErrorCode = failed.ErrorCode,
                        RetryAfter = ReadRetryAfter(response.Headers.RetryAfter)
                    };
                }

                // An empty success body counts as success with RawJson "{}" and a default
                // JsonElement whose ValueKind is Undefined.
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                    return GatewayResponse.Success((int)response.StatusCode, "{}", default);
                }
                
                try
                {
                    // A top-level object with a "data" property has that value returned as the
                    // payload; any other JSON returns its whole root. Clone keeps the element
                    // usable after the document is disposed at the end of this block.
                    using var document = JsonDocument.Parse(rawJson);
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty("data", out var data))
                    {
                        return GatewayResponse.Success((int)response.StatusCode, rawJson, data.Clone());
                    }

                    return GatewayResponse.Success((int)response.StatusCode, rawJson, document.RootElement.Clone());
                }
                catch (JsonException ex)
                {
                    // A 2xx status whose body is not valid JSON becomes a failure that still
                    // carries the 2xx status. Because the status is not 400, PostAsync will not
                    // retry it as wrapped.
                    return GatewayResponse.Fail((int)response.StatusCode, $"Malformed JSON: {ex.Message}", "malformed_response");
                }
            }
            catch (TaskCanceledException)
            {
                // Catches both the client timeout and cancellation by the caller's token, and
                // reports both as 408 "timeout".
                return GatewayResponse.Fail(408, "Request timed out", "timeout");
            }
            catch (HttpRequestException ex)
            {
                // Status 0 marks a failure where no HTTP response was received.
                return GatewayResponse.Fail(0, ex.Message, "network_error");
            }
            catch (Exception ex)
            {
                return GatewayResponse.Fail(0, ex.Message, "unexpected_error");
            }
        }

        /// <summary>
        /// Accepts an ASCII letter followed by ASCII letters or digits, from 1 to 128 characters
        /// long. Example: "windowsGetEntitlement" passes, while "1abc", "a/b" and "a?x" fail. This
        /// means the appended name cannot add a path segment, a query or a fragment to the URL.
        /// </summary>
        internal static bool IsValidFunctionName(string functionName)
        {
            if (string.IsNullOrEmpty(functionName) ||
                functionName.Length > MaximumFunctionNameLength ||
                !IsAsciiLetter(functionName[0]))
            {
                return false;
            }

            for (var index = 1; index < functionName.Length; index++)
            {
                var character = functionName[index];
                if (IsAsciiLetter(character) || character is >= '0' and <= '9')
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Example: 301 and 307 count as redirects, but 200 and 400 do not.
        /// </summary>
        internal static bool IsRedirectStatusCode(HttpStatusCode statusCode)
        {
            var code = (int)statusCode;
            return code is >= 300 and <= 399;
        }

        /// <summary>
        /// Uses explicit ranges so non-ASCII letters, which char.IsLetter would accept, are
        /// rejected.
        /// </summary>
        private static bool IsAsciiLetter(char character)
            => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z';

        private static Task<string> GetProductionIdTokenAsync(bool forceRefresh)
        {
            return AuthService.Instance.GetValidIdTokenAsync(forceRefresh);
        }

        /// <summary>
        /// If serialization throws, for example on a value the serializer cannot handle, an empty
        /// object is sent instead of failing the call.
        /// </summary>
        private static string SerializePayload(IDictionary<string, object> payload)
        {
            try
            {
                return JsonSerializer.Serialize(payload, new JsonSerializerOptions
                {
                    WriteIndented = false
                });
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>
        /// The result uses case-insensitive keys, so two categories that differ only in letter case
        /// collapse into one, and the later entry wins. Values that are strings or not
        /// IEnumerable&lt;object&gt; pass through unchanged; through covariance, only sequences of
        /// reference-type elements match. Within a matching sequence, rows that are not
        /// string-keyed dictionaries are dropped, and each kept row is copied and date-normalized.
        /// </summary>
        private static Dictionary<string, object> NormalizeProgressCategoriesPayload(
            Dictionary<string, object>? categoriesPayload)
        {
            var normalizedCategories = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (categoriesPayload == null || categoriesPayload.Count == 0)
            {
                return normalizedCategories;
            }

            foreach (var entry in categoriesPayload)
            {
                if (entry.Value is not IEnumerable<object> rawCategoryRows || entry.Value is string)
                {
                    normalizedCategories[entry.Key] = entry.Value;
                    continue;
                }

                var normalizedRows = new List<Dictionary<string, object>>();
                foreach (var rowValue in rawCategoryRows)
                {
                    if (!TryConvertToObjectMap(rowValue, out var rowMap))
                    {
                        continue;
                    }

                    normalizedRows.Add(NormalizeProgressDocumentDates(entry.Key, rowMap));
                }

                normalizedCategories[entry.Key] = normalizedRows;
            }

            return normalizedCategories;
        }

        /// <summary>
        /// Works on a copy, so the caller's row dictionary is not modified. Only the "uav"
        /// category, matched in any letter case, also normalizes dateTaken inside each entry of its
        /// targets list.
        /// </summary>
        private static Dictionary<string, object> NormalizeProgressDocumentDates(
            string categoryKey,
            Dictionary<string, object> document)
        {
            var normalizedDocument = new Dictionary<string, object>(document, StringComparer.Ordinal);
            NormalizeDateField(normalizedDocument, "dateTaken");
            NormalizeDateField(normalizedDocument, "completedAt");
            NormalizeSyncMetadataDateFields(normalizedDocument);

            if (string.Equals(categoryKey, "uav", StringComparison.OrdinalIgnoreCase) &&
                normalizedDocument.TryGetValue("targets", out var targetsValue) &&
                targetsValue is IEnumerable<object> targets &&
                targetsValue is not string)
            {
                var normalizedTargets = new List<object>();
                foreach (var targetValue in targets)
                {
                    // Unlike category rows, target entries that are not dictionaries are kept as
                    // they are rather than dropped.
                    if (!TryConvertToObjectMap(targetValue, out var targetMap))
                    {
                        normalizedTargets.Add(targetValue);
                        continue;
                    }

                    NormalizeDateField(targetMap, "dateTaken");
                    normalizedTargets.Add(targetMap);
                }

                normalizedDocument["targets"] = normalizedTargets;
            }

            return normalizedDocument;
        }

        /// <summary>
        /// TryConvertToObjectMap returns a copy, so the normalized map must be written back into
        /// the document or its new dates would be lost. If syncMetadata is missing or not a
        /// dictionary, the document is left untouched.
        /// </summary>
        private static void NormalizeSyncMetadataDateFields(Dictionary<string, object> document)
        {
            if (!document.TryGetValue("syncMetadata", out var metadataValue) ||
                !TryConvertToObjectMap(metadataValue, out var metadataMap))
            {
                return;
            }

            NormalizeDateField(metadataMap, "createdAt");
            NormalizeDateField(metadataMap, "modifiedAt");
            NormalizeDateField(metadataMap, "syncedAt");
            document["syncMetadata"] = metadataMap;
        }

        /// <summary>
        /// A missing key, a null value or a value that cannot be read as a date is left exactly as
        /// it was. A readable value is replaced by a round-trip "O" string of its UTC time, which
        /// ends in "Z".
        /// </summary>
        private static void NormalizeDateField(Dictionary<string, object> map, string key)
        {
            if (!map.TryGetValue(key, out var value) || value == null)
            {
                return;
            }

            if (!TryNormalizeDateValue(value, out var normalizedDateTime))
            {
                return;
            }

            map[key] = normalizedDateTime.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts DateTime, DateTimeOffset, text and the four numeric types; any other type, such
        /// as decimal, is not converted. Text is first tried as a date, and then as a number of
        /// epoch seconds or milliseconds.
        /// </summary>
        private static bool TryNormalizeDateValue(object rawValue, out DateTime normalizedUtcDate)
        {
            switch (rawValue)
            {
                case DateTime dateValue:
                    normalizedUtcDate = NormalizeToUtcDateTime(dateValue);
                    return true;
                case DateTimeOffset dateTimeOffsetValue:
                    normalizedUtcDate = dateTimeOffsetValue.UtcDateTime;
                    return true;
                case string stringValue:
                {
                    var trimmedValue = stringValue.Trim();
                    if (string.IsNullOrWhiteSpace(trimmedValue))
                    {
                        break;
                    }

                    // AssumeUniversal makes text without an offset count as UTC. Text that carries
                    // an offset is shifted to UTC.
                    if (DateTimeOffset.TryParse(
                            trimmedValue,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces,
                            out var dateTimeOffset))
                    {
                        normalizedUtcDate = dateTimeOffset.UtcDateTime;
                        return true;
                    }

                    if (double.TryParse(
                            trimmedValue,
                            NumberStyles.Any,
                            CultureInfo.InvariantCulture,
                            out var numericValue) &&
                        TryConvertUnixEpochToUtcDateTime(numericValue, out var parsedStringDate))
                    {
                        normalizedUtcDate = parsedStringDate;
                        return true;
                    }

                    break;
                }
                // int, long and float are widened to double and go through the same epoch rules as
                // double values.
                case int intValue:
                    if (TryConvertUnixEpochToUtcDateTime(intValue, out var intDate))
                    {
                        normalizedUtcDate = intDate;
                        return true;
                    }
                    break;
                case long longValue:
                    if (TryConvertUnixEpochToUtcDateTime(longValue, out var longDate))
                    {
                        normalizedUtcDate = longDate;
                        return true;
                    }
                    break;
                case float floatValue:
                    if (TryConvertUnixEpochToUtcDateTime(floatValue, out var floatDate))
                    {
                        normalizedUtcDate = floatDate;
                        return true;
                    }
                    break;
                case double doubleValue:
                    if (TryConvertUnixEpochToUtcDateTime(doubleValue, out var doubleDate))
                    {
                        normalizedUtcDate = doubleDate;
                        return true;
                    }
                    break;
            }

            normalizedUtcDate = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Chooses the unit by magnitude. Example: 1.7e9 is read as seconds and 1.7e12 as
        /// milliseconds, while 5e8 is below both thresholds and is rejected. Fractions are
        /// truncated toward zero, and negative values are read as times before 1970.
        /// </summary>
        private static bool TryConvertUnixEpochToUtcDateTime(double rawNumericValue, out DateTime utcDate)
        {
            utcDate = DateTime.MinValue;
            if (double.IsNaN(rawNumericValue) || double.IsInfinity(rawNumericValue))
            {
                return false;
            }

            var absoluteValue = Math.Abs(rawNumericValue);
            // An overflow in Convert.ToInt64 or an out-of-range epoch in the FromUnixTime calls is
            // caught and reported as false rather than thrown.
            try
            {
                // Epoch seconds are typically ~1.7e9 while epoch milliseconds are
                // typically ~1.7e12 for current-era values.
                if (absoluteValue >= 1e11)
                {
                    var epochMillis = Convert.ToInt64(Math.Truncate(rawNumericValue));
                    utcDate = DateTimeOffset.FromUnixTimeMilliseconds(epochMillis).UtcDateTime;
                    return true;
                }

                if (absoluteValue >= 1e9)
                {
                    var epochSeconds = Convert.ToInt64(Math.Truncate(rawNumericValue));
                    utcDate = DateTimeOffset.FromUnixTimeSeconds(epochSeconds).UtcDateTime;
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Both branches copy into a new dictionary with ordinal keys, so callers can change the
        /// result without touching the source.
        /// </summary>
        private static bool TryConvertToObjectMap(
            object? rawValue,
            out Dictionary<string, object>? map)
        {
            if (rawValue is Dictionary<string, object> dictionaryValue)
            {
                map = new Dictionary<string, object>(dictionaryValue, StringComparer.Ordinal);
                return true;
            }

            if (rawValue is IDictionary<string, object> readonlyDictionaryValue)
            {
                map = new Dictionary<string, object>(readonlyDictionaryValue, StringComparer.Ordinal);
                return true;
            }

            map = null;
            return false;
        }

        /// <summary>
        /// An Unspecified kind is treated as local time before conversion. A Utc value is returned
        /// unchanged.
        /// </summary>
        private static DateTime NormalizeToUtcDateTime(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
            }

            return dateTime.Kind == DateTimeKind.Utc
                ? dateTime
                : dateTime.ToUniversalTime();
        }

        /// <summary>
        /// Looks for an error string, then error.message and error.code, then top-level message and
        /// errorCode, taking the first value found for each. Example: an object with a nested error
        /// message and code returns both; a top-level message with errorCode returns those. A body
        /// that is not a JSON object, or does not parse, is returned whole as the message with no
        /// code.
        /// </summary>
        private static (string? ErrorMessage, string? ErrorCode) TryReadError(string? rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return (null, null);
            }

            try
            {
                using var document = JsonDocument.Parse(rawJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return (rawJson, null);
                }

                string? message = null;
                string? code = null;

                if (document.RootElement.TryGetProperty("error", out var errorElement))
                {
                    if (errorElement.ValueKind == JsonValueKind.String)
                    {
                        message = errorElement.GetString();
                    }
                    else if (errorElement.ValueKind == JsonValueKind.Object)
                    {
                        if (errorElement.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String)
                        {
                            message = messageElement.GetString();
                        }

                        if (errorElement.TryGetProperty("code", out var codeElement) && codeElement.ValueKind == JsonValueKind.String)
                        {
                            code = codeElement.GetString();
                        }
                    }
                }

                if (string.IsNullOrEmpty(message) && document.RootElement.TryGetProperty("message", out var rootMessageElement) && rootMessageElement.ValueKind == JsonValueKind.String)
                {
                    message = rootMessageElement.GetString();
                }

                if (string.IsNullOrEmpty(code) && document.RootElement.TryGetProperty("errorCode", out var rootErrorCodeElement) && rootErrorCodeElement.ValueKind == JsonValueKind.String)
                {
                    code = rootErrorCodeElement.GetString();
                }

                return (message, code);
            }
            catch
            {
                return (rawJson, null);
            }
        }

        // An in-flight request must not continue once the active account has
        // changed. Checked after each `await` rather than only at the end so a
        // sign-out that landed during the network call cancels the request
        // mid-flight instead of finishing it.
        private static bool SessionChanged(AccountSessionTracker sessions, AccountSessionTracker.Snapshot session)
            => sessions != null && !sessions.IsCurrent(session);

        /// <summary>
        /// StatusCode 0 means no HTTP response was received. 408 and 409 can also be produced
        /// locally for timeouts and account changes. RetryAfter is only set for HTTP error
        /// responses from SendJsonAsync.
        /// </summary>
        public sealed class GatewayResponse
        {
            public bool IsSuccess { get; init; }
            public int StatusCode { get; init; }
            public string? RawJson { get; init; }
            public JsonElement? Payload { get; init; }
            public string? ErrorMessage { get; init; }
            public string? ErrorCode { get; init; }
            public TimeSpan? RetryAfter { get; init; }

            /// <summary>
            /// Payload holds the "data" value or the whole JSON root, as chosen in SendJsonAsync.
            /// RawJson always keeps the full body text.
            /// </summary>
            public static GatewayResponse Success(int status, string rawJson, JsonElement payload)
            {
                return new GatewayResponse
                {
                    IsSuccess = true,
                    StatusCode = status,
                    RawJson = rawJson,
                    Payload = payload
                };
            }

            /// <summary>
            /// Leaves RawJson, Payload and RetryAfter unset. SendJsonAsync builds its own response
            /// when it needs RetryAfter.
            /// </summary>
            public static GatewayResponse Fail(int status, string message, string? errorCode = null)
            {
                return new GatewayResponse
                {
                    IsSuccess = false,
                    StatusCode = status,
                    ErrorMessage = message,
                    ErrorCode = errorCode
                };
            }
        }
    }
}
