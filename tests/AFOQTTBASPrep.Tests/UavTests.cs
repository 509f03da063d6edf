/*
 * Tests for the UAV targeting drill: scoring, pass/fail, saving to a database and the missile
 * animation. The Run helper builds synthetic targets for most tests. UAVDataService works on a
 * fresh temporary database file in each database test, and UAVRunSaver is checked with local save
 * delegates that count calls. Together the tests show that a run is saved once, even when calls
 * repeat or overlap, unless a save fails.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Tests;

public class UavTests
{
    /// <summary>
    /// The first `correct` targets are marked correct. All targets share one session id and are
    /// stamped 3 seconds apart, so Run(4, 2) spans 0 to 9 seconds.
    /// </summary>
    private static List<TargetData> Run(int total, int correct, double reactionTime = 1.5)
    {
        var session = Guid.NewGuid();
        var start = DateTime.UtcNow;
        return Enumerable.Range(0, total).Select(i => new TargetData
        {
            TestSessionId = session,
            QuestionNumber = i + 1,
            IsCorrect = i < correct,
            ReactionTime = reactionTime,
            Timestamp = start.AddSeconds(i * 3)
        }).ToList();
    }

    /// <summary>
    /// A new GUID in each name keeps tests from reading one another's rows.
    /// </summary>
    private static string TempDb() => Path.Combine(Path.GetTempPath(), $"uav-{Guid.NewGuid():N}.db3");

    [Fact]
    public async Task CompletedRunIsSavedWithItsTargetsAndReadBack()
    {
        var path = TempDb();
        var targets = Run(10, 8);
        using var service = new UAVDataService(path);

        // With the flag true, the row is stored with mode "full" and full-mode JSON that
        // IsFullSession recognizes.
        Assert.True(await UAVRunSaver.SaveCompletedRunAsync(targets, true, service.SaveTestResultAsync));

        var row = Assert.Single(await service.GetAllTestResultsAsync());
        Assert.Equal(targets[0].TestSessionId.ToString(), row.TestSessionId);
        Assert.Equal((10, 8, "full"), (row.TotalQuestions, row.CorrectAnswers, row.TrainingMode));
        Assert.True(UAVFullModeData.IsFullSession(row.FullModeDataJson));
        Assert.Equal(10, (await service.GetTargetDataForSessionAsync(row.TestSessionId)).Count);
    }

    [Fact]
    public async Task SavingTheSameSessionAgainAddsNoSecondRow()
    {
        // The result screen saves the run the simulator view already saved.
        var path = TempDb();
        var targets = Run(5, 3);
        using var service = new UAVDataService(path);
        var result = UAVTestResult.CreateFromTargetData(targets);

        Assert.True(await service.SaveTestResultAsync(result, targets, "practice"));
        // A second save of the same session returns false and leaves the single stored row in
        // place.
        Assert.False(await service.SaveTestResultAsync(result, targets));

        Assert.Single(await service.GetAllTestResultsAsync());
    }

    [Fact]
    public void ScoreAveragesOnlyCorrectTargetsRoundedAwayFromZero()
    {
        // Targets 0 and 1 are the correct ones, and the other two keep 9 seconds.
        var targets = Run(4, 2, reactionTime: 9);
        targets[0].ReactionTime = 1.12;
        targets[1].ReactionTime = 1.13;

        var result = UAVTestResult.CreateFromTargetData(targets);

        Assert.Equal(2, result.CorrectAnswers);
        Assert.Equal(50, result.AccuracyPercent);
        // (1.12 + 1.13) / 2 = 1.125 is rounded away from zero to 1.13, and the incorrect 9-second
        // targets are left out.
        Assert.Equal(1.13, result.AverageReactionTime);
        // The slowest time counts incorrect targets too, while the duration is the 0 to 9 second
        // timestamp span.
        Assert.Equal(9, result.SlowestReactionTime);
        Assert.Equal(9, result.TotalDuration);
    }

    [Fact]
    public void FullRunPassesAtEightyPercentAndSurvivesItsJson()
    {
        // 39 of 48 is 81.25%, which passes, and 38 of 48 is about 79.2%, which is below 80%.
        var passed = UAVFullModeData.Build(Run(48, 39));
        var failed = UAVFullModeData.Build(Run(48, 38));

        Assert.True(passed.Passed);
        Assert.False(failed.Passed);
        var back = UAVFullModeData.FromJson(passed.ToJson());
        Assert.NotNull(back);
        Assert.Equal((48, 39, true), (back.TotalTargets, back.CorrectTargets, back.Passed));
        Assert.False(UAVFullModeData.IsFullSession(null));
        // JSON holding only totalTargets can't be read back and gives null.
        Assert.Null(UAVFullModeData.FromJson("{\"totalTargets\":48}"));
    }

    [Fact]
    public void MissileWithoutParticlesReachesItsTargetAndFinishes()
    {
        var impacts = 0;
        var missile = new HellfireAnimation();
        missile.Initialize(new Microsoft.Xna.Framework.Vector2(0, 0), new Microsoft.Xna.Framework.Vector2(100, 0),
            null, null, () => impacts++);

        // Twenty steps of 0.1 give 2 seconds to cover 100 units with no particle or texture
        // objects.
        for (int i = 0; i < 20; i++)
            missile.Update(0.1f);

        Assert.True(missile.IsComplete);
        Assert.Equal(1, impacts);
    }

    [Fact]
    public async Task RunSavesOnceButAFailedSaveCanRetry()
    {
        var targets = Run(3, 3);
        var calls = 0;
        var outcome = false;
        Task<bool> Save(UAVTestResult r, List<TargetData> t, string mode, string json)
        {
            calls++;
            return Task.FromResult(outcome);
        }

        // A failed save returns false and leaves the run open for a retry.
        Assert.False(await UAVRunSaver.SaveCompletedRunAsync(targets, false, Save));
        outcome = true;
        Assert.True(await UAVRunSaver.SaveCompletedRunAsync(targets, false, Save));
        // Once a save has succeeded, later calls return false without calling the delegate, so
        // there are 2 calls in total.
        Assert.False(await UAVRunSaver.SaveCompletedRunAsync(targets, false, Save));

        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task OverlappingSavesOfOneRunSaveItOnce()
    {
        var targets = Run(3, 2);
        var gate = new TaskCompletionSource<bool>();
        var calls = 0;
        Task<bool> Save(UAVTestResult r, List<TargetData> t, string mode, string json)
        {
            calls++;
            return gate.Task;
        }

        var first = UAVRunSaver.SaveCompletedRunAsync(targets, false, Save);
        // The second call starts while the first is still waiting on the gate, so it returns false
        // without calling Save.
        var second = UAVRunSaver.SaveCompletedRunAsync(targets, false, Save);
        gate.SetResult(true);

        Assert.True(await first);
        Assert.False(await second);
        Assert.Equal(1, calls);
    }
}
