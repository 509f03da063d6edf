/*
 * Describes one block-counting item: its images, the queried block's label, the expected count,
 * and a prompt built from that label.
 */
namespace AFOQTTBASPrep.Models
{
public sealed class BlockCountingQuestion
{
    public string BlockImageName { get; init; } = string.Empty;
    public string QuestionBlockLabel { get; init; } = string.Empty;
    public string CorrectAnswerImageName { get; init; }
    public int CorrectAnswer { get; init; }

    public string Prompt => $"How many blocks touch block {QuestionBlockLabel}?";
}
}
