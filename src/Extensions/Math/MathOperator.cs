/*
 * Names four arithmetic operators plus an equals symbol as enum values.
 */
namespace AFOQTTBASPrep.Extensions.Math;

public enum MathOperator
{
    Add,
    Subtract,
    Multiply,
    Divide,
    Equal
}
