/*
 * Renders a completed question's text and correct answer into two RichTextBlocks and lets the user
 * ask for its explanation. Setting QuestionResult runs Refresh, which clears or rebuilds both
 * blocks from markup through MarkupParser, recomputes the explanation flags, pushes them to the
 * generated Bindings and then schedules matrix fitting. Width changes also schedule fitting, and a
 * pending flag folds repeated requests into one dispatcher callback that scales inline content in
 * both blocks to their measured width. A card click raises ExplanationRequested only when an
 * explanation exists.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;

namespace AFOQTTBASPrep.Views
{
    //Reusable card for Secondary Test review and answer breakdown
    public sealed partial class TestReviewQuestionCard : UserControl
    {
        /// <summary>
        /// Registered with a change callback, so every assignment to QuestionResult, whether set in
        /// code or through a binding, rebuilds the card; the default is null.
        /// </summary>
        public static readonly DependencyProperty QuestionResultProperty =
            DependencyProperty.Register(
                nameof(QuestionResult),
                typeof(CompletedQuestionResult),
                typeof(TestReviewQuestionCard),
                new PropertyMetadata(null, OnQuestionResultChanged));

        /// <summary>
        /// True from the moment a fit is queued until the queued callback starts, so further fit
        /// requests in that window are dropped rather than queued again.
        /// </summary>
        private bool matrixFitPending;

        public CompletedQuestionResult QuestionResult
        {
            get => (CompletedQuestionResult)GetValue(QuestionResultProperty);
            set => SetValue(QuestionResultProperty, value);
        }

        /// <summary>
        /// Carries the current QuestionResult, so a handler can open the explanation without
        /// reading back from the card.
        /// </summary>
        public event EventHandler<CompletedQuestionResult>? ExplanationRequested;

        //Indicates whether a selected question has an explanation worth opening
        public bool HasExplanation { get; private set; } = false;

        /// <summary>
        /// Neither this nor HasExplanation raises change notifications, which is why Refresh calls
        /// Bindings.Update after setting them.
        /// </summary>
        public Visibility ExplanationVisibility { get; private set; } = Visibility.Collapsed;

        //Initializes the reusable review card
        public TestReviewQuestionCard()
        {
            this.InitializeComponent();
            // Lets width changes trigger a fresh matrix fit after the initial layout.
            this.SizeChanged += OnCardSizeChanged;
        }

        //Refreshes rendered content whenever the result changes
        private static void OnQuestionResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TestReviewQuestionCard card)
            {
                card.Refresh();
            }
        }

        //Rebuilds rich text content and binding-driven explanation state
        private void Refresh()
        {
            // Null empties both blocks and resets the flags, so a reused card shows nothing left
            // over from an earlier question.
            if (QuestionResult is null)
            {
                QuestionRichTextBlock.Blocks.Clear();
                AnswerRichTextBlock.Blocks.Clear();

                HasExplanation = false;
                ExplanationVisibility = Visibility.Collapsed;

                Bindings.Update();
                return;
            }

            PopulateRichTextBlockFromMarkup(QuestionRichTextBlock, QuestionResult.QuestionText);

            string answerMarkup = BuildAnswerText();
            PopulateRichTextBlockFromMarkup(AnswerRichTextBlock, answerMarkup);

            // A null, empty or whitespace-only explanation counts as none, so the card click then
            // does nothing.
            HasExplanation = !string.IsNullOrWhiteSpace(QuestionResult.Explanation);
            ExplanationVisibility = HasExplanation ? Visibility.Visible : Visibility.Collapsed;

            Bindings.Update();
            // Fitting comes last because it scales the blocks that were just rebuilt above.
            FitMatricesToCardWidth();
        }

        //Button that triggers opening the explanation
        //Raises explanation request for the selected question
        private void OnCardClick(object sender, RoutedEventArgs e)
        {
            if (QuestionResult is not null && HasExplanation)
            {
                ExplanationRequested?.Invoke(this, QuestionResult);
            }
        }

        //Builds the card answer text from the correct answer
        private string BuildAnswerText()
        {
            return QuestionResult?.CorrectAnswerText ?? string.Empty;
        }

        //Rebuilds the target RichTextBlock from app markup using the shared rich text renderer
        private void PopulateRichTextBlockFromMarkup(RichTextBlock targetRichTextBlock, string? markupText)
        {
            // Cleared before the empty check, so blank markup leaves an empty block rather than
            // the previous content.
            targetRichTextBlock.Blocks.Clear();

            if (string.IsNullOrWhiteSpace(markupText))
            {
                return;
            }

            try
            {
                //Parses the markup into a temporary RichTextBlock
                RichTextBlock parsed = MarkupParser.ParseToRichTextBlock(
                                            markupText,
                                            baseFontSize: 20,
                                            fontFamily: "Times New Roman",
                                            textScaleFactor: 1);

                // Each block is removed from the parsed control before it is added here, since a
                // block can belong to only one block collection at a time.
                while (parsed.Blocks.Count > 0) //Extracts all blocks from RTB
                {
                    Block block = parsed.Blocks[0];
                    parsed.Blocks.RemoveAt(0);
                    targetRichTextBlock.Blocks.Add(block);
                }
            }
            catch
            {
                //Fallback for malformed markup
                Paragraph fallbackParagraph = new Paragraph();
                // Any exception from parsing or moving blocks ends up here, where the raw markup,
                // stripped of its known tags, is shown as a single plain run.
                fallbackParagraph.Inlines.Add(new Run { Text = CleanMarkupText(markupText) });
                targetRichTextBlock.Blocks.Add(fallbackParagraph);
            }
        }

        private void OnCardSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            //Skip while the card has no width yet
            if (e.NewSize.Width <= 0)
                return;

            //Skip negligible width changes
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5)
                return;

            FitMatricesToCardWidth();
        }

        private void FitMatricesToCardWidth()
        {
            //Defer to the dispatcher so the card layout settles before scaling matrices
            if (matrixFitPending)
                return;

            matrixFitPending = true;
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                // The flag is cleared before fitting, so a size change that happens during this
                // pass can queue another one.
                matrixFitPending = false;
                FitMatricesInBlock(QuestionRichTextBlock);
                FitMatricesInBlock(AnswerRichTextBlock);
            });
        }

        private static void FitMatricesInBlock(RichTextBlock? target)
        {
            // A block with no measured width yet is skipped, and a later size change refits it.
            if (target is null || target.ActualWidth <= 0)
                return;

            MarkupParser.AdjustInlineContentToFitAvailableWidth(target, target.ActualWidth);
        }

        //Removes center/left/b/i/color tags for fallback text only
        private static string CleanMarkupText(string value)
        {
            // Only the listed tags are removed, matched case-insensitively, and for color only the
            // "<color=" prefix goes, so "<color=red>x</color>" becomes "red>x".
            return value
                .Replace("<center>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</center>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("<left>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</left>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("<b>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</b>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("<i>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</i>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("<color=", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</color>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
        }
    }
}
