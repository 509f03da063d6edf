/*
 * Layout choices: stacked, or split with the question on either side.
 */
namespace AFOQTTBASPrep.Services;

public enum QuestionAnswerLayoutMode
{
    Stacked,
    SplitQuestionLeft,
    SplitQuestionRight
}
