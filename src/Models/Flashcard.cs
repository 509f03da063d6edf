/*
 * Maps one flashcard row to the sqlite-net Flashcards table, with an auto-incrementing Id and
 * three non-null text columns, and adds display values computed from IsDefault.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using SQLite;

namespace AFOQTTBASPrep.Models;

[Table("Flashcards")]
public sealed class Flashcard
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [NotNull]
    public string Front { get; set; } = string.Empty;

    [NotNull]
    public string Back { get; set; } = string.Empty;

    [NotNull]
    public string Subject { get; set; } = string.Empty;

    public bool IsDefault { get; set; }

    /// <summary>
    /// Built-in cards get a light grey border and custom cards a blue one. A new brush is created
    /// on every read.
    /// </summary>
    public Brush CardBorderBrush => IsDefault
        ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 218, 220, 229))
        : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 122, 255));

    public Brush CardBadgeBrush => IsDefault
        ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 110, 110, 115))
        : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 122, 255));

    public string CardTypeText => IsDefault ? "Default" : "Custom";
}
