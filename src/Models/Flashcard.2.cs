/*
 * Defines the flashcard record that SQLite maps to the Flashcards table, holding a prompt, an
 * answer, a subject string and a default flag. The flag drives the display members below, which
 * pick the border brush, the badge brush and a type label.
 */
using Microsoft.UI.Xaml.Media;
using SQLite;
using Windows.UI;

namespace AFOQTTBASPrep.Models
{
    // -------------------------
    // Flashcard Data Model
    // -------------------------
    [Table("Flashcards")]
    public sealed class Flashcard
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; } // SQLite automatically generates this ID.

        [NotNull]
        public string Front { get; set; } = string.Empty;

        [NotNull]
        public string Back { get; set; } = string.Empty;

        [NotNull]
        public string Subject { get; set; } = string.Empty;

        public bool IsDefault { get; set; }

        /// <summary>
        /// Each read creates a new brush. Custom cards use the same opaque color for both border
        /// and badge, while default cards use two different opaque colors.
        /// </summary>
        public Brush CardBorderBrush => IsDefault
            ? new SolidColorBrush(Color.FromArgb(255, 218, 220, 229))
            : new SolidColorBrush(Color.FromArgb(255, 0, 122, 255));

        public Brush CardBadgeBrush => IsDefault
            ? new SolidColorBrush(Color.FromArgb(255, 110, 110, 115))
            : new SolidColorBrush(Color.FromArgb(255, 0, 122, 255));

        public string CardTypeText => IsDefault ? "Default" : "Custom";
    }
}
