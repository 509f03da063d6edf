/*
 * Easing curves that map animation progress t to eased progress, meant for t in 0..1. The
 * quadratic curves are closed forms; the elastic curve pins its endpoints; and the bounce curve
 * joins four parabolas.
 */
using System;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation;

/// <summary>
/// The standard easing curves the animations take as an EasingFunction. Each maps 0 to 0 and 1 to 1.
/// </summary>
public static class Easing
{
    public static float Linear(float t) => t;

    public static float EaseInQuad(float t) => t * t;

    public static float EaseOutQuad(float t) => t * (2f - t);

    /// <summary>
    /// The two halves meet at t = 0.5, where both give 0.5.
    /// </summary>
    public static float EaseInOutQuad(float t) => t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;

    public static float EaseOutElastic(float t)
    {
        // The endpoints are pinned to exactly 0 and 1, and values outside 0..1 are clamped to
        // them, because the formula overshoots around 1.
        if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
        return (float)(Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * (2 * Math.PI / 3)) + 1);
    }

    /// <summary>
    /// Four parabola arcs split at 1/2.75, 2/2.75 and 2.5/2.75. Example: at t = 1 the last arc
    /// gives 7.5625 × (0.125/2.75)² + 0.984375 = 0.015625 + 0.984375 = 1.
    /// </summary>
    public static float EaseOutBounce(float t)
    {
        const float n = 7.5625f;
        const float d = 2.75f;
        if (t < 1f / d) return n * t * t;
        if (t < 2f / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
        if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
        t -= 2.625f / d;
        return n * t * t + 0.984375f;
    }
}
