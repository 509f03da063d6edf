/*
 * Immutable content for one shell section: a title, headline, description, highlight cards, and
 * optional flashcard and test tile lists.
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

public sealed class ShellSectionModel
{
    public ShellSectionModel(
        string title,
        string headline,
        string description,
        IReadOnlyList<SharedFeatureModel> highlightCards,
        IReadOnlyList<FlashcardCellOption>? flashcardOptions = null,
        IReadOnlyList<TestCellOption>? testOptions = null)
    {
        Title = title;
        Headline = headline;
        Description = description;
        HighlightCards = highlightCards;
        // Null tile lists become empty arrays, so views can enumerate both lists without null
        // checks. A list that is passed in is stored by reference, not copied.
        FlashcardOptions = flashcardOptions ?? System.Array.Empty<FlashcardCellOption>();
        TestOptions = testOptions ?? System.Array.Empty<TestCellOption>();
    }

    public string Title { get; }
    public string Headline { get; }
    public string Description { get; }
    public IReadOnlyList<SharedFeatureModel> HighlightCards { get; }
    public IReadOnlyList<FlashcardCellOption> FlashcardOptions { get; }
    public IReadOnlyList<TestCellOption> TestOptions { get; }
}
