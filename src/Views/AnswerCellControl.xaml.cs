/*
 * Shows one answer choice inside a RichTextBlock, either as marked-up text rendered by
 * MarkupParser or as a MatrixControl when AnswerData carries a matrix. Content is rebuilt when
 * AnswerText or AnswerData changes and again on Loaded, and AnswerData wins over AnswerText
 * whenever it is set. State is mapped to XAML visual states, and the automation name is recomputed
 * after content, state or id changes. Pointer release, Enter/Space and the automation Invoke
 * pattern all go through ActivateAnswer, which raises CellTapped only while the control is
 * enabled. Most content rebuilds and width changes raise MatrixLayoutInvalidated so a host can
 * call the static FitMatrixAnswers over a group of cells and size each matrix to its cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AFOQTTBASPrep.Extensions.Math;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// A reusable answer cell control for Math questions with true/false borders
    /// </summary>
    public sealed partial class AnswerCellControl : UserControl
    {
        /// <summary>
        /// Raised on pointer release, Enter, Space or automation Invoke, and only while IsEnabled
        /// is true.
        /// </summary>
        public event EventHandler? CellTapped;
        /// <summary>
        /// Raised after content is rebuilt or rescaled, on Loaded, and on width changes of at least
        /// half a pixel, so a handler can refit matrices, for example through FitMatrixAnswers.
        /// </summary>
        public event EventHandler? MatrixLayoutInvalidated;

        // Dependency properties
        public static readonly DependencyProperty AnswerTextProperty =
            DependencyProperty.Register(nameof(AnswerText), typeof(string), typeof(AnswerCellControl),
                new PropertyMetadata(string.Empty, OnAnswerTextChanged));

        /// <summary>
        /// When non-null this is the content source and AnswerText is ignored; setting it back to
        /// null re-renders from AnswerText.
        /// </summary>
        public static readonly DependencyProperty AnswerDataProperty =
            DependencyProperty.Register(nameof(AnswerData), typeof(ReviewQuestionAnswer), typeof(AnswerCellControl),
                new PropertyMetadata(null, OnAnswerDataChanged));

        /// <summary>
        /// Feeds both the visual state name and the spoken selection state in the automation name.
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register(nameof(State), typeof(AnswerUIVisualState), typeof(AnswerCellControl),
                new PropertyMetadata(AnswerUIVisualState.Normal, OnStateChanged));

        /// <summary>
        /// Only used in the automation name, uppercased: an id of "b" is announced as "Answer B".
        /// </summary>
        public static readonly DependencyProperty AnswerIdProperty =
            DependencyProperty.Register(nameof(AnswerId), typeof(string), typeof(AnswerCellControl),
                new PropertyMetadata(string.Empty, OnAnswerIdChanged));

        public string AnswerText
        {
            get => (string)GetValue(AnswerTextProperty);
            set => SetValue(AnswerTextProperty, value);
        }

        public ReviewQuestionAnswer? AnswerData
        {
            get => (ReviewQuestionAnswer?)GetValue(AnswerDataProperty);
            set => SetValue(AnswerDataProperty, value);
        }

        public AnswerUIVisualState State
        {
            get => (AnswerUIVisualState)GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }

        public string AnswerId
        {
            get => (string)GetValue(AnswerIdProperty);
            set => SetValue(AnswerIdProperty, value);
        }

        public bool IsCorrect { get; set; }

        /// <summary>
        /// Kept so every later rebuild, text or matrix, renders at the last requested scale instead
        /// of 1.0.
        /// </summary>
        private double currentTextScaleFactor = 1.0;

        public AnswerCellControl()
        {
            this.InitializeComponent();

            this.IsTabStop = true;
            this.UseSystemFocusVisuals = true;

            this.Loaded += OnLoaded;
            this.SizeChanged += OnSizeChanged;
            this.KeyDown += OnAnswerCellKeyDown;
        }

        /// <summary>
        /// Update text size for all content
        /// </summary>
        public void UpdateTextSize(double scaleFactor)
        {
            // Rescales the existing blocks in place from base size 21 instead of re-parsing; if
            // that throws, content is rebuilt from AnswerData or AnswerText, and any second
            // failure is swallowed, leaving whatever content is present.
            try
            {
                // Stored before rescaling so the fallback rebuild below already uses the new
                // factor.
                currentTextScaleFactor = scaleFactor;
                MarkupParser.RescaleRichTextBlockInPlace(AnswerRichTextBlock, scaleFactor, 21);
                MatrixLayoutInvalidated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Fallback to stored content
                try
                {
                    if (AnswerData != null)
                    {
                        UpdateAnswerContent(AnswerData);
                    }
                    else
                    {
                        UpdateAnswerContent(AnswerText);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static void OnAnswerTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            // Only rendered while AnswerData is null; a null new value becomes empty, which clears
            // the blocks.
            if (dependencyObject is not AnswerCellControl control) return;

            if (control.AnswerData == null)
            {
                control.UpdateAnswerContent(args.NewValue as string ?? string.Empty);
            }
        }

        private static void OnAnswerDataChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            if (dependencyObject is not AnswerCellControl control) return;

            // A null or non-answer value falls back to the current AnswerText.
            if (args.NewValue is ReviewQuestionAnswer answerData)
            {
                control.UpdateAnswerContent(answerData);
            }
            else
            {
                control.UpdateAnswerContent(control.AnswerText);
            }
        }

        private static void OnStateChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            if (dependencyObject is AnswerCellControl control)
            {
                control.UpdateVisualState();
            }
        }

        private static void OnAnswerIdChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            if (dependencyObject is AnswerCellControl control)
            {
                control.UpdateAutomationName();
            }
        }

        /// <summary>
        /// Re-renders content, visual state and automation name from current property values on
        /// every Loaded, then asks the host to refit matrices now that the cell is in the tree.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (AnswerData != null)
            {
                UpdateAnswerContent(AnswerData);
            }
            else
            {
                UpdateAnswerContent(AnswerText);
            }
            UpdateVisualState();
            UpdateAutomationName();
            MatrixLayoutInvalidated?.Invoke(this, EventArgs.Empty);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // A zero width means the cell is not laid out, so there is nothing to fit against.
            if (args.NewSize.Width <= 0)
            {
                return;
            }

            double widthDelta = Math.Abs(args.NewSize.Width - args.PreviousSize.Width);
            // Changes under 0.5 px are ignored: 200.0 to 200.3 raises nothing, 200 to 201 raises
            // the event; height-only changes never raise it.
            if (widthDelta < 0.5)
            {
                return;
            }

            MatrixLayoutInvalidated?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateAnswerContent(string text)
        {
            try
            {
                // Empty or null text clears the cell without raising MatrixLayoutInvalidated.
                if (string.IsNullOrEmpty(text))
                {
                    AnswerRichTextBlock.Blocks.Clear();
                    UpdateAutomationName();
                    return;
                }

                // Preserve markup, math, matrices, and existing alignment tags
                string cleanText = text;

                // Only clean text if it doesn't have special markup that would break
                if (!cleanText.Contains("[fraction:") &&
                    !cleanText.Contains("[fractionString:") &&
                    !cleanText.Contains("[matrix:") &&
                    !cleanText.Contains("[math:") &&
                    !cleanText.Contains("[image:"))
                {
                    // CleanText strips center, left, bold and italic tags only when no fraction,
                    // matrix, math or image markup is present; text containing those keeps all its
                    // tags.
                    cleanText = CleanText(text);
                }

                // Wrapping centers the whole answer, so "x + 2" is parsed as "<center>x +
                // 2</center>".
                var centeredText = $"<center>{cleanText}</center>";

                // The same base size 21 goes to RescaleRichTextBlockInPlace and MatrixControl, so
                // all rendering paths scale from one base.
                MarkupParser.PopulateRichTextBlock(
                    AnswerRichTextBlock,
                    centeredText,
                    baseFontSize: 21,
                    fontFamily: "Times New Roman",
                    textScaleFactor: currentTextScaleFactor,
                    availableImageWidth: null
                );
                UpdateAutomationName();
                MatrixLayoutInvalidated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // If parsing throws, the tag-stripped plain text is shown in one centered
                // paragraph; no layout event is raised on this path.
                AnswerRichTextBlock.Blocks.Clear();
                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0),
                    TextAlignment = TextAlignment.Center
                };
                paragraph.Inlines.Add(new Run { Text = CleanText(text) });
                AnswerRichTextBlock.Blocks.Add(paragraph);
                UpdateAutomationName();
            }
        }

        private void UpdateAnswerContent(ReviewQuestionAnswer answerData)
        {
            // Answers without a matrix take the text path using their Text value.
            if (answerData.Matrix == null)
            {
                UpdateAnswerContent(answerData.Text);
                return;
            }

            try
            {
                // For Model/Matrix questions, use MatrixControl from extensions
                AnswerRichTextBlock.Blocks.Clear();
                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0),
                    TextAlignment = TextAlignment.Center
                };

                // Hosting the matrix in an InlineUIContainer keeps it inside AnswerRichTextBlock,
                // where FindMatrixControlsInRichTextBlock finds it later for fitting and
                // automation.
                var matrixControl = new MatrixControl(
                        answerData.Matrix,
                        baseFontSize: 21,
                        textScaleFactor: currentTextScaleFactor)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                paragraph.Inlines.Add(new InlineUIContainer { Child = matrixControl });
                AnswerRichTextBlock.Blocks.Add(paragraph);
                UpdateAutomationName();
                MatrixLayoutInvalidated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Fallback to display value
                UpdateAnswerContent(answerData.DisplayValue);
            }
        }

        private void UpdateVisualState()
        {
            // Normal and any other value map to "Unselected"; the other three names match the enum
            // members.
            var stateName = State switch
            {
                AnswerUIVisualState.Selected => "Selected",
                AnswerUIVisualState.Correct => "Correct",
                AnswerUIVisualState.Incorrect => "Incorrect",
                _ => "Unselected"
            };

            VisualStateManager.GoToState(this, stateName, useTransitions: true);
            // Refreshed here because the automation name includes the selection state.
            UpdateAutomationName();
        }

        /// <summary>
        /// Fits matrix answer cell contents to the available width so side-by-side matrices can share space evenly.
        /// </summary>
        public static void FitMatrixAnswers(IEnumerable<AnswerCellControl?>? cells)
        {
            // A null sequence is treated as empty and null cells are skipped; each matrix is
            // paired with its own cell's content width, so two matrices in one cell are each
            // fitted against the full width, and unmeasured cells (width 0) are dropped.
            var matrixLayouts = (cells ?? Enumerable.Empty<AnswerCellControl?>())
                .Where(cell => cell?.AnswerRichTextBlock != null)
                .SelectMany(cell =>
                {
                    double availableWidth = GetMatrixContentWidth(cell!);
                    return MarkupParser.FindMatrixControlsInRichTextBlock(cell!.AnswerRichTextBlock)
                        .Select(matrix => (matrix, availableWidth));
                })
                .Where(item => item.availableWidth > 0)
                .ToList();

            if (matrixLayouts.Count == 0)
            {
                return;
            }

            foreach (var layout in matrixLayouts)
            {
                // Each matrix fits itself to the width it was paired with.
                layout.matrix.ApplySurfaceFit(layout.availableWidth);
            }
        }

        private static double GetMatrixContentWidth(AnswerCellControl cell)
        {
            // Returns 0 before the border is measured, which makes FitMatrixAnswers skip this
            // cell.
            if (cell.MainBorder == null || cell.MainBorder.ActualWidth <= 0)
            {
                return 0;
            }

            // Example: ActualWidth 300, border 1+1, padding 12+12, zero margins, text padding 4+4
            // gives chrome 34 and a content width of 266; Math.Max keeps the result from going
            // negative.
            double horizontalChrome =
                cell.MainBorder.BorderThickness.Left + cell.MainBorder.BorderThickness.Right +
                cell.MainBorder.Padding.Left + cell.MainBorder.Padding.Right +
                cell.AnswerRichTextBlock.Margin.Left + cell.AnswerRichTextBlock.Margin.Right +
                cell.AnswerRichTextBlock.Padding.Left + cell.AnswerRichTextBlock.Padding.Right;

            return Math.Max(0, cell.MainBorder.ActualWidth - horizontalChrome);
        }

        private void UpdateAutomationName()
        {
            // A blank id yields just "Answer".
            string answerPrefix = string.IsNullOrWhiteSpace(AnswerId)
                ? "Answer"
                : $"Answer {AnswerId.ToUpperInvariant()}";
            string selectionState = State switch
            {
                AnswerUIVisualState.Selected => "selected",
                AnswerUIVisualState.Correct => "correct",
                AnswerUIVisualState.Incorrect => "incorrect",
                _ => "not selected"
            };

            // Matrices are gathered first so their descriptions can be appended after the text.
            var matrices = MarkupParser.FindMatrixControlsInRichTextBlock(AnswerRichTextBlock).ToList();
            foreach (MatrixControl matrix in matrices)
            {
                // The cell owns the full answer description, including text and
                // matrices, so hide the matrix's duplicate inner purpose text.
                AutomationProperties.SetAccessibilityView(matrix, AccessibilityView.Raw);
            }

            // DisplayValue is preferred over AnswerText; the "[Matrix]" placeholder is removed
            // because each matrix is announced through its AccessibleDescription instead.
            string answerText = MarkupParser.StripMarkup(AnswerData?.DisplayValue ?? AnswerText)
                .Replace("[Matrix]", string.Empty, StringComparison.Ordinal)
                .Trim();
            var announcedParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(answerText))
            {
                announcedParts.Add(answerText);
            }
            announcedParts.AddRange(matrices.Select(matrix => matrix.AccessibleDescription));
            // Example: id "a", Selected, text "2x", no matrices gives "Answer A, selected, 2x";
            // with no text and no matrices it is "Answer A, selected".
            string valueText = announcedParts.Count == 0 ? string.Empty : $", {string.Join(". ", announcedParts)}";

            AutomationProperties.SetName(this, $"{answerPrefix}, {selectionState}{valueText}");
            // The help text tells users whether activating the cell will do anything.
            AutomationProperties.SetHelpText(
                this,
                IsEnabled ? "Choose this answer" : "Read-only answer");
        }

        private static string CleanText(string value)
        {
            // Removes only these four tag pairs, case-insensitively, then trims; any other markup
            // is left as is.
            return value
                .Replace("<center>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</center>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("<left>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</left>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("<b>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</b>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("<i>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("</i>", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
        }

        private void OnContainerPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Only shows the pressed look; activation waits for release so a press that slides off
            // the cell does not choose it.
            if (!IsEnabled) return;
            VisualStateManager.GoToState(this, "Pressed", useTransitions: true);
            // DO NOT call CellTapped here - wait for pointer release
        }

        private void OnContainerPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            // Return to normal visual state
            VisualStateManager.GoToState(this, "Normal", useTransitions: true);

            // ActivateAnswer does the IsEnabled check, so a release on a disabled cell only resets
            // the visual.
            ActivateAnswer();
        }

        private void OnAnswerCellKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Other keys are left unhandled so focus navigation keeps working.
            if (e.Key is not (VirtualKey.Enter or VirtualKey.Space))
            {
                return;
            }

            // Enter and Space are marked handled even when the cell is disabled.
            e.Handled = true;
            ActivateAnswer();
        }

        private void ActivateAnswer()
        {
            if (IsEnabled)
            {
                CellTapped?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnContainerPointerExited(object sender, PointerRoutedEventArgs e)
        {
            // Leaving the cell clears the pressed look without activating.
            VisualStateManager.GoToState(this, "Normal", useTransitions: true);
        }

        private void OnContainerPointerCanceled(object sender, PointerRoutedEventArgs e)
        {
            // A cancelled pointer clears the pressed look without activating.
            VisualStateManager.GoToState(this, "Normal", useTransitions: true);
        }

        private void OnContainerPointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            // Lost capture also clears the pressed look without activating.
            VisualStateManager.GoToState(this, "Normal", useTransitions: true);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Supplies the custom peer so assistive tools see a button that can be invoked.
            return new AnswerCellAutomationPeer(this);
        }

        /// <summary>
        /// Exposes the cell to UI Automation as a Button with the Invoke pattern, mapping
        /// automation activation onto the same ActivateAnswer path as pointer and keyboard input.
        /// </summary>
        private sealed class AnswerCellAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider
        {
            private readonly AnswerCellControl owner;

            public AnswerCellAutomationPeer(AnswerCellControl owner)
                : base(owner)
            {
                this.owner = owner;
            }

            protected override object GetPatternCore(PatternInterface patternInterface)
            {
                // The peer itself serves the Invoke pattern; all other patterns come from the base
                // peer.
                return patternInterface == PatternInterface.Invoke
                    ? this
                    : base.GetPatternCore(patternInterface);
            }

            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.Button;
            }

            protected override string GetClassNameCore()
            {
                return nameof(AnswerCellControl);
            }

            public void Invoke()
            {
                if (!owner.IsEnabled)
                {
                    return;
                }

                // Activation is queued on the control's dispatcher rather than run inside the
                // automation call; ActivateAnswer checks IsEnabled again when it runs, so a cell
                // disabled in between raises nothing.
                owner.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, owner.ActivateAnswer);
            }
        }
    }
}
