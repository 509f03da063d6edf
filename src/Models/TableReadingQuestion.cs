/*
 * Holds one table-reading item: a grid of values, the coordinates asked about in Prompt, the
 * answer choices and the index of the correct one.
 */
using System;

namespace AFOQTTBASPrep.Models;

public sealed class TableReadingQuestion
{
    public int CoordinateX { get; init; }
    public int CoordinateY { get; init; }
    public int[][] GridData { get; init; } = Array.Empty<int[]>();
    public int CorrectAnswerIndex { get; init; }
    public int[] AnswerOptions { get; init; } = Array.Empty<int>();

    public string Prompt => $"What is the value at ({CoordinateX}, {CoordinateY})?";
}
