/*
 * Sixteen compass headings in clockwise order from N, plus offset and requested-target choices.
 */
using Microsoft.Xna.Framework;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

public enum AircraftDirection
{
    N, NNE, NE, NEE, E, EES, SE, SSE,
    S, SSW, SW, WWS, W, WWN, NW, NNW
}

public enum Offset { Cardinal, FourtyFive, Thirty, Sixty }

public enum RequestedTarget { N, E, S, W }
