/*
 * Drives the Full AFOQT and Full TBAS run services through their public calls. A run is started in
 * a FullAfoqtRunStore or TbasRunEngine, and each leg reserves an attempt id before its row is
 * saved. The store's outbox records start, component and abandon ops in order. NewRoot gives every
 * store or stub its own temp directory, so tests share no saved runs. Later tests push the outbox
 * through TbasSessionSender, either to the in-process stub server or to a scripted reply delegate.
 * They check retry backoff, auth refusal, envelope decoding, reconciliation and merging a pulled
 * session into a second store.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.FullAfoqtRun;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.Stubs;

namespace AFOQTTBASPrep.Tests;

/// <summary>Full AFOQT / Full TBAS runs through their run services: plan, run store, TBAS engine, sender and envelope.</summary>
public class FullRunTests
{
    /// <summary>
    /// Most tests use this fixed owner id, and the auth tests build it into their token's sub
    /// claim. The stub test instead uses the uid returned by sign-up.
    /// </summary>
    private const string Owner = "owner-1";

    /// <summary>
    /// Builds a fresh directory name under the temp path on each call, so a new store or stub
    /// starts with no saved runs.
    /// </summary>
    private static string NewRoot() => Path.Combine(Path.GetTempPath(), "fullrun-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Builds one completed component row. Only subject, correct and answered vary; the time fields
    /// are the same for every row and no assertion here reads them.
    /// </summary>
    private static CompletedTestData Row(TestSubject subject, int correct, int answered) => new()
    {
        Subject = subject,
        DateTaken = DateTime.UtcNow,
        QuestionsAnswered = answered,
        QuestionsCorrect = correct,
        TimeUsed = 60,
        AverageTimeToAnswerQuestions = 3,
    };

    /// <summary>Plays every leg of a preset into the store and returns the run id.</summary>
    private static string PlayRun(FullAfoqtRunStore store, string preset, int legs)
    {
        // Every test passes OriginTests and true here. The returned record supplies the run id for
        // all later calls.
        var record = store.StartRun(Owner, preset, FullAfoqtRunContract.OriginTests, true);
        var plan = FullAfoqtRunPlan.ComponentsForPreset(preset);
        // Each leg reserves its attempt before saving, because SaveLeg refuses an attempt id the
        // store did not hand out. Passing fewer legs than plan.Count leaves the run part-way,
        // which the pause test relies on.
        for (var index = 0; index < legs; index++)
        {
            var attempt = store.ReserveAttempt(Owner, record.RunId, index);
            Assert.True(store.SaveLeg(Owner, record.RunId, index, attempt, Row(plan[index], 8, 10)));
        }
        return record.RunId;
    }

    [Fact]
    public void FullAfoqtRunSavesEachComponentInPlanOrderAndCompletes()
    {
        var store = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        var plan = FullAfoqtRunPlan.ComponentsForPreset("special");
        // Plays every component of the special preset, so Complete runs only after the last leg is
        // saved.
        var runId = PlayRun(store, "special", plan.Count);
        store.Complete(Owner, runId);

        var completed = Assert.Single(store.CompletedRuns(Owner));
        Assert.Equal(runId, completed.RunId);
        var results = store.LoadResults(Owner, runId);
        // Results are looked up by leg index, so result i must carry the subject of plan[i].
        Assert.Equal(plan, Enumerable.Range(0, plan.Count).Select(i => results[i].Subject));
        var ops = store.LoadOutbox(Owner, runId)!.Ops;
        // For a plan of n components the outbox holds n + 1 ops: one start followed by one
        // component op per leg.
        Assert.Equal(new[] { "start" }.Concat(plan.Select(_ => "component")), ops.Select(o => o.OpName));
        // Skip(1) drops the start op. Each component op stores its leg index under the index key,
        // so the values must read 0 through n - 1.
        Assert.Equal(Enumerable.Range(0, plan.Count), ops.Skip(1).Select(o => o.Op["index"]!.GetValue<int>()));
    }

    [Fact]
    public void LeftFullAfoqtRunPausesAndResumesAtItsNextComponent()
    {
        var store = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        // Saving one leg and then calling MarkRunEnded leaves a paused run; the zero-leg test
        // shows the abandoned case.
        var runId = PlayRun(store, "acad", 1);
        store.MarkRunEnded(Owner, runId);

        var paused = Assert.Single(store.PausedRuns(Owner));
        Assert.Equal("paused", paused.State);
        // CardProgress returns an attempt map keyed by saved leg index and the next index to play.
        // With only leg 0 saved, the keys are { 0 } and next is 1.
        var (attempts, next) = FullAfoqtRunStore.CardProgress(paused, store.LoadResults(Owner, runId));
        Assert.Equal(new[] { 0 }, attempts.Keys);
        Assert.Equal(1, next);
        // A saved component cannot be played again; the next one can.
        Assert.Throws<InvalidOperationException>(() => store.ReserveAttempt(Owner, runId, 0));
        Assert.NotEmpty(store.ReserveAttempt(Owner, runId, 1));
        // Reserving the next leg moves the paused run back to inProgress.
        Assert.Equal("inProgress", store.LoadRecord(Owner, runId)!.State);
    }

    [Fact]
    public void OnlyTheReservedAttemptMaySaveAComponent()
    {
        var store = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        var record = store.StartRun(Owner, "acad", FullAfoqtRunContract.OriginTests, true);
        var reserved = store.ReserveAttempt(Owner, record.RunId, 0);
        var subject = FullAfoqtRunPlan.ComponentsForPreset("acad")[0];

        // A newly made id that the store never reserved is refused, even though the index is
        // correct.
        Assert.False(store.SaveLeg(Owner, record.RunId, 0, TbasRunContract.NewId(), Row(subject, 1, 2)));
        Assert.True(store.SaveLeg(Owner, record.RunId, 0, reserved, Row(subject, 1, 2)));
        // Saving the same attempt again succeeds without queuing a second component.
        Assert.True(store.SaveLeg(Owner, record.RunId, 0, reserved, Row(subject, 2, 2)));
        // The predicate overload of Assert.Single counts only component ops, so the start op does
        // not affect the count.
        Assert.Single(store.LoadOutbox(Owner, record.RunId)!.Ops, o => o.OpName == "component");
    }

    [Fact]
    public void ZeroLegLeaveDropsAnUnsentStartButAbandonsOneThatMayHaveBeenSent()
    {
        var store = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        var unsent = store.StartRun(Owner, "all", FullAfoqtRunContract.OriginTests, true);
        // With false passed, the run is marked abandoned and its whole outbox is removed, so
        // LoadOutbox returns null.
        store.LeaveWithZeroLegs(Owner, unsent.RunId, false);
        Assert.Equal("abandoned", store.LoadRecord(Owner, unsent.RunId)!.State);
        Assert.Null(store.LoadOutbox(Owner, unsent.RunId));

        var sent = store.StartRun(Owner, "all", FullAfoqtRunContract.OriginTests, true);
        var startOp = store.LoadOutbox(Owner, sent.RunId)!.Ops[0].OpId;
        // MarkStartMaybeSent flags the start op by its id and reports true. A zero-leg leave
        // afterwards keeps that start op, appends an abandon op, and lists no paused run.
        Assert.True(store.MarkStartMaybeSent(Owner, sent.RunId, startOp));
        store.LeaveWithZeroLegs(Owner, sent.RunId, true);
        Assert.Equal(new[] { "start", "abandon" }, store.LoadOutbox(Owner, sent.RunId)!.Ops.Select(o => o.OpName));
        Assert.Empty(store.PausedRuns(Owner));
    }

    [Fact]
    public void TbasRunClosesPausedWithALegAndAbandonedWithNone()
    {
        var store = new TbasRunStore(NewRoot());
        // The engine wraps the store and takes a delegate that supplies the version string.
        var engine = new TbasRunEngine(store, () => "1.0.0");
        var snapshot = TbasRunEngine.MtsSnapshot("builtin-ios1046-1", 0, "bundled", "test", DateTime.UtcNow, 70, 60, 3, null);

        var withLeg = engine.BeginRun(Owner, snapshot);
        // A run started on the built-in MTS profile can be continued by this build.
        Assert.Null(TbasRunEngine.IncompatibilityReason(withLeg, TbasMtsSnapshotAdapter.ProfileAccepted));
        var attempt = engine.ReserveAttempt(withLeg, TbasRunLegKind.Uav, _ => false);
        // CompleteLeg needs the attempt returned by ReserveAttempt plus a JSON row; only a
        // dateTaken field is given here.
        Assert.True(engine.CompleteLeg(withLeg, TbasRunLegKind.Uav, attempt, new JsonObject { ["dateTaken"] = "2026-01-01T00:00:00.000Z" }));
        // Closing a run that has one completed leg pauses it with NextIndex 1, the slot after the
        // Uav leg.
        engine.CloseRun(withLeg);
        Assert.Equal("paused", store.LoadRecord(Owner, withLeg.RunId)!.State);
        Assert.Equal(1, store.LoadRecord(Owner, withLeg.RunId)!.NextIndex);

        var empty = engine.BeginRun(Owner, snapshot);
        var startOp = store.LoadOutbox(Owner, empty.RunId)!.Ops[0].OpId;
        // This mirrors the AFOQT zero-leg case. Once the start is marked maybe sent, closing an
        // empty run abandons it and ends the outbox with an abandon op.
        store.MarkStartMaybeSent(Owner, empty.RunId, startOp);
        engine.CloseRun(empty);
        Assert.Equal("abandoned", store.LoadRecord(Owner, empty.RunId)!.State);
        Assert.Equal("abandon", store.LoadOutbox(Owner, empty.RunId)!.Ops.Last().OpName);
    }

    [Fact]
    public void EnvelopeReplyDecodingFollowsTheWireRules()
    {
        // A body with both results and sessions arrays decodes as Ok, and Reply exposes the result
        // object with its outcome.
        var ok = TbasEnvelope.DecodeResponse("{\"results\":[{\"outcome\":\"applied\"}],\"sessions\":[]}", 0);
        Assert.Equal(TbasEnvelopeKind.Ok, ok.Kind);
        Assert.Equal("applied", ok.Reply!["outcome"]!.GetValue<string>());
        // The bare JSON strings RETRY and REPLAY_REQUIRED map to their own kinds when the second
        // argument is 0.
        Assert.Equal(TbasEnvelopeKind.RetryText, TbasEnvelope.DecodeResponse("\"RETRY\"", 0).Kind);
        Assert.Equal(TbasEnvelopeKind.ReplayText, TbasEnvelope.DecodeResponse("\"REPLAY_REQUIRED\"", 0).Kind);
        // The second replay-required is final.
        Assert.Equal(TbasEnvelopeKind.Unparsable, TbasEnvelope.DecodeResponse("\"REPLAY_REQUIRED\"", 1).Kind);
        // A null body decodes the same as RETRY.
        Assert.Equal(TbasEnvelopeKind.RetryText, TbasEnvelope.DecodeResponse(null, 0).Kind);
        // An object with an empty results array and no sessions array is Unparsable.
        Assert.Equal(TbasEnvelopeKind.Unparsable, TbasEnvelope.DecodeResponse("{\"results\":[]}", 0).Kind);
    }

    [Fact]
    public async Task RunIsSentToTheStubAndPulledIntoAnotherDevicesStore()
    {
        // StartAsync returns the app, which await using disposes at the end, together with its
        // base URL. The stub keeps its data under a fresh root.
        var (app, baseUrl) = await StubServer.StartAsync(NewRoot());
        await using var _ = app;
        using var http = new HttpClient();
        // Signs up a new account at the stub's accounts:signUp endpoint with a unique email. The
        // reply's localId becomes the owner and idToken the bearer token.
        var signUp = JsonNode.Parse(await (await http.PostAsync(baseUrl + "/v1/accounts:signUp",
            new StringContent($"{{\"email\":\"full-{Guid.NewGuid():N}@example.com\",\"password\":\"correct-horse\",\"returnSecureToken\":true}}",
                Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync())!;
        var uid = signUp["localId"]!.GetValue<string>();
        var token = signUp["idToken"]!.GetValue<string>();

        var store = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        var record = store.StartRun(uid, "special", FullAfoqtRunContract.OriginTests, true);
        var plan = FullAfoqtRunPlan.ComponentsForPreset("special");
        // Plays all special-preset legs at 9 of 10 and then completes, so everything the store
        // queued waits for the drain.
        for (var index = 0; index < plan.Count; index++)
            store.SaveLeg(uid, record.RunId, index, store.ReserveAttempt(uid, record.RunId, index), Row(plan[index], 9, 10));
        store.Complete(uid, record.RunId);

        // The send delegate posts the envelope body to the stub's function path with the id token
        // as a bearer header. It wraps the status code and body in a TbasHttpReply. The remaining
        // arguments supply the token, the current uid, the version, the device id and
        // store.MergeSession.
        var sender = new TbasSessionSender(store, async (body, idToken, owner, ct) =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/" + TbasRunHost.FunctionName)
            { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            using var response = await http.SendAsync(request, ct);
            return new TbasHttpReply((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct));
        }, _ => Task.FromResult<string?>(token), () => uid, "1.0.0", "device-1", store.MergeSession);

        // Idle means the drain left nothing to send, and AllAcknowledged confirms every queued op
        // was acknowledged.
        Assert.Equal(TbasDrainResult.Idle, await sender.DrainAsync(uid));
        Assert.True(sender.AllAcknowledged(uid));
        // Another device pulls the stored session and shows the run as completed with its rows.
        var listed = await sender.ListAsync(null, null);
        var pulled = Assert.Single(listed!.Value.Sessions.OfType<JsonObject>());
        // The pulled session carries one components entry per played leg.
        Assert.Equal(plan.Count, pulled["components"]!.AsArray().Count);
        // A store on a fresh root has never seen this run. MergeSession must report a change and
        // rebuild a completed run with the same id and a result for every leg.
        var other = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        Assert.True(other.MergeSession(uid, pulled));
        Assert.Equal(record.RunId, Assert.Single(other.CompletedRuns(uid)).RunId);
        Assert.Equal(plan.Count, other.LoadResults(uid, record.RunId).Count);
    }

    [Fact]
    public async Task FailedSendsRetryWithBackoffAndUnreadableRepliesBlockTheRun()
    {
        var store = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        var record = store.StartRun(Owner, "acad", FullAfoqtRunContract.OriginTests, true);
        // Builds a token of three dot-separated parts whose middle is unpadded base64 of a JSON
        // object with sub set to Owner, the payload shape of a JWT.
        var token = "x." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"" + Owner + "\"}")).TrimEnd('=') + ".y";
        // The delegate returns whatever reply holds at send time. The test reassigns it to script
        // each later response, starting with status 0 and no body.
        var reply = new TbasHttpReply(0, null!);
        var sends = 0;
        // Time comes from the captured now, so the test moves the clock by the remaining backoff
        // instead of waiting.
        var now = DateTime.UtcNow;
        var sender = new TbasSessionSender(store, (_, _, _, _) => { sends++; return Task.FromResult(reply); },
            _ => Task.FromResult<string?>(token), () => Owner, "1.0.0", "device-1", utcNow: () => now);

        // The first failed send returns RetryLater, starts a positive backoff and leaves the ops
        // sendable.
        Assert.Equal(TbasDrainResult.RetryLater, await sender.DrainAsync(Owner));
        Assert.True(sender.RetryDelayRemainingFor(Owner) > TimeSpan.Zero);
        Assert.True(sender.HasSendableOps(Owner));

        // A drain inside the backoff sends nothing and asks to be run again later.
        reply = new TbasHttpReply(500, null!);
        Assert.Equal(TbasDrainResult.RetryLater, await sender.DrainAsync(Owner));
        Assert.Equal(1, sends);
        // Advancing the clock by exactly the remaining delay lets the next drain send again. The
        // 500 reply also fails, so sends reaches 2 and the result is again RetryLater.
        now += sender.RetryDelayRemainingFor(Owner);
        Assert.Equal(TbasDrainResult.RetryLater, await sender.DrainAsync(Owner));
        Assert.Equal(2, sends);

        now += sender.RetryDelayRemainingFor(Owner);
        // A 200 reply with an HTML body cannot be decoded. The drain still returns Idle, nothing
        // stays sendable, and the first op's outcome is recorded as http_200.
        reply = new TbasHttpReply(200, "<html>");
        Assert.Equal(TbasDrainResult.Idle, await sender.DrainAsync(Owner));
        Assert.False(sender.HasSendableOps(Owner));
        Assert.Equal("http_200", store.LoadOutbox(Owner, record.RunId)!.Ops[0].Outcome);
        // The blocked run is not sent again by later drains.
        Assert.Equal(TbasDrainResult.Idle, await sender.DrainAsync(Owner));
        // There are three sends in all: two failures and the unreadable 200.
        Assert.Equal(3, sends);
    }

    [Fact]
    public async Task RepeatedAuthRefusalsEndTheSendAfterOneTokenRefresh()
    {
        var store = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        store.StartRun(Owner, "acad", FullAfoqtRunContract.OriginTests, true);
        var token = "x." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"" + Owner + "\"}")).TrimEnd('=') + ".y";

        // Each status gets a new sender on the same store, so both passes see the same queued
        // start op. For each, the sender makes exactly two calls before returning RetryLater.
        foreach (var status in new[] { 401, 403 })
        {
            // The server keeps refusing the owner's token (a revoked session); an end to the refusals
            // only keeps an unbounded send loop from hanging the test.
            var sends = 0;
            var sender = new TbasSessionSender(store,
                (_, _, _, _) => Task.FromResult(++sends < 10 ? new TbasHttpReply(status, null!) : new TbasHttpReply(0, null!)),
                _ => Task.FromResult<string?>(token), () => Owner, "1.0.0", "device-1");

            Assert.Equal(TbasDrainResult.RetryLater, await sender.DrainAsync(Owner));
            Assert.Equal(2, sends);
        }
    }

    [Fact]
    public async Task AReplySessionThatAppliesReconcilesTheOwnersComponents()
    {
        var store = new FullAfoqtRunStore(NewRoot(), "1.0.0");
        var record = store.StartRun(Owner, "acad", FullAfoqtRunContract.OriginTests, true);
        var token = "x." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"" + Owner + "\"}")).TrimEnd('=') + ".y";
        // The reply is a 200 with one applied result at revision 1 and a session whose id is this
        // run's id.
        var body = "{\"results\":[{\"outcome\":\"applied\",\"revision\":1}],\"sessions\":[{\"sessionId\":\"" + record.RunId + "\"}]}";
        var reconciled = new List<string>();
        // The unnamed delegate returns true for any input. reconcileComponents records each owner
        // it is called with.
        var sender = new TbasSessionSender(store, (_, _, _, _) => Task.FromResult(new TbasHttpReply(200, body)),
            _ => Task.FromResult<string?>(token), () => Owner, "1.0.0", "device-1",
            (_, _) => true, reconcileComponents: owner => reconciled.Add(owner));

        Assert.Equal(TbasDrainResult.Idle, await sender.DrainAsync(Owner));
        Assert.True(sender.AllAcknowledged(Owner));
        // Reconciliation ran exactly once, for Owner.
        Assert.Equal(new[] { Owner }, reconciled);
    }
}
