namespace AFOQTTBASPrep.Models;

/// <summary>
/// One answer of a <see cref="TestQuestion"/>; Id is the normalised letter "a".."e".
/// </summary>
public sealed class TestAnswerOption
{
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? Image { get; set; }
    public string? Alignment { get; set; }
    public string? AnswerType { get; set; }
}
