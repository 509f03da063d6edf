/*
 * Schedules radio calls for one session: the opening time is drawn from the profile,
 * OpeningStarted sets the countdown and first gap, and each CallStarted decides whether that call
 * goes to the user and when the next starts. The caller's draw function turns each range into an
 * integer.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

/// Radio call cadence for one session: shared first-call wait, a randomized opening
/// pair before the first user call, then the every-Nth-call turn pattern.
public sealed class MTSRadioCadence
{
    public MTSRadioCadence(MTSProfile profile, bool memorization, bool calculation, bool gauge)
    {
        Profile = profile;
        Gap = profile.RadioGap(memorization, calculation, gauge);
    }

    public readonly record struct Call(CallKind Kind, double SimilarChance);

    public enum CallKind
    {
        Opening,
        ToUser,
        Other,
    }

    public MTSProfile Profile { get; }
    public MTSSecondsRange Gap { get; }
    public int Countdown { get; private set; }
    public double? NextCallAt { get; private set; }

    public static double OpeningAt(MTSProfile profile, Func<MTSSecondsRange, int> draw) =>
        draw(profile.Radio.FirstCallSec);

    public void OpeningStarted(double t, Func<MTSSecondsRange, int> draw)
    {
        Countdown = draw(Profile.Radio.CallsBeforeFirstUserCall);
        var gap = draw(Profile.Radio.FirstGapSec);
        NextCallAt = t + Profile.Radio.FirstWaitSec + gap;
    }

    /// <summary>
    /// The gap is drawn before any countdown redraw, keeping the draw order fixed. Countdown 2
    /// yields Other, Other, then ToUser, which redraws the count; the similar chance uses the
    /// decremented count. Without OpeningStarted the countdown is 0, so the first call goes to the
    /// user.
    /// </summary>
    public Call CallStarted(double t, Func<MTSSecondsRange, int> draw)
    {
        var gap = draw(Gap);
        Call call;
        if (Countdown == 0)
        {
            Countdown = draw(Profile.Radio.CallsBetweenUserCalls);
            call = new Call(CallKind.ToUser, 0);
        }
        else
        {
            Countdown -= 1;
            call = new Call(CallKind.Other, Profile.RadioSimilarChance(Countdown));
        }
        NextCallAt = t + gap;
        return call;
    }
}
