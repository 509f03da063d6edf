/*
 * Exercises the TBAS simulators through their services. It covers MTS grading of per-window counts
 * against a pass line and the built-in MTS timing profile with the gaps and speeds it derives. It
 * also covers the radio cadence, the deadline queue, and the channel store that fetches, caches
 * and guards a remote profile. The MTS and RCS full-mode orchestrators are tested folding rounds
 * or sections into one final row. Round builds graded MTS results with the same counts in every
 * window, and ProfileReply wraps the built-in profile JSON in a gateway reply. Some tests touch
 * shared state: the process-wide database, the RCS controller manager singleton with its
 * controller file, and SDL through P/Invoke.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

namespace AFOQTTBASPrep.Tests;

/// <summary>The MTS (multi-tasking) and RCS (cockpit) simulators: grading, the MTS timing profile and its
/// remote copy, the full-mode runs and the saved rows.</summary>
public class TbasSimulatorTests
{
    /// <summary>
    /// These are the keys for the per-window counts built in Round and for the Windows map of a
    /// grading reading.
    /// </summary>
    private static readonly string[] Windows = { "memorization", "calculation", "gauge", "radio" };

    /// <summary>
    /// Builds a 150-second round in which every window has right + wrong items. allWindows false
    /// leaves only memorization selected. FromRound grades at passThreshold, so 7 right and 3 wrong
    /// gives 70% in each window.
    /// </summary>
    private static MTSSessionResult Round(int right, int wrong, bool allWindows = true, int passThreshold = 70)
    {
        var points = new MTSSessionResult
        {
            TotalSimulatorTime = 150,
            SelectedSubtests = new MTSSelectedSubtests { Memorization = true, Calculation = allWindows, Gauge = allWindows, Radio = allWindows },
        };
        // The first count is the total presented, right + wrong. Every test here passes the last
        // two counts as zero.
        var counts = Windows.ToDictionary(w => w, _ => new MTSWindowCounts(right + wrong, right, wrong, 0, 0));
        return MTSSessionResult.FromRound(points, counts, passThreshold);
    }

    // ---- MTS grading ----

    [Fact]
    public void ResultIsGradedPerWindowAtThePassLine()
    {
        // 7 of 10 is 70%, exactly at the default line, and passes.
        var reading = MTSGrader.ReadRecord(Round(right: 7, wrong: 3));

        Assert.False(reading.Older);
        Assert.Equal(70, reading.Line);
        Assert.Equal(("70%", true), reading.Windows["gauge"]);

        // Truncation and the pass test agree: 139 of 200 shows 69% and fails the 70% line.
        Assert.Equal((200L, "69%", false), MTSGrader.GradeWindow(new MTSWindowCounts(200, 139, 61, 0, 0)));
        // With nothing presented there is no percentage: the label is Dash and the window fails.
        Assert.Equal((0L, MTSGrader.Dash, false), MTSGrader.GradeWindow(new MTSWindowCounts(0, 0, 0, 0, 0)));
    }

    [Fact]
    public void SavedLineIsUsedAndAnOutOfRangeLineFallsBackTo70()
    {
        // At a saved line of 60, 6 of 10 shows 60% and passes.
        Assert.Equal(("60%", true), MTSGrader.ReadRecord(Round(6, 4, passThreshold: 60)).Windows["radio"]);
        // A saved line of 0 is out of range, so the reading uses 70.
        Assert.Equal(70, MTSGrader.ReadRecord(Round(6, 4, passThreshold: 0)).Line);
        // An older (grading-1) row of a 3-minute run is read at its own line of 35.
        var older = new MTSSessionResult { TotalSimulatorTime = 180, MemorizationScore = 40, SelectedSubtests = new MTSSelectedSubtests { Memorization = true } };
        // This row is built directly with MemorizationScore rather than through FromRound. The
        // reading marks it older, shows the raw score 40 without a percent sign, and passes it at
        // 35.
        Assert.Equal((true, 35, ("40", true)), (MTSGrader.ReadRecord(older).Older, MTSGrader.ReadRecord(older).Line, MTSGrader.ReadRecord(older).Windows["memorization"]));
    }

    // ---- MTS profile ----

    [Fact]
    public void BuiltInProfileSurvivesItsJsonAndBadKnobsAreRefused()
    {
        // ToJson followed by Validated must round-trip: re-serializing the parsed profile yields
        // identical JSON text.
        using var document = JsonDocument.Parse(MTSProfile.BuiltIn.ToJson());
        var back = MTSProfile.Validated(document.RootElement);

        Assert.NotNull(back);
        Assert.Equal(MTSProfile.BuiltIn.ToJson(), back!.ToJson());
        Assert.True(back.PlatformValid);

        var node = JsonNode.Parse(MTSProfile.BuiltIn.ToJson())!.AsObject();
        // Validated returns null for a passThreshold of 0. After the threshold is restored to 70,
        // it also returns null with the radio section removed, so each case fails on its own.
        node["passThreshold"] = 0;
        Assert.Null(MTSProfile.Validated(JsonDocument.Parse(node.ToJsonString()).RootElement));
        node["passThreshold"] = 70;
        node.Remove("radio");
        Assert.Null(MTSProfile.Validated(JsonDocument.Parse(node.ToJsonString()).RootElement));
    }

    [Fact]
    public void ProfileKnobsFollowTheActiveWindowCountAndTheGaugeScore()
    {
        var profile = MTSProfile.BuiltIn;

        // The memorization set gap depends on the active window count: 8 to 10 seconds with 4
        // windows, 4 to 5 with 1.
        Assert.Equal(new MTSSecondsRange(8, 10), profile.MemorizationSetGap(4));
        Assert.Equal(new MTSSecondsRange(4, 5), profile.MemorizationSetGap(1));
        Assert.Equal(25, profile.CalculationAnswer(4));
        // The faster gauge start comes with a gauge score of 30.
        Assert.Equal(new MTSSecondsRange(13, 20), profile.GaugeStartDelay(4, 29));
        Assert.Equal(new MTSSecondsRange(10, 16), profile.GaugeStartDelay(4, 30));
        // The faster needle comes at 6 points per active window.
        Assert.Equal(profile.Gauge.SpeedDegPerSec[1], profile.GaugeSpeedDegPerSec(2, 11));
        Assert.Equal(profile.Gauge.FastSpeedDegPerSec[1], profile.GaugeSpeedDegPerSec(2, 12));
        // Memorization and calculation beside the radio decide the gap before the gauge does.
        Assert.Equal(new MTSSecondsRange(3, 7), profile.RadioGap(true, true, true));
        Assert.Equal(new MTSSecondsRange(1, 2), profile.RadioGap(false, true, true));
        Assert.Equal(new MTSSecondsRange(3, 5), profile.RadioGap(false, true, false));
        // RadioSimilarChance falls from 0.60 at 0 to 0.30 at 5. The last argument compares to 6
        // decimal places.
        Assert.Equal(0.30, profile.RadioSimilarChance(5), 6);
        Assert.Equal(0.60, profile.RadioSimilarChance(0), 6);
    }

    [Fact]
    public void RadioCadenceCallsTheUserAfterTheDrawnNumberOfOtherCalls()
    {
        var cadence = new MTSRadioCadence(MTSProfile.BuiltIn, memorization: true, calculation: true, gauge: true);
        // A draw that always takes the low end of each range.
        Func<MTSSecondsRange, int> low = range => range.Low;

        // With the low draw, the opening is at 3 seconds.
        Assert.Equal(3, MTSRadioCadence.OpeningAt(MTSProfile.BuiltIn, low));
        cadence.OpeningStarted(3, low);
        Assert.Equal(7, cadence.NextCallAt); // 3 + the 4 s wait + a 0 s gap

        // The call at 7 goes to another station and the call at 10 goes to the user, so the low
        // draw sets one other call. The next call is then due at 13, 3 seconds after the user's
        // call.
        var first = cadence.CallStarted(7, low);
        var second = cadence.CallStarted(10, low);
        Assert.Equal(MTSRadioCadence.CallKind.Other, first.Kind);
        Assert.Equal(MTSRadioCadence.CallKind.ToUser, second.Kind);
        Assert.Equal(13, cadence.NextCallAt);
    }

    [Fact]
    public void DeadlineQueueRunsDueActionsInTimeThenSchedulingOrder()
    {
        var queue = new MTSDeadlineQueue();
        var ran = new List<string>();
        // Action a schedules another action with deadline 0 while the queue is running; that
        // action is already due.
        queue.Schedule(5, () => { ran.Add("a"); queue.Schedule(0, () => ran.Add("a+0")); });
        queue.Schedule(2, () => ran.Add("b"));
        queue.Schedule(5, () => ran.Add("c"));
        // Schedule returns a handle, and cancelling it means x never runs.
        var cancelled = queue.Schedule(3, () => ran.Add("x"));
        queue.Cancel(cancelled);

        // NextDeadline(0) skips the cancelled 3 and reports the earliest live deadline, 2.
        Assert.Equal(2, queue.NextDeadline(0));
        // RunDue(5) runs b at 2, then a and c at 5 in scheduling order, then a+0, which was added
        // during the run. It returns true here.
        Assert.True(queue.RunDue(5));
        Assert.Equal(new[] { "b", "a", "c", "a+0" }, ran);
        // Nothing is left in the queue, so NextDeadline returns null.
        Assert.Null(queue.NextDeadline(5));
    }

    /// <summary>
    /// Wraps the built-in profile, with the given pass line, in an ok reply whose pointer and
    /// revision both name rev-generation. The profile gains format, schema, rollout, enable and
    /// expiry fields, expiring a day after now. Its full ladder is set to 120-second rounds with 2
    /// scored rounds.
    /// </summary>
    private static JsonElement ProfileReply(int generation, int passThreshold)
    {
        var profile = JsonNode.Parse(MTSProfile.BuiltIn.ToJson())!.AsObject();
        profile["passThreshold"] = passThreshold;
        profile["formatVersion"] = 2;
        profile["schemaRev"] = 1;
        profile["sim"] = "mts";
        profile["profileId"] = "p1";
        profile["minClientLevel"] = 1;
        profile["expiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400;
        profile["enabled"] = true;
        profile["rolloutFraction"] = 1.0;
        profile["full"] = new JsonObject { ["roundSeconds"] = 120, ["scoredRounds"] = 2 };
        var reply = new JsonObject
        {
            ["status"] = "ok",
            ["pointer"] = new JsonObject { ["activeRevision"] = "rev-" + generation, ["generation"] = generation },
            ["revision"] = new JsonObject { ["id"] = "rev-" + generation, ["profile"] = profile },
        };
        // Clone returns an element that does not depend on the parsed document.
        return JsonDocument.Parse(reply.ToJsonString()).RootElement.Clone();
    }

    [Fact]
    public async Task RemoteProfileIsFetchedCachedAndUsedByTheNextStart()
    {
        // Each test gets a fresh cache path whose directory does not exist yet.
        var path = Path.Combine(Path.GetTempPath(), $"mts-{Guid.NewGuid():N}", "mts_profile_cache.json");
        var reply = ProfileReply(generation: 3, passThreshold: 65);
        var posted = 0;
        // This gateway delegate counts its calls and always returns success with the same reply.
        Task<WindowsFunctionsGatewayService.GatewayResponse> Post(IDictionary<string, object?> payload, string uid, CancellationToken token)
        {
            posted++;
            return Task.FromResult(WindowsFunctionsGatewayService.GatewayResponse.Success(200, reply.GetRawText(), reply));
        }
        double Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        var store = new MTSProfileChannelStore(path, "live", null, Post, () => "uid-1", Now);
        // Before any fetch, the snapshot comes from the bundled profile.
        Assert.Equal(MTSProfileSource.Bundled, store.Snapshot().Source);
        Assert.Equal(MTSProfileChannelStore.FetchOutcome.Updated, await store.RefreshIfNeededAsync());
        Assert.Equal(MTSProfileSource.RemoteThisSession, store.Snapshot().Source);
        // Within 15 minutes no second fetch starts.
        Assert.Equal(MTSProfileChannelStore.FetchOutcome.NotStarted, await store.RefreshIfNeededAsync());
        Assert.Equal(1, posted);

        var restarted = new MTSProfileChannelStore(path, "live", null, Post, () => "uid-1", Now).Snapshot();
        Assert.Equal((65, 120, 6, MTSProfileSource.RemoteSnapshot),
            (restarted.Values.PassThreshold, restarted.FullLadder.RoundSeconds, restarted.FullLadder.RoundCount, restarted.Source));
    }

    [Fact]
    public void ProfileReplyIsRefusedWhileARoundIsUpOrWhenItsGenerationGoesBack()
    {
        var path = Path.Combine(Path.GetTempPath(), $"mts-{Guid.NewGuid():N}", "mts_profile_cache.json");
        // The gateway delegate throws, so only HandleReply is exercised here.
        var store = new MTSProfileChannelStore(path, "live", null,
            (_, _, _) => throw new InvalidOperationException(), () => "uid-1", () => DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        // While a round is active, the reply is refused as Interrupted and no cache file is
        // written.
        store.IsRoundActive = true;
        Assert.Equal(MTSProfileChannelStore.FetchOutcome.Interrupted, store.HandleReply(ProfileReply(5, 65)));
        Assert.False(File.Exists(path));
        store.IsRoundActive = false;

        // Generation 5 is applied. A later reply at generation 4 returns Nothing, and the pass
        // line stays 65 rather than 80.
        Assert.Equal(MTSProfileChannelStore.FetchOutcome.Updated, store.HandleReply(ProfileReply(5, 65)));
        Assert.Equal(MTSProfileChannelStore.FetchOutcome.Nothing, store.HandleReply(ProfileReply(4, 80)));
        Assert.Equal(65, store.Snapshot().Values.PassThreshold);
    }

    // ---- MTS full mode and saving ----

    [Fact]
    public void FullRunPlaysBaselineRoundsThenScoredRoundsAndFailsOnAFailedScoredRound()
    {
        var orchestrator = new MTSFullModeOrchestrator();
        // Starting a session with the built-in profile sets 5 rounds, the first with a single
        // active window.
        orchestrator.StartNewSession("viper1", "VIPER 1", default, MTSEffectiveProfile.BuiltIn, "uid-1");
        Assert.Equal(5, orchestrator.RoundCount);
        Assert.Equal(1, orchestrator.CurrentRoundSettings().ActiveSubtestCount);

        MTSSessionResult? final = null;
        // Rounds 1 to 4 use one window and end in a break; round 5 uses all four windows and ends
        // the run.
        for (var round = 1; round <= 5; round++)
        {
            var allWindows = round == 5;
            Assert.Equal(allWindows ? 4 : 1, orchestrator.CurrentRoundSettings().ActiveSubtestCount);
            // The scored round misses the line; a failed baseline round would not count.
            var outcome = orchestrator.HandleRoundCompletion(Round(allWindows ? 6 : 2, 4, allWindows), "uid-1", r => final = r, _ => { });
            Assert.Equal(allWindows ? MTSFullRoundOutcome.Finished : MTSFullRoundOutcome.Break, outcome);
            // After each Break, the test enters and leaves the break before playing the next
            // round.
            if (!allWindows) { orchestrator.BeginBreak(); orchestrator.AdvanceFromBreak(); }
        }

        Assert.NotNull(final?.FullModeData);
        Assert.Equal(5, final!.FullModeData!.RoundCount);
        Assert.False(final.FullModeData.OverallPassed);
        Assert.True(MTSTestData.FromSessionResult(final).IsFullRun);
    }

    [Fact]
    public void FullRunOnARemoteProfileRecordsItsSource()
    {
        // A profile marked RemoteThisSession records its revision id, with cloud as the source.
        var remote = new MTSEffectiveProfile(MTSProfile.BuiltIn, "rev-1", 1, MTSProfileSource.RemoteThisSession);
        var data = MTSFullModeData.Build(remote.FullLadder, remote, Array.Empty<MTSSessionResult>(), Array.Empty<int>());
        Assert.Equal(("rev-1", "cloud"), (data.SettingsRevision, data.SettingsSource));
    }

    [Fact]
    public void FullRunIsDiscardedWhenAnotherAccountSignsIn()
    {
        var orchestrator = new MTSFullModeOrchestrator();
        orchestrator.StartNewSession("viper1", "VIPER 1", default, MTSEffectiveProfile.BuiltIn, "uid-1");

        // The session was started for uid-1, so completing a round as uid-2 discards it and ends
        // the session.
        Assert.Equal(MTSFullRoundOutcome.Discarded, orchestrator.HandleRoundCompletion(Round(9, 1, false), "uid-2", _ => { }, _ => { }));
        Assert.False(orchestrator.IsSessionActive);
    }

    [Fact]
    public async Task MtsResultIsSavedAndReadBackForTheProgressCard()
    {
        // The program opens the shared database at start; the simulators' tables live in it.
        await DatabaseService.Instance.InitializeAsync();
        var result = Round(right: 8, wrong: 2);
        await new MTSDataService().SaveResultAsync(result);

        // Rows are matched by TestUuid because the shared database can hold rows from other runs.
        var saved = (await new MTSDataService().LoadResultsAsync()).Single(r => r.TestUuid == result.TestUuid);
        var card = MTSTestData.FromSessionResult(saved);
        // 8 of 10 reads as 80% against the default 70 line, and a single round is not a full run.
        Assert.Equal((false, 70, ("80%", true)), (card.IsFullRun, card.Reading.Line, card.Reading.Windows["calculation"]));
    }

    // ---- RCS ----

    [Fact]
    public void RcsPassMarksAndTargetBiasRule()
    {
        // Pass marks as checked here: 50 passes ATT, 59 fails HTT and 30 passes Combo.
        Assert.True(RCSScoreManager.DidPass(RCTrainingMode.ATT, 50));
        Assert.False(RCSScoreManager.DidPass(RCTrainingMode.HTT, 59));
        Assert.True(RCSScoreManager.DidPass(RCTrainingMode.Combo, 30));
        // 59.9 of 60 truncates to 99, and a zero total gives 0 instead of dividing by zero.
        Assert.Equal(99, RCSScoreManager.CalculatePercentage(59.9, 60));
        Assert.Equal(0, RCSScoreManager.CalculatePercentage(10, 0));
        // The arguments 30, 65, 35 pass and 31, 65, 34 fail; a null first argument fails.
        Assert.True(RCSScoreManager.TargetBiasDidPass(30, 65, 35));
        Assert.False(RCSScoreManager.TargetBiasDidPass(31, 65, 34));
        Assert.False(RCSScoreManager.TargetBiasDidPass(null, 50, 50));
    }

    [Fact]
    public void RcsFullRunGoesHttAttComboAndPassesOnlyWhenEverySectionPasses()
    {
        var orchestrator = new RCSFullModeOrchestrator();
        // A fixed full session takes its section length from the QA overrides, not the 300 seconds
        // in the settings.
        orchestrator.StartNewSession(new RCSGameSettings { TrainingMode = RCTrainingMode.Full, DurationSeconds = 300, IsFixedFull = true });
        Assert.Equal(TbasFullModeQaOverrides.RcsStandaloneFullSectionSeconds, orchestrator.SectionDurationSeconds);

        var modes = new List<RCTrainingMode?>();
        // Sections score 60, 49 and 80 percent. RecordCurrentSectionResult returns true while
        // sections remain, and the break is entered and left between them.
        foreach (var percent in new[] { 60, 49, 80 })
        {
            modes.Add(orchestrator.CurrentSectionMode);
            var more = orchestrator.RecordCurrentSectionResult(new RCSGameData { TimeOnTGTPercentageInteger = percent, TimeUsed = 90 });
            if (more) { orchestrator.BeginBreak(); orchestrator.AdvanceFromBreak(); }
        }

        Assert.Equal(new RCTrainingMode?[] { RCTrainingMode.HTT, RCTrainingMode.ATT, RCTrainingMode.Combo }, modes);
        var row = orchestrator.BuildFinalGameData();
        Assert.NotNull(row);
        // The row has schema version 2, three sections and TimeUsed 270, the sum of three
        // 90-second sections. The failing 49 in ATT makes the overall result fail.
        Assert.Equal((2, 3, 270, false), (row!.FullModeData!.SchemaVersion, row.FullModeData.SectionCount, row.TimeUsed, row.FullModeData.OverallPassed));
        Assert.False(row.IsPassing());
        Assert.Equal("Cockpit Simulator Test - FULL", RCSFullModeData.ProgressTitleFor(row.FullModeData.SchemaVersion));
    }

    /// <summary>
    /// Direct SDL3 entry points for attaching a virtual joystick and setting one of its axes; the
    /// second returns a one-byte bool.
    /// </summary>
    [DllImport("SDL3.dll")]
    private static extern uint SDL_AttachVirtualJoystick(IntPtr desc);

    [DllImport("SDL3.dll")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SDL_SetJoystickVirtualAxis(IntPtr joystick, int axis, short value);

    [Fact]
    public void ControllerAttachedThroughSdlShowsUpWithItsLiveAxes()
    {
        // The mapping screen and the game read controllers through the manager; SDL's virtual
        // joystick stands in for a pad, since this machine has none.
        var manager = RCSControllerManager.Instance;
        // Activate is called with null, and Deactivate runs in finally so the manager is released
        // even if an assertion fails.
        manager.Activate(null!);
        int size = Marshal.SizeOf<SDL.SDL_VirtualJoystickDesc>();
        IntPtr desc = Marshal.AllocHGlobal(size), name = Marshal.StringToCoTaskMemUTF8("Xbox Virtual Pad");
        try
        {
            // The descriptor is zeroed byte by byte, so every field not written below is 0.
            for (int i = 0; i < size; i++) Marshal.WriteByte(desc, i, 0);
            Marshal.WriteInt32(desc, 0, size);                                             // version
            Marshal.WriteInt16(desc, (int)Marshal.OffsetOf<SDL.SDL_VirtualJoystickDesc>("type"), 1); // gamepad
            // Six axes and four buttons. The name points to UTF-8 memory that is freed in finally.
            Marshal.WriteInt16(desc, (int)Marshal.OffsetOf<SDL.SDL_VirtualJoystickDesc>("naxes"), 6);
            Marshal.WriteInt16(desc, (int)Marshal.OffsetOf<SDL.SDL_VirtualJoystickDesc>("nbuttons"), 4);
            Marshal.WriteIntPtr(desc, (int)Marshal.OffsetOf<SDL.SDL_VirtualJoystickDesc>("name"), name);
            // A nonzero id means SDL attached the device.
            Assert.NotEqual(0u, SDL_AttachVirtualJoystick(desc));

            manager.RefreshControllers();
            var pad = Assert.Single(manager.Controllers, c => c.Name == "Xbox Virtual Pad");
            // The pad must get a HardwareGuid that does not start with device_, and axis 4 must be
            // flagged as a trigger.
            Assert.False(pad.HardwareGuid.StartsWith("device_"));
            Assert.True(pad.Axes[4].IsTrigger);

            // Setting axis 0 to short.MaxValue reads back as 1.0, to 3 decimals, after
            // UpdateInputState.
            Assert.True(SDL_SetJoystickVirtualAxis(pad.JoystickHandle, 0, short.MaxValue));
            manager.UpdateInputState();
            Assert.Equal(1.0, pad.Axes[0].Value, 3);

            // Mapping screen: map the stick to the main pointer, invert it at half sensitivity, then
            // keep it in a profile that is renamed, copied and deleted.
            pad.Axes[0].MappedAction = RCSControllerAction.MainPointerHorizontal;
            pad.Axes[0].IsInverted = true;
            pad.Axes[0].Sensitivity = 0.5;
            manager.CreateProfile("Pad A");
            Assert.True(manager.IsProfileFullyCompatible(manager.ActiveProfile!));
            // Inverted at half sensitivity, a full stick deflection gives mainX of -0.5.
            Assert.Equal(-0.5, manager.GetCurrentInput().mainX, 3);
            var copy = manager.SaveAsNewProfile("Pad B");
            manager.RenameProfile(copy, "Pad C");
            manager.DeleteProfile(manager.Profiles.Single(p => p.Name == "Pad A"));
            // After reloading, only the renamed copy remains, and the final DeleteProfile clears
            // it.
            manager.LoadProfiles();
            Assert.Equal(new[] { "Pad C" }, manager.Profiles.Select(p => p.Name));
            manager.DeleteProfile(manager.Profiles.Single());
        }
        finally
        {
            manager.Deactivate();
            Marshal.FreeHGlobal(desc);
            Marshal.FreeCoTaskMem(name);
        }
    }

    [Fact]
    public void KeyboardUpMovesThePointerUpTheScreen()
    {
        // The view draws the pointer at Canvas.Top = MainPointer.Y, so up on the screen is a smaller Y.
        var engine = new RCSGameEngine(new RCSGameSettings { TrainingMode = RCTrainingMode.ATT, ControllerType = RCSControllerType.Keyboard });
        // UpdatePointerFromKeys is private, so it is called by reflection with a 0.02 step.
        var step = typeof(RCSGameEngine).GetMethod("UpdatePointerFromKeys", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        double PointerYAfter(string key)
        {
            engine.SetKeyState(key, true);
            step.Invoke(engine, new object[] { 0.02 });
            engine.SetKeyState(key, false);
            engine.ConfigureBounds(1440, 700, 1440); // publishes the state
            return engine.State.MainPointer.Y;
        }
        // Down leaves a positive Y, and Up then yields a smaller one.
        var down = PointerYAfter("Down");
        Assert.True(down > 0);
        Assert.True(PointerYAfter("Up") < down);
    }

    [Fact]
    public void UnreadableControllerFileIsKeptWhenProfilesAreSavedAgain()
    {
        var manager = RCSControllerManager.Instance;
        // This is the manager's controller file, which the test overwrites with truncated JSON.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AFOQTTBASPrep", "rcs_controller_data.json");
        const string partial = "{\"Profiles\":[{\"Name\":\"Pad A\"";
        File.WriteAllText(path, partial);
        try
        {
            // Loading the unreadable file and then creating a profile copies the old text to a
            // .bak file.
            manager.LoadProfiles();
            manager.CreateProfile("Pad B");
            Assert.Equal(partial, File.ReadAllText(path + ".bak"));
            manager.LoadProfiles();
            // After reloading, the rewritten file holds only Pad B.
            Assert.Equal(new[] { "Pad B" }, manager.Profiles.Select(p => p.Name));
        }
        finally
        {
            // Deletes every profile and the backup so no profile is left over.
            foreach (var profile in manager.Profiles.ToList()) manager.DeleteProfile(profile);
            File.Delete(path + ".bak");
        }
    }

    [Fact]
    public async Task RcsResultIsSavedAndReadBack()
    {
        await DatabaseService.Instance.InitializeAsync();
        var result = new RCSGameData { TrainingMode = RCTrainingMode.HTT, ControllerType = RCSControllerType.Keyboard, TimeOnTGTPercentageInteger = 64, TimeUsed = 120 };
        // HTT at 64 percent is saved and reads back with its mode, percentage and a passing
        // result.
        await new RCSDataService().SaveResultAsync(result);

        var saved = (await new RCSDataService().LoadResultsAsync()).Single(r => r.TestUuid == result.TestUuid);
        Assert.Equal((RCTrainingMode.HTT, 64, true), (saved.TrainingMode, saved.TimeOnTGTPercentageInteger, saved.IsPassing()));
    }
}
