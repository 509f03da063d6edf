/*
 * Offset choices and the four requestable compass targets for the UAV test.
 */
using Microsoft.Xna.Framework;

namespace AFOQTTBASPrep.Views.Tests.SpecialTests.UAVTest.Models;

public enum UAVOffset { Cardinal, Thirty, FortyFive, Sixty }

public enum UAVRequestedTarget { N, E, S, W }
