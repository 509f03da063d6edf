/*
 * Tests shell services: onboarding steps, entitlement refresh and content locks, routing of locked
 * content through the auth gate, sign-in messages, the functions gateway, the report sheet's
 * offline queue, and session analytics. HTTP traffic goes through RecordingHandler, which returns
 * a chosen reply and keeps every request with its body. Entitlement and auth tests build their own
 * instances with injected delegates. Onboarding, the gate, the report queue and analytics use
 * process-wide singletons or files, so those tests reset or restore the shared state they touch.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.Views.Feedback;

namespace AFOQTTBASPrep.Tests;

public class ShellTests
{
    /// <summary>Answers every request with the given reply and records what was sent.</summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, string, HttpResponseMessage> reply;
        /// <summary>
        /// Kept in send order, so tests can index the first and second request.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Sent { get; } = new();

        public RecordingHandler(Func<HttpRequestMessage, string, HttpResponseMessage> reply) => this.reply = reply;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read here so the reply function can depend on it and tests can inspect
            // it later. A request with no content records an empty string.
            var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
            Sent.Add((request, body));
            return reply(request, body);
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Clone copies the root element, so the payload stays usable after the parsed JsonDocument is
    /// gone.
    /// </summary>
    private static WindowsFunctionsGatewayService.GatewayResponse Reply(string json) =>
        WindowsFunctionsGatewayService.GatewayResponse.Success(200, json, JsonDocument.Parse(json).RootElement.Clone());

    [Fact]
    public async Task OnboardingRunsWelcomeAndFourTourPagesAndAStartResumesAtTheSavedStep()
    {
        // A fresh install: no saved onboarding step in either of the stores the manager reads.
        try
        {
            // LocalSettings can throw when the process has no app package identity, so any failure
            // here is ignored.
            Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove("hasCompletedOnboarding");
            Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove("onboardingInterruptedAtState");
        }
        catch (Exception)
        {
        }
        // Onboarding progress also lives in this JSON file, which is deleted so the manager starts
        // from nothing.
        var savedSteps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AFOQTPrep", "onboarding_settings.json");
        if (File.Exists(savedSteps)) File.Delete(savedSteps);

        var onboarding = OnboardingManager.Instance;
        await onboarding.StartOnboardingAsync();
        Assert.Equal(OnboardingState.ShowingWelcome, onboarding.CurrentState);

        // Each of the first four advances stays in the feature tour and moves the page counter 0,
        // 1, 2, 3.
        for (var page = 0; page < 4; page++)
        {
            onboarding.AdvanceToNextState();
            Assert.Equal(OnboardingState.ShowingFeatureTour, onboarding.CurrentState);
            Assert.Equal(page, onboarding.CurrentFeatureTourPage);
        }

        // The fifth advance leaves the tour for the account prompt.
        onboarding.AdvanceToNextState();
        Assert.Equal(OnboardingState.ShowingAccountPrompt, onboarding.CurrentState);

        // The next start reads the saved step instead of beginning at the welcome screen again.
        await onboarding.StartOnboardingAsync();
        Assert.Equal(OnboardingState.ShowingAccountPrompt, onboarding.CurrentState);
        Assert.True(onboarding.IsOnboardingActive);
    }

    [Fact]
    public async Task EntitlementFollowsTheServerAndKeepsTheLastAnswerWhenTheServerFails()
    {
        var sessions = new AccountSessionTracker();
        sessions.SetUser("uid-entitled");
        // One reply per refresh, in order: full access, a 503 failure, then no full access.
        var replies = new Queue<WindowsFunctionsGatewayService.GatewayResponse>(new[]
        {
            Reply("{\"hasFullAccess\":true}"),
            WindowsFunctionsGatewayService.GatewayResponse.Fail(503, "down"),
            Reply("{\"hasFullAccess\":false}"),
        });
        // The entitlement fetch delegate dequeues the next reply each time it is called.
        var entitlement = new EntitlementService(sessions, _ => Task.FromResult(replies.Dequeue()), _ => { }, new SessionWorkScheduler());

        await entitlement.RefreshEntitlementAsync();
        Assert.True(entitlement.HasFullAccess);
        Assert.False(entitlement.IsFlashcardLocked());

        // The 503 refresh keeps the previous true answer instead of clearing it.
        await entitlement.RefreshEntitlementAsync();
        Assert.True(entitlement.HasFullAccess);

        await entitlement.RefreshEntitlementAsync();
        Assert.False(entitlement.HasFullAccess);
        Assert.True(entitlement.IsFlashcardLocked());
        // Without full access, the fractions lesson at index 6 is locked. The overview lesson at
        // index 0 and anything on the "overview" track stay open.
        Assert.True(entitlement.IsLessonLocked("math", "lesson_math_fractions_007", 6));
        Assert.False(entitlement.IsLessonLocked("math", "lesson_math_tests_overview_001", 0));
        Assert.False(entitlement.IsLessonLocked("overview", "anything", 9));
    }

    [Fact]
    public async Task LockedContentRoutesAnonymousUsersToSignInAndAccountsToTheUpgradeNotice()
    {
        var gate = AuthGateManager.Instance;

        // The program's own entitlement: the gate depends on whether this process holds an account.
        EntitlementService.Instance.RouteLockedContentAttempt();
        // The expected route depends on whether the shared AuthService is anonymous in this test
        // process.
        Assert.Equal(AuthService.Instance.IsAnonymous ? AuthGateManager.ModalRoute.AuthGate : AuthGateManager.ModalRoute.UpgradeMessage,
            gate.CurrentState.Route);

        var sessions = new AccountSessionTracker();
        sessions.SetUser("uid-free");
        var entitlement = new EntitlementService(sessions, _ => Task.FromResult(Reply("{\"hasFullAccess\":false}")), _ => { }, new SessionWorkScheduler());
        await entitlement.RefreshEntitlementAsync();
        // There is no purchase path: it answers unpaid and shows the upgrade notice.
        Assert.False(await entitlement.PurchaseFullAccessAsync());
        Assert.False(entitlement.HasFullAccess);
        Assert.Equal(AuthGateManager.ModalRoute.UpgradeMessage, gate.CurrentState.Route);
        // The upgrade notice can be dismissed. Dismissing it closes the shared gate, which other
        // tests also read.
        Assert.False(gate.CurrentState.IsDismissLocked);
        gate.Dismiss();
    }

    [Fact]
    public async Task SignInGivesTheMessagesForAnEmptyFieldAndAWrongPassword()
    {
        FirebaseInitializer.Initialize();
        // Every request that reaches the network is rejected with INVALID_PASSWORD.
        var handler = new RecordingHandler((_, _) =>
            Json(HttpStatusCode.BadRequest, "{\"error\":{\"message\":\"INVALID_PASSWORD\"}}"));
        var auth = new AuthService(new AccountSessionTracker(), new HttpClient(handler),
            new Dictionary<string, string>(), new SessionWorkScheduler());

        // Empty email and empty password are caught locally, so the handler records no request.
        Assert.Equal("Enter a valid email address.", (await auth.SignInWithEmailPasswordAsync("", "secret123")).UserMessage);
        Assert.Equal("Enter your password.", (await auth.SignInWithEmailPasswordAsync("pilot@example.com", "")).UserMessage);
        Assert.Empty(handler.Sent);

        var wrong = await auth.SignInWithEmailPasswordAsync("pilot@example.com", "wrong-password");
        Assert.False(wrong.IsSuccess);
        // The server's INVALID_PASSWORD becomes a lowercase error code and a user-facing message,
        // and the user stays signed out.
        Assert.Equal("invalid_password", wrong.ErrorCode);
        Assert.Equal("Incorrect password. Try again or reset your password.", wrong.UserMessage);
        Assert.False(auth.IsSignedInWithEmail);
    }

    [Fact]
    public async Task GatewaySendsTheTokenUnwrapsDataAndRetriesA400AsACallable()
    {
        var sessions = new AccountSessionTracker();
        sessions.SetUser("uid-gw");
        // Bodies wrapped in {"data" get an OK reply with the entitlement nested under data; any
        // other body gets a 400.
        var handler = new RecordingHandler((_, body) => body.StartsWith("{\"data\"")
            ? Json(HttpStatusCode.OK, "{\"data\":{\"hasFullAccess\":true}}")
            : Json(HttpStatusCode.BadRequest, "{\"error\":\"bad request\"}"));
        // Built for the same uid as the session, so the gateway's uid check passes.
        var token = TokenFor("uid-gw");
        var gateway = new WindowsFunctionsGatewayService(new HttpClient(handler), _ => Task.FromResult(token), sessions);

        var response = await gateway.GetEntitlementAsync(expectedUid: "uid-gw");

        Assert.True(response.IsSuccess);
        Assert.True(response.Payload!.Value.GetProperty("hasFullAccess").GetBoolean());
        // The first, unwrapped request hits /windowsGetEntitlement and is refused. The retry is
        // sent as a callable with the bearer token, and its data is unwrapped into Payload.
        Assert.Equal(2, handler.Sent.Count);
        Assert.EndsWith("/windowsGetEntitlement", handler.Sent[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer " + token, handler.Sent[1].Request.Headers.Authorization!.ToString());

        // A caller holding another account's uid is refused before anything is sent.
        var stale = await gateway.GetEntitlementAsync(expectedUid: "uid-other");
        // A 409 comes back, and the count stays at 2 because no request was sent.
        Assert.Equal(409, stale.StatusCode);
        Assert.Equal(2, handler.Sent.Count);
    }

    [Fact]
    public void ReportSheetOfflineQueueKeepsTheNewestFiftyAndDropsSentReports()
    {
        // The queue is stored on disk for the whole program, so it is saved here and written back
        // in the finally block.
        var saved = ReportSheetLocalStore.LoadPendingQueue();
        try
        {
            ReportSheetLocalStore.SavePendingQueue(new List<ReportSheetLocalStore.PendingSubmission>());
            // 51 reports are queued into an emptied queue. The cap of 50 drops the oldest,
            // report-0, so report-1 comes first.
            for (var i = 0; i < 51; i++)
            {
                ReportSheetLocalStore.QueuePending(new ReportSheetLocalStore.PendingSubmission
                {
                    Surface = ReportSheetSurface.Lesson,
                    FeedbackId = "report-" + i,
                    Description = "typo " + i,
                });
            }

            var queue = ReportSheetLocalStore.LoadPendingQueue();
            Assert.Equal(50, queue.Count);
            Assert.Equal("report-1", queue[0].FeedbackId);

            // Removes the oldest and the newest by id, leaving 48.
            ReportSheetLocalStore.RemovePending(new[] { "report-1", "report-50" });
            queue = ReportSheetLocalStore.LoadPendingQueue();
            Assert.Equal(48, queue.Count);
            Assert.DoesNotContain(queue, p => p.FeedbackId is "report-1" or "report-50");
        }
        finally
        {
            ReportSheetLocalStore.SavePendingQueue(saved);
        }
    }

    [Fact]
    public async Task AnalyticsSendsSessionEndedOnceAndOnlyAfterAStartAndNothingWithoutAUser()
    {
        // The shared AuthService may hold no user. In that case nothing may be sent, and the token
        // falls back to an empty uid.
        var uid = AuthService.Instance.CurrentUid;
        var handler = new RecordingHandler((_, _) => Json(HttpStatusCode.OK, "{}"));
        var gateway = new WindowsFunctionsGatewayService(new HttpClient(handler), _ => Task.FromResult(TokenFor(uid ?? "")));
        var reporter = new UserSessionAnalyticsReporter(gateway);

        // The first end comes before any start and the last end repeats one, so with a user only
        // one start and one end are expected.
        await reporter.ReportSessionEndedAsync();
        await reporter.ReportSessionStartAsync();
        await reporter.ReportSessionEndedAsync();
        await reporter.ReportSessionEndedAsync();

        // Reads eventData.eventType from each recorded body, in send order.
        var sent = handler.Sent.Select(s => JsonDocument.Parse(s.Body).RootElement
            .GetProperty("eventData").GetProperty("eventType").GetString()).ToList();
        Assert.Equal(uid is null ? new List<string?>() : new List<string?> { "session_started", "session_ended" }, sent);
    }

    /// <summary>
    /// A three-part token whose middle part is base64url of a JSON object with "sub" set to the
    /// uid. Padding is trimmed and '+' and '/' are swapped for '-' and '_'.
    /// </summary>
    private static string TokenFor(string uid) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"" + uid + "\"}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
}
