/*
 * Builds randomized UAV targeting questions. GenerateQuestion picks a heading from an eight- or
 * sixteen-entry set and one of four requested targets, then derives every other answer field from
 * those two choices through the static lookups. DetermineOffset classifies the heading,
 * GetAvailableBuildingIndices turns that class into four selectable slots, GetCorrectBuildingIndex
 * picks the right slot from a per-heading table, and GetRelativePointerDegrees snaps the
 * heading-to-target angle to a fixed set. The static methods keep no state; only the random
 * generator lives on the instance, and UAVQuestion carries the results as init-only values.
 */
using System.Diagnostics.CodeAnalysis;
using AFOQTTBASPrep.Views.Tests.SpecialTests.UAVTest.Models;

namespace AFOQTTBASPrep.Views.Tests.SpecialTests.UAVTest;

public sealed class UAVGameScene
{
    /// <summary>
    /// One generator per scene, so successive GenerateQuestion calls continue one sequence.
    /// </summary>
    private readonly Random _random = new();

    /// <summary>
    /// Headings offered at normal difficulty: the four cardinal and four diagonal ones, which
    /// DetermineOffset maps only to Cardinal or FortyFive.
    /// </summary>
    private static readonly UAVAircraftDirection[] EasyDirections =
    [
        UAVAircraftDirection.N,
        UAVAircraftDirection.E,
        UAVAircraftDirection.S,
        UAVAircraftDirection.W,
        UAVAircraftDirection.NE,
        UAVAircraftDirection.SE,
        UAVAircraftDirection.SW,
        UAVAircraftDirection.NW
    ];

    /// <summary>
    /// Hard mode adds eight in-between headings, which DetermineOffset splits into four Thirty and
    /// four Sixty headings, so every offset class can occur.
    /// </summary>
    private static readonly UAVAircraftDirection[] HardDirections =
    [
        UAVAircraftDirection.N,
        UAVAircraftDirection.E,
        UAVAircraftDirection.S,
        UAVAircraftDirection.W,
        UAVAircraftDirection.NE,
        UAVAircraftDirection.SE,
        UAVAircraftDirection.SW,
        UAVAircraftDirection.NW,
        UAVAircraftDirection.NNE,
        UAVAircraftDirection.NEE,
        UAVAircraftDirection.EES,
        UAVAircraftDirection.SSE,
        UAVAircraftDirection.SSW,
        UAVAircraftDirection.WWS,
        UAVAircraftDirection.WWN,
        UAVAircraftDirection.NNW
    ];

    /// <summary>
    /// Only four targets are ever requested, which is why each inner table in
    /// GetCorrectBuildingIndex has four cases.
    /// </summary>
    private static readonly UAVRequestedTarget[] RequestedTargets =
    [
        UAVRequestedTarget.N,
        UAVRequestedTarget.E,
        UAVRequestedTarget.S,
        UAVRequestedTarget.W
    ];

    public UAVQuestion GenerateQuestion(bool hardDifficulty)
    {
        var directions = hardDifficulty ? HardDirections : EasyDirections;
        // Next(n) returns 0 to n-1, so the index stays in range and each heading in the chosen set
        // is equally likely.
        var direction = directions[_random.Next(directions.Length)];
        var requestedTarget = RequestedTargets[_random.Next(RequestedTargets.Length)];

        // Offset, correct slot and available slots all come from the same direction, so the
        // correct index lies in the available list; for example heading NE gives FortyFive, slots
        // 1, 3, 7, 9, and a correct slot from that same set.
        var offset = DetermineOffset(direction);
        var correctIndex = GetCorrectBuildingIndex(direction, requestedTarget);
        var availableIndices = GetAvailableBuildingIndices(offset);

        // PromptText uses the enum name as written, giving for example "Target The W BLDG".
        return new UAVQuestion
        {
            AircraftDirection = direction,
            RequestedTarget = requestedTarget,
            Offset = offset,
            CorrectBuildingIndex = correctIndex,
            AvailableBuildingIndices = availableIndices,
            PromptText = $"Target The {requestedTarget} BLDG",
            HeadingDegrees = direction.ToHeadingDegrees(),
            RelativePointerDegrees = GetRelativePointerDegrees(direction, requestedTarget)
        };
    }

