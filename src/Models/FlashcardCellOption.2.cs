/*
 * Describes one selectable subject cell: its index, title, background brush, icon path and lock
 * state, all fixed at construction because every property is get-only.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace AFOQTTBASPrep.Models
{
    // -------------------------
    // FlashcardCellOption Helper Class
    // -------------------------
    public sealed class FlashcardCellOption
    {
        public int SubjectIndex { get; }
        public string Title { get; }
        public SolidColorBrush BackgroundColor { get; }
        public string IconImagePath { get; }
        public bool IsLocked { get; }

        public FlashcardCellOption(
            int subjectIndex,
            string title,
            Color backgroundColor,
            string iconImagePath,
            bool isLocked = false)
        {
            SubjectIndex = subjectIndex;
            Title = title;
            // The Color is wrapped in a brush once, here, so every read of BackgroundColor returns
            // this same brush instance. IsLocked stays false unless the caller passes true.
            BackgroundColor = new SolidColorBrush(backgroundColor);
            IconImagePath = iconImagePath;
            IsLocked = isLocked;
        }
    }
}
