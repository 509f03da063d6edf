/*
 * Sends authenticated or anonymous POST requests to named Firebase Functions endpoints and turns
 * every outcome into a GatewayResponse instead of throwing. Each public endpoint method builds a
 * small payload dictionary and calls PostAsync. PostAsync validates the function name and the
 * configured origin, then captures the current account session and fetches an ID token. It checks
 * after each await that the session has not changed, and sends through SendJsonAsync, retrying
 * once with a callable-style body on HTTP 400. Progress batches first pass through a normalization
 * chain that rewrites known date fields as UTC round-trip strings.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Services
{
    /// <summary>
    /// Gateway service for Firebase Functions on Windows platform.
    /// Provides methods for HTTP requests to Firebase Functions with proper authentication,
    /// error handling, and retry logic.
    /// </summary>
    public sealed class WindowsFunctionsGatewayService
    {
        /// <summary>
        /// Shared client reused by every request; the production instance gets one from
        /// CreateHttpClient with redirects disabled and a 12-second timeout.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Token source whose bool argument is the force-refresh flag passed to AuthService;
        /// PostAsync always calls it with false.
        /// </summary>
        private readonly Func<bool, System.Threading.Tasks.Task<string>> _getValidIdTokenAsync;
        /// <summary>
        /// Upper bound checked by IsValidFunctionName; longer names are rejected before any URL is
        /// built.
        /// </summary>
        private const int MaximumFunctionNameLength = 128;

        /// <summary>
        /// Gateway response containing success/failure status and data.
        /// </summary>
        public sealed class GatewayResponse
        {
            /// <summary>
            /// False both for HTTP errors and for failures detected before or instead of a
            /// response.
            /// </summary>
            public bool IsSuccess { get; init; }
            /// <summary>
            /// 0 means no HTTP status was received, as with local validation failures, network
            /// errors and unexpected exceptions; 408 also stands for a timeout or cancellation, and
            /// 409 for a changed account session.
            /// </summary>
            public int StatusCode { get; init; }
            public string? RawJson { get; init; }
            /// <summary>
            /// Holds the body's "data" property when the root is an object that has one, otherwise
            /// the whole root element.
            /// </summary>
            public JsonElement? Payload { get; init; }
            public string? ErrorMessage { get; init; }
            public string? ErrorCode { get; init; }

            /// <summary>
            /// An empty response body arrives here as default(JsonElement), so Payload is non-null
            /// but its ValueKind is Undefined.
            /// </summary>
            public static GatewayResponse Success(int status, string rawJson, JsonElement payload) => new GatewayResponse
            {
                IsSuccess = true,
                StatusCode = status,
                RawJson = rawJson,
                Payload = payload
            };

            /// <summary>
            /// Codes used in this file include invalid_function_name, account_session_changed,
            /// missing_id_token, timeout and network_error, or whatever code TryReadError finds in
            /// the server body.
            /// </summary>
            public static GatewayResponse Fail(int status, string message, string? errorCode = null) => new GatewayResponse
            {
                IsSuccess = false,
                StatusCode = status,
                ErrorMessage = message,
                ErrorCode = errorCode
            };
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even if several threads ask
        /// for it at the same time.
        /// </summary>
        private static readonly Lazy<WindowsFunctionsGatewayService> Singleton = new(() => new WindowsFunctionsGatewayService());
        /// <summary>
        /// When this elapses, HttpClient throws TaskCanceledException, which SendJsonAsync reports
        /// as 408 "timeout".
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);

        public static WindowsFunctionsGatewayService Instance => Singleton.Value;

        /// <summary>
        /// Used only by the Singleton initializer; it wires the production HTTP client and
        /// AuthService token source.
        /// </summary>
        private WindowsFunctionsGatewayService()
            : this(CreateHttpClient(), GetProductionIdTokenAsync)
        {
        }

        /// <summary>
        /// Accepts an external HttpClient but keeps the production token source, so a client built
        /// elsewhere does not inherit the redirect and timeout settings of CreateHttpClient.
        /// </summary>
        internal WindowsFunctionsGatewayService(HttpClient httpClient)
            : this(httpClient, GetProductionIdTokenAsync)
        {
        }

        /// <summary>
        /// Both dependencies are required; null throws here, not on the first request.
        /// </summary>
        internal WindowsFunctionsGatewayService(
            HttpClient httpClient,
            Func<bool, System.Threading.Tasks.Task<string>> getValidIdTokenAsync)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _getValidIdTokenAsync = getValidIdTokenAsync ?? throw new ArgumentNullException(nameof(getValidIdTokenAsync));
        }

        internal static HttpClient CreateHttpClient()
        {
            // Never allow redirects away from the already-allow-listed Functions origin. A redirected
            // request would otherwise carry the Firebase bearer token to an unrelated host.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            return new HttpClient(handler)
            {
                Timeout = RequestTimeout
            };
        }

        /// <summary>
        /// Calls Firebase Functions endpoint to get user entitlement.
        /// </summary>
        public Task<GatewayResponse> GetEntitlementAsync(
            CancellationToken cancellationToken = default,
            string? expectedUid = null)
            => PostAsync("windowsGetEntitlement", payload: null, includeAuthToken: true, cancellationToken, expectedUid);

        /// <summary>
        /// Calls Firebase Functions endpoint to list user's devices.
        /// </summary>
        public Task<GatewayResponse> ListDevicesAsync(string? currentDeviceId = null, CancellationToken cancellationToken = default)
        {
            // With no device id this stays empty and is sent as an empty JSON object, not omitted.
            var payload = new Dictionary<string, object?>();
            if (!string.IsNullOrWhiteSpace(currentDeviceId))
            {
                payload["currentDeviceId"] = currentDeviceId;
            }
            return PostAsync("windowsListDevices", payload, true, cancellationToken);
        }

        /// <summary>
        /// Upserts a user document (preferences or individual_record).
        /// </summary>
        /// <param name="payload">Payload containing type, data, and deviceId</param>
        public Task<GatewayResponse> UpsertUserDocumentAsync(IDictionary<string, object?> payload, CancellationToken cancellationToken = default)
            => PostAsync("windowsUpsertUserDocument", payload, true, cancellationToken);

        /// <summary>
        /// Submits feedback for a question.
        /// </summary>
        public Task<GatewayResponse> SubmitFeedbackAsync(IDictionary<string, object?> payload, CancellationToken cancellationToken = default)
            => PostAsync("windowsSubmitFeedback", payload, true, cancellationToken);

        // MARK: Content methods

        /// <summary>
        /// Gets content version for a channel (published or testing).
        /// </summary>
        public Task<GatewayResponse> GetContentVersionAsync(string channel = "published", CancellationToken cancellationToken = default)
        {
            // A blank channel falls back to "published" in the body. Authentication is requested
            // only when the channel is exactly "testing" in any case, so published content is
            // fetched without a token.
            var payload = new Dictionary<string, object?> { ["channel"] = string.IsNullOrWhiteSpace(channel) ? "published" : channel };
            var isTesting = string.Equals(channel, "testing", StringComparison.OrdinalIgnoreCase);
            return PostAsync("windowsGetContentVersion", payload, isTesting, cancellationToken);
        }

        /// <summary>
        /// Gets content questions for a version and subject.
        /// </summary>
        public Task<GatewayResponse> GetContentQuestionsAsync(string versionId, string subject, CancellationToken cancellationToken = default)
        {
            // Arguments are forwarded unchecked; a null versionId or subject is serialized as JSON
            // null. All content-listing calls below send no token.
            var payload = new Dictionary<string, object?> { ["versionId"] = versionId, ["subject"] = subject };
            return PostAsync("windowsGetContentQuestions", payload, false, cancellationToken);
        }

        /// <summary>
        /// Gets content lessons for a version.
        /// </summary>
        public Task<GatewayResponse> GetContentLessonsAsync(string versionId, CancellationToken cancellationToken = default)
        {
            var payload = new Dictionary<string, object?> { ["versionId"] = versionId };
            return PostAsync("windowsGetContentLessons", payload, false, cancellationToken);
        }

        /// <summary>
        /// Gets content ordering for a version and document.
        /// </summary>
        public Task<GatewayResponse> GetContentOrderingAsync(string versionId, string documentName, CancellationToken cancellationToken = default)
        {
            var payload = new Dictionary<string, object?> { ["versionId"] = versionId, ["documentName"] = documentName };
            return PostAsync("windowsGetContentOrdering", payload, false, cancellationToken);
        }

        /// <summary>
        /// Gets content profiles for a version.
        /// </summary>
        public Task<GatewayResponse> GetContentProfilesAsync(string versionId, CancellationToken cancellationToken = default)
        {
            var payload = new Dictionary<string, object?> { ["versionId"] = versionId };
            return PostAsync("windowsGetContentProfiles", payload, false, cancellationToken);
        }

        // MARK: Progress methods

        /// <summary>
        /// Gets progress snapshot for the current user.
        /// </summary>
        public Task<GatewayResponse> GetProgressSnapshotAsync(
            CancellationToken cancellationToken = default,
            string? expectedUid = null)
            => PostAsync("windowsGetProgressSnapshot", payload: null, true, cancellationToken, expectedUid);

        /// <summary>
        /// Gets progress metadata only (no categories) for sync comparison.
        /// </summary>
        public Task<GatewayResponse> GetProgressMetadataAsync(
            CancellationToken cancellationToken = default,
            string? expectedUid = null)
            => PostAsync("windowsGetProgressSnapshot", ProgressMetadataPayload(), true, cancellationToken, expectedUid);

        /// <summary>
        /// Targets the same function as the full snapshot; this flag is the only difference in the
        /// request.
        /// </summary>
        internal static Dictionary<string, object?> ProgressMetadataPayload() => new() { ["metadataOnly"] = true };

        /// <summary>
        /// Pushes batched progress data for multiple categories.
        /// </summary>
        public Task<GatewayResponse> PushProgressBatchAsync(
            Dictionary<string, object?> categoriesPayload,
            string deviceId,
            bool updateMetadata = true,
            CancellationToken cancellationToken = default,
            string? expectedUid = null)
        {
            // Date fields are rewritten before wrapping. A null or empty categories dictionary
            // becomes an empty object, and a null deviceId is sent as an empty string.
            var normalizedCategories = NormalizeProgressCategoriesPayload(categoriesPayload);
            var payload = new Dictionary<string, object?>
            {
                ["categories"] = normalizedCategories,
                ["deviceId"] = deviceId ?? string.Empty,
                ["updateMetadata"] = updateMetadata
            };
            return PostAsync("windowsPushProgressBatch", payload, true, cancellationToken, expectedUid);
        }

        /// <summary>
        /// Core method that sends a POST request to Firebase Functions with retry logic.
        /// </summary>
        /// <param name="functionName">Name of the Firebase function to call</param>
        /// <param name="payload">Request payload (can be null)</param>
        /// <param name="includeAuthToken">Whether to include Firebase authentication token</param>
        /// <param name="cancellationToken">Cancellation token for the request</param>
        /// <returns>Gateway response containing success/failure status and data</returns>
        public async Task<GatewayResponse> PostAsync(
            string functionName,
            IDictionary<string, object?>? payload,
            bool includeAuthToken,
            CancellationToken cancellationToken,
            string? expectedUid = null)
        {
            // Runs before any URL is built. Because only ASCII letters and digits pass, the name
            // cannot add path separators, query strings or fragments to the endpoint.
            if (!IsValidFunctionName(functionName))
            {
                return GatewayResponse.Fail(0, "Function name is not allowed", "invalid_function_name");
            }

            // An environment switch checked on every call; when it reports disabled, no token is
            // fetched and nothing is sent.
            if (FunctionsOriginPolicy.IsFunctionsNetworkDisabled(Environment.GetEnvironmentVariable("AFOQT_TEST_DISABLE_FIREBASE_FUNCTIONS_NETWORK")))
            {
                return GatewayResponse.Fail(0, "Firebase Functions network access is disabled", "functions_network_disabled");
            }

            // A base URL that the origin policy rejects stops the call before the bearer token is
            // read.
            if (!FunctionsOriginPolicy.TryNormalizeAllowedOrigin(FirebaseInitializer.FunctionsBaseUrl, false, out var allowedOrigin))
            {
                return GatewayResponse.Fail(0, "Functions base URL is not allowed", "functions_origin_not_allowed");
            }

            // Trailing slashes on the origin are trimmed, so an origin ending in "/" still gives
            // exactly one separator before the function name.
            var url = allowedOrigin.TrimEnd('/') + "/" + functionName;

            // Session tracking applies only to authenticated calls; anonymous calls leave
            // authSessions null, so SessionChanged always returns null for them.
            var authSessions = includeAuthToken ? AuthService.Instance.Sessions : null;
            var authSnapshot = authSessions?.Capture() ?? default(AccountSessionTracker.Snapshot);
            // Compares the live session with the snapshot taken before any await, letting each
            // later check detect a sign-out or account switch that happened mid-request.
            AccountSessionTracker? SessionChanged()
                => authSessions != null && !authSessions.IsCurrent(authSnapshot) ? authSessions : null;
            // The expected uid must match the captured uid ordinally, so a caller that targets one
            // account cannot have its request sent under another.
            if (expectedUid != null && !string.Equals(expectedUid, authSnapshot.Uid, StringComparison.Ordinal))
            {
                return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
            }

            string? idToken = null;
            if (includeAuthToken)
            {
                // Any exception from the token source is swallowed; idToken stays null and the
                // call ends below as 401 missing_id_token.
                try
                {
                    idToken = await _getValidIdTokenAsync(false)
                        .ConfigureAwait(false);
                }
                catch (Exception)
                {
                }

                // Checked before the token tests so that a session switch during the token await
                // reports 409, not 401.
                if (SessionChanged() != null)
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }
                if (string.IsNullOrWhiteSpace(idToken))
                {
                    return GatewayResponse.Fail(401, "Missing Firebase ID token", "missing_id_token");
                }
                // Even with an unchanged session, the token itself must belong to the expected
                // account before it is attached.
                if (expectedUid != null && !AccountSessionTracker.TokenMatchesAccount(idToken, expectedUid))
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }
            }

            // Re-checks just before building the request; for anonymous calls this never fails.
            if (SessionChanged() != null)
            {
                return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
            }

            // Copies the caller's dictionary so adding expectedUid here does not change the
            // caller's payload object.
            var requestPayload = new Dictionary<string, object?>(payload ?? new Dictionary<string, object?>());
            if (expectedUid != null)
            {
                requestPayload["expectedUid"] = expectedUid;
            }
            // If serialization throws, the request still goes out with "{}" as its body.
            var requestJson = SerializePayload(requestPayload);

            // First attempt: send the payload directly as the body.
            var firstResult = await SendJsonAsync(url, requestJson, idToken, cancellationToken)
                .ConfigureAwait(false);
            // A response received after the session changed is discarded, so its data is never
            // handed to the new account's caller.
            if (SessionChanged() != null)
            {
                return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
            }

            // If the first attempt is rejected, retry as a callable body containing `data`.
            if (!firstResult.IsSuccess && firstResult.StatusCode == 400)
            {
                // The wrapped body reuses requestPayload, so expectedUid is kept inside "data" on
                // the retry.
                var directPayload = new Dictionary<string, object?> { ["data"] = requestPayload };
                var directJson = SerializePayload(directPayload);
                var secondResult = await SendJsonAsync(url, directJson, idToken, cancellationToken)
                    .ConfigureAwait(false);
                if (SessionChanged() != null)
                {
                    return GatewayResponse.Fail(409, "Account session changed", "account_session_changed");
                }
                // The second result is final whether it succeeded or failed; there is no third
                // attempt.
                return secondResult;
            }

            return firstResult;
        }

        /// <summary>
        /// Never throws for request failures: redirects, non-success statuses, malformed JSON,
        /// timeouts and exceptions are all returned as Fail responses.
        /// </summary>
        internal async Task<GatewayResponse> SendJsonAsync(string url, string requestJson, string? idToken, CancellationToken cancellationToken)
        {
            // The request and its content are disposed when this method returns.
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
            };

            // Anonymous calls arrive with a null token and are sent without an Authorization
            // header.
            if (!string.IsNullOrWhiteSpace(idToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            }

            try
            {
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // With auto-redirect off, a 3xx reaches this point. It is reported as a failure
                // without reading the body or following the Location header.
                if (IsRedirectStatusCode(response.StatusCode))
                {
                    return GatewayResponse.Fail((int)response.StatusCode, $"HTTP {(int)response.StatusCode}: Firebase Functions redirects are not allowed", "redirect_not_allowed");
                }
                var rawText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // Falls back to "HTTP 500"-style text when the body yields no message; the
                    // code may stay null.
                    var (message, code) = TryReadError(rawText);
                    return GatewayResponse.Fail((int)response.StatusCode, message ?? $"HTTP {(int)response.StatusCode}", code);
                }

                // Parse JSON response
                if (string.IsNullOrWhiteSpace(rawText))
                {
                    // An empty success body is treated as success with "{}" as the raw text and an
                    // Undefined payload.
                    return GatewayResponse.Success((int)response.StatusCode, "{}", default);
                }

                try
                {
                    // The document is disposed on exit, which is why the elements below are cloned
                    // before being returned.
                    using var document = JsonDocument.Parse(rawText);
                    // Unwraps the callable-style {"data": ...} envelope only when the root is an
                    // object; arrays and primitive roots are returned whole.
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty("data", out var dataProperty))
                    {
                        return GatewayResponse.Success((int)response.StatusCode, rawText, dataProperty.Clone());
                    }
                    return GatewayResponse.Success((int)response.StatusCode, rawText, document.RootElement.Clone());
                }
                catch (JsonException ex)
                {
                    // A success status with a body that is not JSON still counts as a failure.
                    return GatewayResponse.Fail((int)response.StatusCode, $"Malformed JSON: {ex.Message}", "malformed_response");
                }
            }
            catch (TaskCanceledException)
            {
                // This covers both the client timeout and cancellation through the caller's token,
                // since both surface as TaskCanceledException.
                return GatewayResponse.Fail(408, "Request timed out", "timeout");
            }
            catch (HttpRequestException ex)
            {
                // Connection-level failures have no HTTP status, so 0 is reported.
                return GatewayResponse.Fail(0, ex.Message, "network_error");
            }
            catch (Exception ex)
            {
                return GatewayResponse.Fail(0, ex.Message, "unexpected_error");
            }
        }

        /// <summary>
        /// Accepts 1 to 128 characters: an ASCII letter first, then ASCII letters or digits. For
        /// example "windowsGetEntitlement" passes, "1abc" fails on its first character and
        /// "get-entitlement" fails at the hyphen.
        /// </summary>
        internal static bool IsValidFunctionName(string? functionName)
        {
            if (string.IsNullOrEmpty(functionName)
                || functionName.Length > MaximumFunctionNameLength
                || !IsAsciiLetter(functionName[0]))
            {
                return false;
            }

            for (var index = 1; index < functionName.Length; index++)
            {
                var character = functionName[index];
                if (!IsAsciiLetter(character) && (character < '0' || character > '9'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Covers the whole 3xx range inclusively, so 300, 302 and 308 all count as redirects.
        /// </summary>
        internal static bool IsRedirectStatusCode(System.Net.HttpStatusCode statusCode)
        {
            var status = (int)statusCode;
            return status >= 300 && status <= 399;
        }

        /// <summary>
        /// Limited to A-Z and a-z so that Unicode letters accepted by char.IsLetter cannot enter
        /// the URL.
        /// </summary>
        private static bool IsAsciiLetter(char character)
            => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z';

        private static Task<string> GetProductionIdTokenAsync(bool forceRefresh)
            => AuthService.Instance.GetValidIdTokenAsync(forceRefresh);

        /// <summary>
        /// Serialization uses the runtime types of the values; any exception collapses the body to
        /// an empty object.
        /// </summary>
        private static string SerializePayload(IDictionary<string, object?> payload)
        {
            try
            {
                return JsonSerializer.Serialize(payload);
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>
        /// Keys are matched case-insensitively, so two categories differing only in case collapse
        /// into one and the later entry wins. A value that is a sequence of reference-type items
        /// becomes a list holding copies of its string-keyed dictionary elements with dates
        /// normalized; other elements are dropped. Every other value, including lists of value
        /// types such as List&lt;int&gt;, which is not an IEnumerable&lt;object?&gt;, is passed
        /// through unchanged.
        /// </summary>
        private static Dictionary<string, object?> NormalizeProgressCategoriesPayload(Dictionary<string, object?>? categoriesPayload)
        {
            var normalized = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (categoriesPayload == null || categoriesPayload.Count == 0)
            {
                return normalized;
            }

            foreach (var category in categoriesPayload)
            {
                if (category.Value is IEnumerable<object?> documentList && category.Value is not string)
                {
                    var normalizedList = new List<Dictionary<string, object?>>();
                    foreach (var raw in documentList)
                    {
                        if (TryConvertToObjectMap(raw, out var doc))
                        {
                            normalizedList.Add(NormalizeProgressDocumentDates(category.Key, doc));
                        }
                    }
                    normalized[category.Key] = normalizedList;
                    continue;
                }

                normalized[category.Key] = category.Value;
            }

            return normalized;
        }

        /// <summary>
        /// Works on an ordinal-keyed copy so the caller's document is left untouched. Only
        /// dateTaken, completedAt and the syncMetadata dates are rewritten, plus target dates for
        /// the "uav" category.
        /// </summary>
        private static Dictionary<string, object?> NormalizeProgressDocumentDates(string categoryKey, Dictionary<string, object?> document)
        {
            var normalizedDocument = new Dictionary<string, object?>(document, StringComparer.Ordinal);

            NormalizeDateField(normalizedDocument, "dateTaken");
            NormalizeDateField(normalizedDocument, "completedAt");
            NormalizeSyncMetadataDateFields(normalizedDocument);

            if (string.Equals(categoryKey, "uav", StringComparison.OrdinalIgnoreCase)
                && normalizedDocument.TryGetValue("targets", out var targets)
                && targets is IEnumerable<object?> targetList
                && targets is not string)
            {
                // Unlike the category lists, target elements that are not dictionaries are kept as
                // they are rather than dropped.
                var normalizedTargets = new List<object?>();
                foreach (var rawTarget in targetList)
                {
                    if (TryConvertToObjectMap(rawTarget, out var targetMap))
                    {
                        NormalizeDateField(targetMap, "dateTaken");
                        normalizedTargets.Add(targetMap);
                    }
                    else
                    {
                        normalizedTargets.Add(rawTarget);
                    }
                }
                normalizedDocument["targets"] = normalizedTargets;
            }

            return normalizedDocument;
        }

        /// <summary>
        /// A missing syncMetadata entry or one that is not a string-keyed dictionary is left alone.
        /// Otherwise a normalized copy replaces the original entry.
        /// </summary>
        private static void NormalizeSyncMetadataDateFields(Dictionary<string, object?> document)
        {
            if (!document.TryGetValue("syncMetadata", out var rawMetadata) || !TryConvertToObjectMap(rawMetadata, out var metadata))
            {
                return;
            }

            NormalizeDateField(metadata, "createdAt");
            NormalizeDateField(metadata, "modifiedAt");
            NormalizeDateField(metadata, "syncedAt");
            document["syncMetadata"] = metadata;
        }

        /// <summary>
        /// Missing, null or unparseable values are left exactly as they were. Parsed values become
        /// round-trip "O" strings with seven fractional digits and a trailing "Z", because the
        /// parsed DateTime always has Utc kind.
        /// </summary>
        private static void NormalizeDateField(Dictionary<string, object?> map, string key)
        {
            if (!map.TryGetValue(key, out var rawValue) || rawValue == null)
            {
                return;
            }

            if (!TryNormalizeDateValue(rawValue, out var normalizedDate))
            {
                return;
            }

            map[key] = normalizedDate.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Handles DateTime, DateTimeOffset, strings and int, long, float or double epoch numbers;
        /// any other type, such as decimal or JsonElement, returns false.
        /// </summary>
        private static bool TryNormalizeDateValue(object? rawValue, out DateTime normalizedUtcDate)
        {
            switch (rawValue)
            {
                case DateTime parsedDateTime:
                    normalizedUtcDate = NormalizeToUtcDateTime(parsedDateTime);
                    return true;
                case DateTimeOffset parsedOffset:
                    normalizedUtcDate = parsedOffset.UtcDateTime;
                    return true;
                // A string is first tried as a date text, where AssumeUniversal makes text without
                // an offset read as UTC. Only if that fails is it tried as a numeric epoch, so
                // "2000000000" becomes a seconds timestamp.
                case string rawDateString:
                    var trimmed = rawDateString.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed))
                    {
                        break;
                    }

                    if (DateTimeOffset.TryParse(
                        trimmed,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal,
                        out var parsedOffsetFromString))
                    {
                        normalizedUtcDate = parsedOffsetFromString.UtcDateTime;
                        return true;
                    }

                    if (double.TryParse(
                        trimmed,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var parsedStringEpoch)
                        && TryConvertUnixEpochToUtcDateTime(parsedStringEpoch, out normalizedUtcDate))
                    {
                        return true;
                    }
                    break;
                case int intValue:
                    if (TryConvertUnixEpochToUtcDateTime(intValue, out normalizedUtcDate))
                    {
                        return true;
                    }
                    break;
                case long longValue:
                    if (TryConvertUnixEpochToUtcDateTime(longValue, out normalizedUtcDate))
                    {
                        return true;
                    }
                    break;
                case float floatValue:
                    if (TryConvertUnixEpochToUtcDateTime(floatValue, out normalizedUtcDate))
                    {
                        return true;
                    }
                    break;
                case double doubleValue:
                    if (TryConvertUnixEpochToUtcDateTime(doubleValue, out normalizedUtcDate))
                    {
                        return true;
                    }
                    break;
            }

            normalizedUtcDate = default;
            return false;
        }

        /// <summary>
        /// Chooses the unit by magnitude: absolute values of at least 1e11 are milliseconds, and
        /// values from 1e9 up to that bound are seconds. For example, 2_000_000_000 is read as
        /// seconds and 2_000_000_000_000 as milliseconds, while anything below 1e9, including 0, is
        /// rejected. Fractions are truncated and negative values give times before the Unix epoch.
        /// </summary>
        private static bool TryConvertUnixEpochToUtcDateTime(double rawNumericValue, out DateTime utcDate)
        {
            utcDate = default;

            // NaN and infinities are rejected before Convert.ToInt64, which would throw on them.
            if (!double.IsFinite(rawNumericValue))
            {
                return false;
            }

            var absoluteValue = Math.Abs(rawNumericValue);

            // Values too large for Int64 or outside the DateTimeOffset range throw inside this
            // block and are reported as false.
            try
            {
                if (absoluteValue >= 100_000_000_000d)
                {
                    var milliseconds = Convert.ToInt64(Math.Truncate(rawNumericValue));
                    utcDate = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
                    return true;
                }

                if (absoluteValue >= 1_000_000_000d)
                {
                    var seconds = Convert.ToInt64(Math.Truncate(rawNumericValue));
                    utcDate = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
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
        /// The concrete Dictionary type is tested first, then any IDictionary. Both paths copy into
        /// an ordinal-keyed dictionary, so later edits never reach the source map.
        /// </summary>
        private static bool TryConvertToObjectMap(object? rawValue, out Dictionary<string, object?> map)
        {
            if (rawValue is Dictionary<string, object?> dictionary)
            {
                map = new Dictionary<string, object?>(dictionary, StringComparer.Ordinal);
                return true;
            }

            if (rawValue is IDictionary<string, object?> idictionary)
            {
                map = new Dictionary<string, object?>(idictionary, StringComparer.Ordinal);
                return true;
            }

            map = null!;
            return false;
        }

        /// <summary>
        /// An Unspecified DateTime is taken as local time before converting, so a value with no
        /// kind is shifted by the machine's UTC offset.
        /// </summary>
        private static DateTime NormalizeToUtcDateTime(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
            }

            return dateTime.Kind != DateTimeKind.Utc ? dateTime.ToUniversalTime() : dateTime;
        }

        /// <summary>
        /// Reads the message and code from {"error": "text"}, from {"error": {"message", "code"}},
        /// or from top-level "message" and "errorCode" as fallbacks. Non-string values are ignored.
        /// </summary>
        private static (string? Message, string? Code) TryReadError(string? rawJson)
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
                    // Valid JSON whose root is not an object, such as a bare string or an array,
                    // is returned as raw text as the message.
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
                        if (errorElement.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String)
                        {
                            message = messageProp.GetString();
                        }
                        if (errorElement.TryGetProperty("code", out var codeProp) && codeProp.ValueKind == JsonValueKind.String)
                        {
                            code = codeProp.GetString();
                        }
                    }
                }

                if (string.IsNullOrEmpty(message))
                {
                    if (document.RootElement.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String)
                    {
                        message = messageProp.GetString();
                    }
                }

                if (string.IsNullOrEmpty(code))
                {
                    if (document.RootElement.TryGetProperty("errorCode", out var codeProp) && codeProp.ValueKind == JsonValueKind.String)
                    {
                        code = codeProp.GetString();
                    }
                }

                return (message, code);
            }
            catch
            {
                // A body that is not JSON, such as an HTML error page, becomes the message
                // verbatim with no code.
                return (rawJson, null);
            }
        }
    }
}