    /// <summary>
    /// NNE, EES, SSW and WWN match none of the first three arms and fall to Sixty, as would any
    /// unlisted value.
    /// </summary>
    public static UAVOffset DetermineOffset(UAVAircraftDirection direction) => direction switch
    {
        UAVAircraftDirection.N
            or UAVAircraftDirection.E
            or UAVAircraftDirection.S
            or UAVAircraftDirection.W
            => UAVOffset.Cardinal,

        UAVAircraftDirection.NE
            or UAVAircraftDirection.SE
            or UAVAircraftDirection.SW
            or UAVAircraftDirection.NW
            => UAVOffset.FortyFive,

        UAVAircraftDirection.NEE
            or UAVAircraftDirection.SSE
            or UAVAircraftDirection.WWS
            or UAVAircraftDirection.NNW
            => UAVOffset.Thirty,

        _ => UAVOffset.Sixty
    };

    /// <summary>
    /// Thirty and Sixty share slots 1 to 4, since any offset other than Cardinal or FortyFive lands
    /// in the default arm.
    /// </summary>
    public static List<int> GetAvailableBuildingIndices(UAVOffset offset) => offset switch
    {
        UAVOffset.Cardinal => [2, 4, 6, 8],
        UAVOffset.FortyFive => [1, 3, 7, 9],
        _ => [1, 2, 3, 4]
    };

    /// <summary>
    /// Within each heading group the rows are rotations of one cyclic order. Cardinal headings N,
    /// E, S, W use 2, 6, 8, 4 for targets N, E, S, W, shifted one place per step, so heading E with
    /// target N gives 4. Diagonals NE, SE, SW, NW rotate 1, 3, 9, 7 the same way, and the
    /// in-between headings rotate 1, 2, 3, 4.
    /// </summary>
    public static int GetCorrectBuildingIndex(
        UAVAircraftDirection direction,
        UAVRequestedTarget requestedTarget)
    {
        // NNW and WWN, WWS and SSW, SSE and EES, and NEE and NNE have identical tables, each pair
        // spanning the Thirty and Sixty classes. Every default arm returns a value inside the
        // matching available list; an unlisted direction gives 2, which Sixty's slots contain.
        return direction switch
        {
            UAVAircraftDirection.N => requestedTarget switch
            {
                UAVRequestedTarget.N => 2,
                UAVRequestedTarget.E => 6,
                UAVRequestedTarget.S => 8,
                UAVRequestedTarget.W => 4,
                _ => 2
            },

            UAVAircraftDirection.E => requestedTarget switch
            {
                UAVRequestedTarget.N => 4,
                UAVRequestedTarget.E => 2,
                UAVRequestedTarget.S => 6,
                UAVRequestedTarget.W => 8,
                _ => 4
            },

            UAVAircraftDirection.S => requestedTarget switch
            {
                UAVRequestedTarget.N => 8,
                UAVRequestedTarget.E => 4,
                UAVRequestedTarget.S => 2,
                UAVRequestedTarget.W => 6,
                _ => 8
            },

            UAVAircraftDirection.W => requestedTarget switch
            {
                UAVRequestedTarget.N => 6,
                UAVRequestedTarget.E => 8,
                UAVRequestedTarget.S => 4,
                UAVRequestedTarget.W => 2,
                _ => 6
            },

            UAVAircraftDirection.NE => requestedTarget switch
            {
                UAVRequestedTarget.N => 1,
                UAVRequestedTarget.E => 3,
                UAVRequestedTarget.S => 9,
                UAVRequestedTarget.W => 7,
                _ => 1
            },

            UAVAircraftDirection.SE => requestedTarget switch
            {
                UAVRequestedTarget.N => 7,
                UAVRequestedTarget.E => 1,
                UAVRequestedTarget.S => 3,
                UAVRequestedTarget.W => 9,
                _ => 7
            },

            UAVAircraftDirection.SW => requestedTarget switch
            {
                UAVRequestedTarget.N => 9,
                UAVRequestedTarget.E => 7,
                UAVRequestedTarget.S => 1,
                UAVRequestedTarget.W => 3,
                _ => 9
            },

            UAVAircraftDirection.NW => requestedTarget switch
            {
                UAVRequestedTarget.N => 3,
                UAVRequestedTarget.E => 9,
                UAVRequestedTarget.S => 7,
                UAVRequestedTarget.W => 1,
                _ => 3
            },

            UAVAircraftDirection.NNW => requestedTarget switch
            {
                UAVRequestedTarget.N => 1,
                UAVRequestedTarget.E => 2,
                UAVRequestedTarget.S => 3,
                UAVRequestedTarget.W => 4,
                _ => 1
            },

            UAVAircraftDirection.WWS => requestedTarget switch
            {
                UAVRequestedTarget.N => 2,
                UAVRequestedTarget.E => 3,
                UAVRequestedTarget.S => 4,
                UAVRequestedTarget.W => 1,
                _ => 2
            },

            UAVAircraftDirection.SSE => requestedTarget switch
            {
                UAVRequestedTarget.N => 3,
                UAVRequestedTarget.E => 4,
                UAVRequestedTarget.S => 1,
                UAVRequestedTarget.W => 2,
                _ => 3
            },

            UAVAircraftDirection.NEE => requestedTarget switch
            {
                UAVRequestedTarget.N => 4,
                UAVRequestedTarget.E => 1,
                UAVRequestedTarget.S => 2,
                UAVRequestedTarget.W => 3,
                _ => 4
            },

            UAVAircraftDirection.WWN => requestedTarget switch
            {
                UAVRequestedTarget.N => 1,
                UAVRequestedTarget.E => 2,
                UAVRequestedTarget.S => 3,
                UAVRequestedTarget.W => 4,
                _ => 1
            },

            UAVAircraftDirection.SSW => requestedTarget switch
            {
                UAVRequestedTarget.N => 2,
                UAVRequestedTarget.E => 3,
                UAVRequestedTarget.S => 4,
                UAVRequestedTarget.W => 1,
                _ => 2
            },

            UAVAircraftDirection.EES => requestedTarget switch
            {
                UAVRequestedTarget.N => 3,
                UAVRequestedTarget.E => 4,
                UAVRequestedTarget.S => 1,
                UAVRequestedTarget.W => 2,
                _ => 3
            },

            UAVAircraftDirection.NNE => requestedTarget switch
            {
                UAVRequestedTarget.N => 4,
                UAVRequestedTarget.E => 1,
                UAVRequestedTarget.S => 2,
                UAVRequestedTarget.W => 3,
                _ => 4
            },

            _ => 2
        };
    }

