/*
 * Checks two start-up paths on the shared UserSettingsService singleton: a saved lesson text size
 * is what a fresh read from disk returns, and an old RCS training mode of "Full" is moved once
 * into the session mode.
 */
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Tests;

public class StartTests
{
    [Fact]
    public async Task SavedSettingsAreWhatTheNextStartReads()
    {
        var settings = UserSettingsService.Instance;
        settings.LessonTextSize = 137;
        await settings.SaveAsync();

        Assert.Equal(137, settings.TryReadLessonTextSizeFromDisk());
    }

    [Fact]
    public void OldRcsFullTrainingModeMovesToTheSessionMode()
    {
        var settings = UserSettingsService.Instance;
        settings.RCSTrainingMode = "Full";
        settings.RCSSessionMode = "practice";

        Assert.True(settings.ApplyRcsSessionModeBridge());
        Assert.Equal("full", settings.RCSSessionMode);
        Assert.NotEqual("Full", settings.RCSTrainingMode);
        // The second call returns false because the first already moved the value, so the move
        // happens only once.
        Assert.False(settings.ApplyRcsSessionModeBridge());
    }
}
