using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// Markup prepared for rendering: each accepted matrix token in <see cref="Text"/> is replaced by
/// a <c>[matrixV1Ref:ID]</c> reference whose value is held in <see cref="Values"/> under ID.
/// </summary>
public sealed class MatrixV1RenderingPreparation
{
    public MatrixV1RenderingPreparation(string text, IReadOnlyDictionary<string, MatrixV1Value> values)
    {
        Text = text;
        Values = values;
    }

    public string Text { get; }
    public IReadOnlyDictionary<string, MatrixV1Value> Values { get; }
}