    /// <summary>
    /// Computes the clockwise angle from the drone heading to the target bearing, then replaces it
    /// with the closest of sixteen fixed angles.
    /// </summary>
    private static int GetRelativePointerDegrees(
        UAVAircraftDirection droneDirection,
        UAVRequestedTarget requestedTarget)
    {
        var drone = droneDirection.ToHeadingDegrees();
        var target = requestedTarget.ToHeadingDegrees();

        // Adding 360 before % keeps the result non-negative, because C# % keeps the sign of the
        // left operand; target 0 and drone 90 give (0 - 90 + 360) % 360 = 270.
        var relative = (target - drone + 360) % 360;

        // Snap to nearest valid visual angle
        var pointerAngles = new[] { 0, 30, 45, 60, 90, 120, 135, 150, 180, 210, 225, 240, 270, 300, 315, 330 };

        // Closeness is plain absolute difference, not wrapped past 360, and MinBy returns the
        // first of equally close angles, so 75 snaps to 60 rather than 90.
        return pointerAngles.MinBy(angle => Math.Abs(angle - relative));
    }
}

/// <summary>
/// Result of one GenerateQuestion call, set only through initializers; the list and string default
/// to empty rather than null when left unset.
/// </summary>
public sealed class UAVQuestion
{
    public UAVAircraftDirection AircraftDirection { get; init; }
    public UAVRequestedTarget RequestedTarget { get; init; }
    public UAVOffset Offset { get; init; }
    public int CorrectBuildingIndex { get; init; }
    public List<int> AvailableBuildingIndices { get; init; } = [];
    public string PromptText { get; init; } = string.Empty;
    public int HeadingDegrees { get; init; }
    /// <summary>
    /// Holds the snapped value, always one of the sixteen angles listed in
    /// GetRelativePointerDegrees when built by GenerateQuestion.
    /// </summary>
    public int RelativePointerDegrees { get; init; }
}
