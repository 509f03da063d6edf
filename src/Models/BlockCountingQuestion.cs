/*
 * Holds one block-counting item: the image and block label it asks about, its whole-number answer,
 * and a prompt built from the label each time it is read.
 */
namespace AFOQTTBASPrep.Models;

public sealed class BlockCountingQuestion
{
    public string BlockImageName { get; init; } = string.Empty;

    public string QuestionBlockLabel { get; init; } = string.Empty;

    public string? CorrectAnswerImageName { get; init; }
    
    public int CorrectAnswer { get; init; }

    public string Prompt
    {
        get
        {
            return "How many blocks touch block " + QuestionBlockLabel + "?";
        }
    }
}
