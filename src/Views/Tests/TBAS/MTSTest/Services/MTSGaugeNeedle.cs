/*
 * Models a needle that swings out from zero at a fixed rate in radians per second, in the
 * direction of a sign, and records when its absolute angle first reaches a fixed red threshold.
 * Start resets it, AdvanceTo then steps it forward, and the other two methods measure its distance
 * from red.
 */
using System;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>
/// State model for the MTS Gauge Needle Monitoring Task needle.
/// </summary>
public sealed class MTSGaugeNeedle {
    private double lastAdvanceTime = double.NegativeInfinity;
    private int directionSign = 1;
    private double startTime;
    private double radiansPerSecond;

    public double Angle { get; private set; }
    public bool IsRed { get; private set; }
    public double? RedTime { get; private set; }

    public double SecondsToRed() {
        double remaining = 0.8602739726027397 - Math.Abs(Angle);
        // Divides the angle still to travel by the rate, and the 1e-12 floor keeps a zero rate
        // from dividing by zero.
        return remaining <= 0 ? 0 : remaining / Math.Max(radiansPerSecond, 1e-12);
    }

    public void Start(double t, double radiansPerSecond, int directionSign) {
        this.startTime = t;
        this.radiansPerSecond = radiansPerSecond;
        this.directionSign = directionSign;
        this.lastAdvanceTime = t;
        this.Angle = 0;
        this.IsRed = false;
        this.RedTime = null;
    }

    public void AdvanceTo(double t) {
        if (t <= lastAdvanceTime) {
            return;
        }

        double dt = t - lastAdvanceTime;
        double maxAngle = 0.8602739726027397;
        double maxStep = 0.05;
        // At most 0.05 s of motion is applied per call, so if calls come 0.2 s apart the needle
        // covers only a quarter of the elapsed time.
        double remainingDt = Math.Min(dt, maxStep);

        double delta = directionSign * radiansPerSecond * remainingDt;
        double nextAngle = Angle + delta;

        if (nextAngle > Math.PI / 2.0) nextAngle = Math.PI / 2.0;
        else if (nextAngle < -Math.PI / 2.0) nextAngle = -Math.PI / 2.0;

        if (!IsRed) {
            bool crossedUpper = Angle < maxAngle && nextAngle >= maxAngle;
            bool crossedLower = Angle > -maxAngle && nextAngle <= -maxAngle;

            if (crossedUpper || crossedLower) {
                double targetAngle = Angle >= 0 ? maxAngle : -maxAngle;
                // Interpolates within the step: with a rate of 1, an angle of 0.84 and a 0.05 s
                // step, the fraction is about 0.405, so RedTime lands about 0.02 s after the
                // previous call.
                double fraction = Math.Abs(targetAngle - Angle) / Math.Max(Math.Abs(delta), 1e-12);
                RedTime = lastAdvanceTime + fraction * remainingDt;
                IsRed = true;
            } else if (Math.Abs(nextAngle) >= maxAngle - 1e-9) {
                double capTime = startTime + maxAngle / Math.Max(radiansPerSecond, 1e-12);
                RedTime = capTime;
                IsRed = true;
            }
        }

        Angle = nextAngle;
        lastAdvanceTime = t;
    }

    public double PredictRedTimeUncapped() {
        double maxAngle = 0.8602739726027397;
        return startTime + maxAngle / Math.Max(radiansPerSecond, 1e-12);
    }
}
