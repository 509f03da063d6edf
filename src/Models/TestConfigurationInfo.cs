/*
 * Init-only settings for one test. The required text and icon paths must be set when the object is
 * created, while the time limit and question count default to 0.
 */
namespace AFOQTTBASPrep.Models;

public sealed class TestConfigurationInfo
{
    public required string Title { get; init; }
    public required string ShortTitle { get; init; }
    public required string Instructions { get; init; }
    public required string IconPath { get; init; }
    public required string InstructionIconPath { get; init; }
    public int TimeLimitMinutes { get; init; }
    public int QuestionCount { get; init; }
    public bool IsStandardQuestionTest { get; init; }
}
