/*
 * Drives a feedback sheet in which a user reports a problem with a review question, a test
 * question or a whole test, then watches it send. On load it configures the sheet from the
 * request's scenario config, restores any saved draft, shows a duplicate notice and fills the
 * expandable context panel. Chip selection and typed details feed one send gate (CanSend), which
 * controls the Send button and footer hint, and every edit saves the draft. Sending goes through
 * ReportSheetSubmissionCoordinator and ends in a success, queued or failure result. Each result
 * swaps the footer buttons' click handlers, and success results may close the sheet after a short
 * delay.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using AFOQTTBASPrep.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text;
using Windows.System;
using Windows.UI.ViewManagement;
using UiColor = Windows.UI.Color;

namespace AFOQTTBASPrep.Views.Feedback;

public sealed partial class ReportSheetDialog : ContentDialog
{
    /// <summary>
    /// Length at which the details character counter becomes visible.
    /// </summary>
    private const int CharacterCounterThreshold = 1400;
    /// <summary>
    /// Sheet heights below this many pixels switch to compose mode, which hides the context
    /// subtitle lines to save room.
    /// </summary>
    private const int ComposeModeHeightThreshold = 560;
    /// <summary>
    /// Delay before a success or queued result closes the sheet by itself.
    /// </summary>
    private const int AutoDismissMs = 1400;
    private const string SendReportButtonText = "Send report";
    private const string DoneButtonText = "Done";
    private const string TryAgainButtonText = "Try again";
    private const string SaveForLaterButtonText = "Keep draft";
    private const double SendButtonDefaultFontSize = 14;
    private const double SendButtonDoneFontSize = 16;
    private const double SendButtonDoneMinWidth = 176;
    private static readonly Thickness SendButtonDefaultPadding = new(16, 8, 16, 8);
    private static readonly Thickness SendButtonDonePadding = new(32, 12, 32, 12);
    private const double ContextMarkupBaseFontSize = 14;
    private const string ContextMarkupFontFamily = "Times New Roman";
    private const string ChevronDownGlyph = "\uE70D";
    private const string ChevronUpGlyph = "\uE70E";
    private static readonly UiColor ReportSheetSurfaceGray = UiColor.FromArgb(255, 242, 242, 247);
    private static readonly UiColor ReportSheetSurfaceWhite = UiColor.FromArgb(255, 255, 255, 255);
    private static readonly SolidColorBrush ChipSelectedBackground = new(UiColor.FromArgb(255, 235, 245, 255));
    private static readonly SolidColorBrush ChipSelectedBorder = new(UiColor.FromArgb(255, 0, 122, 255));
    private static readonly SolidColorBrush ChipSelectedForeground = new(UiColor.FromArgb(255, 0, 122, 255));
    private static readonly SolidColorBrush ChipNormalBackground = new(UiColor.FromArgb(255, 242, 242, 247));
    private static readonly SolidColorBrush ChipNormalBorder = new(UiColor.FromArgb(255, 209, 209, 214));
    private static readonly SolidColorBrush ChipNormalForeground = new(UiColor.FromArgb(255, 28, 28, 30));
    private static readonly SolidColorBrush DetailsRequiredForeground = new(UiColor.FromArgb(255, 0, 122, 255));
    private static readonly SolidColorBrush DetailsOptionalForeground = new(UiColor.FromArgb(255, 142, 142, 147));
    private static readonly SolidColorBrush DetailsRequiredBorderBrush = new(UiColor.FromArgb(255, 0, 122, 255));
    private static readonly SolidColorBrush DetailsOptionalBorderBrush = new(UiColor.FromArgb(255, 209, 209, 214));
    private static readonly UiColor SuccessIconCircleColor = UiColor.FromArgb(255, 52, 199, 89);
    private static readonly UiColor FailureIconCircleColor = UiColor.FromArgb(255, 255, 59, 48);
    private static readonly UiColor QueuedIconCircleColor = UiColor.FromArgb(255, 255, 149, 0);

    private readonly ReportSheetRequest _request;
    private readonly ReportSheetScenarioConfig _config;
    /// <summary>
    /// Chip buttons in the order they were built from the config; selection and visual refreshes
    /// walk this list rather than ChipPanel.Items.
    /// </summary>
    private readonly List<ToggleButton> _chipButtons = new();
    /// <summary>
    /// One source shared by every scheduled auto-dismiss and by every close path; cancelling it
    /// stops any pending timed Hide.
    /// </summary>
    private readonly CancellationTokenSource _autoDismissCts = new();

    /// <summary>
    /// Id sent with the report and saved in the draft. It starts as a new GUID, is replaced by a
    /// restored draft's id, and is reused for every retry inside this dialog.
    /// </summary>
    private string _reportId = Guid.NewGuid().ToString();
    private AFOQTTBASPrep.Services.FeedbackManager.IssueCategory? _selectedCategory;
    /// <summary>
    /// Tracks the compose mode currently applied, so ApplyComposeMode only changes visibility when
    /// the mode flips.
    /// </summary>
    private bool _isComposeMode;
    private bool _isContextExpanded;
    private bool _isSubmitting;
    /// <summary>
    /// True while a success, queued or failure result overlay is on screen; with _isFailureResult
    /// it decides how Done, Cancel, Dismiss and Escape behave.
    /// </summary>
    private bool _resultShown;
    private bool _isFailureResult;
    /// <summary>
    /// Set only by pointer or key input while a non-failure result is showing; it stops a pending
    /// auto-dismiss from hiding the sheet.
    /// </summary>
    private bool _userInteracted;
    /// <summary>
    /// Raised while SetSelectedCategory changes chip state, so OnChipClick ignores any click it
    /// sees during that time.
    /// </summary>
    private bool _isSyncingChipSelection;

    public ReportSheetDialog(ReportSheetRequest request)
    {
        // The request is required; its Config supplies every scenario switch the sheet reads.
        _request = request ?? throw new ArgumentNullException(nameof(request));
        _config = request.Config;

        InitializeComponent();

        // Pointer and key handlers are attached to the whole dialog so any input can cancel an
        // auto-dismiss.
        FullSizeDesired = false;
        Loaded += OnLoaded;
        PointerPressed += OnUserInteraction;
        KeyDown += OnDialogKeyDown;
    }

    /// <summary>
    /// The order matters: chips are built before the draft is restored so SelectCategory can check
    /// the saved chip, and the details label and send state are computed after the category is
    /// known. The expanded context is loaded before the chevron visuals are synced, and focus goes
    /// to the details box last.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyScenarioConfiguration();
        RestoreDraft();
        ApplyDuplicateNotice();
        UpdateDetailsLabel();
        UpdateSendState();
        UpdateScrollContentWidth();
        RefreshAllChipVisuals();
        ApplyContextIconAsset();
        await LoadExpandableContextAsync();
        UpdateContextExpandVisuals();

        DetailsTextBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Copies titles and visibility flags from the scenario config. It starts the expandable
    /// context collapsed and builds chips only when the category zone is shown.
    /// </summary>
    private void ApplyScenarioConfiguration()
    {
        SheetTitleText.Text = _config.SheetTitle;
        UpdateFooterHelperText();
        ContextTitleText.Text = _request.ContextTitle ?? string.Empty;
        ApplyIconContextCardTitles();

        // Only one expand button is ever visible: the icon card's button when ShowContextIcon is
        // set, otherwise the plain card's button.
        var expandable = _config.ContextExpandable;
        ContextExpandButton.Visibility = expandable && !_config.ShowContextIcon
            ? Visibility.Visible
            : Visibility.Collapsed;
        SubjectContextExpandButton.Visibility = expandable && _config.ShowContextIcon
            ? Visibility.Visible
            : Visibility.Collapsed;
        ContextExpandedPanel.Visibility = Visibility.Collapsed;
        SubjectContextExpandedPanel.Visibility = Visibility.Collapsed;
        _isContextExpanded = false;
        ApplyContextPresentation();
        ApplySurfaceBackground();

        CategoryZone.Visibility = _config.ShowsCategoryZone ? Visibility.Visible : Visibility.Collapsed;
        if (_config.ShowsCategoryZone)
        {
            BuildChipButtons();
        }

        PauseDisclosureText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Chooses between the icon card and the plain context card. The section label shows on the
    /// plain card only when the config supplies non-blank text.
    /// </summary>
    private void ApplyContextPresentation()
    {
        if (_config.ShowContextIcon)
        {
            SubjectContextCard.Visibility = Visibility.Visible;
            ContextCard.Visibility = Visibility.Collapsed;
        }
        else
        {
            SubjectContextCard.Visibility = Visibility.Collapsed;
            ContextCard.Visibility = Visibility.Visible;

            var hasSectionLabel = !string.IsNullOrWhiteSpace(_config.ContextSectionLabel);
            ContextSectionLabel.Text = _config.ContextSectionLabel ?? string.Empty;
            ContextSectionLabel.Visibility = hasSectionLabel ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The whole sheet gets one white brush, and only the icon card is set to the gray surface so
    /// it stands out from the background.
    /// </summary>
    private void ApplySurfaceBackground()
    {
        var surfaceBrush = new SolidColorBrush(ReportSheetSurfaceWhite);
        Background = surfaceBrush;
        RootGrid.Background = surfaceBrush;
        HeaderGrid.Background = surfaceBrush;
        FooterGrid.Background = surfaceBrush;
        MainScrollViewer.Background = surfaceBrush;
        SubjectContextCard.Background = new SolidColorBrush(ReportSheetSurfaceGray);
    }

    /// <summary>
    /// The request's icon asset overrides the config's. A blank path hides the icon.
    /// </summary>
    private void ApplyContextIconAsset()
    {
        var assetPath = _request.ContextIconAsset ?? _config.ContextIconAsset;
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            SubjectContextIcon.Source = null;
            SubjectContextIcon.Visibility = Visibility.Collapsed;
            return;
        }

        SubjectContextIcon.Visibility = Visibility.Visible;
        try
        {
            if (!assetPath.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase))
            {
                assetPath = "ms-appx:///" + assetPath.TrimStart('/');
            }

            SubjectContextIcon.Source = new BitmapImage(new Uri(assetPath));
        }
        catch (Exception)
        {
            SubjectContextIcon.Source = null;
            SubjectContextIcon.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Fills the icon card's two lines. With a subtitle, the title is primary and the subtitle
    /// secondary; without one, the config's section label is primary and the title moves to the
    /// secondary line.
    /// </summary>
    private void ApplyIconContextCardTitles()
    {
        if (!_config.ShowContextIcon)
        {
            return;
        }

        ContextSectionLabel.Visibility = Visibility.Collapsed;
        if (!string.IsNullOrWhiteSpace(_request.ContextSubtitle))
        {
            SubjectContextText.Text = _request.ContextTitle ?? string.Empty;
            SubjectContextSecondaryText.Text = _request.ContextSubtitle;
        }
        else
        {
            SubjectContextText.Text = _config.ContextSectionLabel ?? string.Empty;
            SubjectContextSecondaryText.Text = _request.ContextTitle ?? string.Empty;
        }

        UpdateSubjectContextSecondaryVisibility();
    }

    /// <summary>
    /// Hides the icon card's secondary line when it is blank, so an empty line takes no space.
    /// </summary>
    private void UpdateSubjectContextSecondaryVisibility()
    {
        if (!_config.ShowContextIcon)
        {
            return;
        }

        SubjectContextSecondaryText.Visibility =
            string.IsNullOrWhiteSpace(SubjectContextSecondaryText.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the chips from the config each call, clearing both the panel and _chipButtons so
    /// the two stay in step. Each chip's Tag holds its category, which OnChipClick reads back.
    /// </summary>
    private void BuildChipButtons()
    {
        ChipPanel.Items.Clear();
        _chipButtons.Clear();

        foreach (var option in _config.Chips)
        {
            var button = new ToggleButton
            {
                Content = option.Label,
                Style = (Style)Resources["ReportSheetChipStyle"],
                Tag = option.Category
            };

            WireChipButton(button);
            _chipButtons.Add(button);
            ChipPanel.Items.Add(button);
        }

        RefreshAllChipVisuals();
    }

    private void WireChipButton(ToggleButton button)
    {
        button.Click += OnChipClick;
        // Reapplies colors once the chip is in the tree, so the colors set here are not lost to
        // the template's initial state.
        button.Loaded += (_, _) => ApplyChipVisual(button);
    }

    /// <summary>
    /// Maps a chip's checked state to the selected or normal brush set; a null chip is ignored.
    /// </summary>
    private static void ApplyChipVisual(ToggleButton? chip)
    {
        if (chip == null)
        {
            return;
        }

        if (chip.IsChecked == true)
        {
            chip.Background = ChipSelectedBackground;
            chip.BorderBrush = ChipSelectedBorder;
            chip.Foreground = ChipSelectedForeground;
        }
        else
        {
            chip.Background = ChipNormalBackground;
            chip.BorderBrush = ChipNormalBorder;
            chip.Foreground = ChipNormalForeground;
        }
    }

    private void RefreshAllChipVisuals()
    {
        foreach (var chip in _chipButtons)
        {
            ApplyChipVisual(chip);
        }
    }

    /// <summary>
    /// Restores the saved category, report id and text for this DraftKey. A category string that no
    /// longer parses as an IssueCategory is skipped and the text is still restored.
    /// </summary>
    private void RestoreDraft()
    {
        var draft = ReportSheetLocalStore.LoadDraft(_request.DraftKey);
        if (draft is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(draft.Category) &&
            Enum.TryParse<FeedbackManager.IssueCategory>(draft.Category, out var draftCategory))
        {
            // Uses SelectCategory, which does not persist, so restoring does not itself rewrite
            // the draft.
            SelectCategory(draftCategory);
        }

        if (!string.IsNullOrWhiteSpace(draft.FeedbackId))
        {
            _reportId = draft.FeedbackId;
        }

        DetailsTextBox.Text = draft.Description ?? string.Empty;
    }

    /// <summary>
    /// Shows "You reported this on" with a short local date when the store has a recent report for
    /// this key; for example a UTC time on 5 March reads "5 Mar", with the month name taken from
    /// the current culture.
    /// </summary>
    private void ApplyDuplicateNotice()
    {
        if (!ReportSheetLocalStore.TryGetRecentReportDate(_request.DraftKey, out var reportedAt))
        {
            DuplicateNoticeText.Visibility = Visibility.Collapsed;
            return;
        }

        var label = reportedAt.ToLocalTime().ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);
        DuplicateNoticeText.Text = $"You reported this on {label}";
        DuplicateNoticeText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Casts the chip's Tag back to the category stored in BuildChipButtons and persists the new
    /// selection as a draft.
    /// </summary>
    private void OnChipClick(object sender, RoutedEventArgs e)
    {
        if (_isSyncingChipSelection || sender is not ToggleButton button)
        {
            return;
        }

        var category = (FeedbackManager.IssueCategory)button.Tag;
        SetSelectedCategory(category, true);
    }

    /// <summary>
    /// Applies a single selection: every chip is checked only when its Tag equals the category.
    /// Clicking an already selected chip toggles it off, but this pass checks it again, so a click
    /// never clears the selection. A null category unchecks all chips.
    /// </summary>
    private void SetSelectedCategory(FeedbackManager.IssueCategory? category, bool persistDraft = false)
    {
        _isSyncingChipSelection = true;
        try
        {
            _selectedCategory = category;
            foreach (var chip in _chipButtons)
            {
                chip.IsChecked = category.HasValue &&
                                 Equals(chip.Tag, category.Value);
                ApplyChipVisual(chip);
            }
        }
        finally
        {
            _isSyncingChipSelection = false;
        }

        // The details label, send state and optional draft save run after the flag is cleared,
        // because they depend on the new category.
        UpdateDetailsLabel();
        UpdateSendState();
        if (persistDraft)
        {
            PersistDraft();
        }
    }

    /// <summary>
    /// Selects without saving a draft, for restoring state rather than for user clicks.
    /// </summary>
    private void SelectCategory(FeedbackManager.IssueCategory category)
    {
        SetSelectedCategory(category);
    }

    /// <summary>
    /// Both cards share one expanded flag, so toggling either keeps both panels and chevrons in
    /// step.
    /// </summary>
    private void OnContextExpandClick(object sender, RoutedEventArgs e)
    {
        _isContextExpanded = !_isContextExpanded;
        UpdateContextExpandVisuals();
    }

    private void UpdateContextExpandVisuals()
    {
        var visibility = _isContextExpanded ? Visibility.Visible : Visibility.Collapsed;
        var glyph = _isContextExpanded ? ChevronUpGlyph : ChevronDownGlyph;

        ContextExpandedPanel.Visibility = visibility;
        SubjectContextExpandedPanel.Visibility = visibility;
        ContextExpandChevronIcon.Glyph = glyph;
        SubjectContextExpandChevronIcon.Glyph = glyph;
    }

    /// <summary>
    /// The expanded content goes into the panel of whichever card ApplyContextPresentation made
    /// visible.
    /// </summary>
    private StackPanel GetActiveExpandedPanel()
    {
        return _config.ShowContextIcon ? SubjectContextExpandedPanel : ContextExpandedPanel;
    }

    /// <summary>
    /// Fills the active expanded panel by surface. Question surfaces add up to four markup
    /// sections, each skipped when blank, and the whole-test surface adds one plain text section.
    /// Any other surface leaves the panel empty.
    /// </summary>
    private async Task LoadExpandableContextAsync()
    {
        if (!_config.ContextExpandable)
        {
            return;
        }

        var expandedPanel = GetActiveExpandedPanel();
        expandedPanel.Children.Clear();

        switch (_config.Surface)
        {
            case ReportSheetSurface.ReviewQuestion:
                await AddExpandedMarkupSectionAsync("QUESTION", _request.ReviewQuestion?.QuestionText, expandedPanel);
                await AddExpandedMarkupSectionAsync("ANSWERS", BuildReviewQuestionAnswersMarkup(_request.ReviewQuestion), expandedPanel);
                await AddExpandedMarkupSectionAsync("CORRECT ANSWER", _request.ReviewQuestion?.CorrectAnswer, expandedPanel);
                await AddExpandedMarkupSectionAsync("EXPLANATION", _request.ReviewQuestion?.Explanation, expandedPanel);
                break;
            case ReportSheetSurface.TestQuestion:
                await AddExpandedMarkupSectionAsync("QUESTION", _request.TestQuestion?.QuestionText, expandedPanel);
                await AddExpandedMarkupSectionAsync("ANSWERS", BuildTestQuestionAnswersMarkup(_request.TestQuestion), expandedPanel);
                await AddExpandedMarkupSectionAsync("CORRECT ANSWER", _request.TestQuestion?.CorrectAnswerText, expandedPanel);
                await AddExpandedMarkupSectionAsync("EXPLANATION", _request.TestQuestion?.Explanation, expandedPanel);
                break;
            case ReportSheetSurface.WholeTest:
                AddExpandedPlainSection("TEST DETAILS", _request.ContextExpandedText, expandedPanel);
                break;
        }
    }

    /// <summary>
    /// A blank section adds nothing, so no orphan label appears. When no panel is given, the active
    /// expanded panel is used.
    /// </summary>
    private async Task AddExpandedMarkupSectionAsync(string label, string? markupText, StackPanel? targetPanel = null)
    {
        if (string.IsNullOrWhiteSpace(markupText))
        {
            return;
        }

        targetPanel ??= GetActiveExpandedPanel();

        var sectionPanel = new StackPanel { Spacing = 4 };
        sectionPanel.Children.Add(CreateSectionLabel(label));

        var markupBlock = CreateContextRichTextBlock();
        sectionPanel.Children.Add(markupBlock);
        targetPanel.Children.Add(sectionPanel);

        // The block is attached to the panel before parsing, and the parse reads the context width
        // at that time.
        LoadParsedMarkupIntoRichTextBlock(markupBlock, markupText, ContextMarkupBaseFontSize);
    }

    private void AddExpandedPlainSection(string label, string? text, StackPanel? targetPanel = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        targetPanel ??= GetActiveExpandedPanel();

        var sectionPanel = new StackPanel { Spacing = 4 };
        sectionPanel.Children.Add(CreateSectionLabel(label));
        sectionPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Segoe UI Variable Text"),
            FontSize = 13,
            Foreground = new SolidColorBrush(UiColor.FromArgb(255, 58, 58, 60)),
            TextWrapping = TextWrapping.WrapWholeWords
        });

        targetPanel.Children.Add(sectionPanel);
    }

    private TextBlock CreateSectionLabel(string label)
    {
        return new TextBlock
        {
            Text = label,
            Style = (Style)Resources["ReportSheetSectionLabelGreyStyle"]
        };
    }

    private static RichTextBlock CreateContextRichTextBlock()
    {
        return new RichTextBlock
        {
            FontFamily = new FontFamily(ContextMarkupFontFamily),
            FontSize = ContextMarkupBaseFontSize,
            Foreground = new SolidColorBrush(UiColor.FromArgb(255, 58, 58, 60)),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = false
        };
    }

    /// <summary>
    /// Renders markup through MarkupParser at the card's content width. If parsing throws, the raw
    /// markup is shown as one plain paragraph so the section still shows its text.
    /// </summary>
    private void LoadParsedMarkupIntoRichTextBlock(RichTextBlock targetBlock, string markupText, double baseFontSize)
    {
        targetBlock.Blocks.Clear();

        if (string.IsNullOrWhiteSpace(markupText))
        {
            return;
        }

        try
        {
            MarkupParser.PopulateRichTextBlock(
                targetBlock,
                markupText,
                baseFontSize,
                ContextMarkupFontFamily,
                1.0,
                GetContextContentWidth());
        }
        catch (Exception)
        {
            var paragraph = new Paragraph();
            paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = markupText });
            targetBlock.Blocks.Add(paragraph);
        }
    }

    /// <summary>
    /// Gives the markup parser a usable width before layout settles. For example, a 400-pixel
    /// visible card gives 376. An unmeasured card gives -24, so the width falls back to the scroll
    /// panel width minus 48. If that is also not positive, 560 is used.
    /// </summary>
    private double GetContextContentWidth()
    {
        var width = (SubjectContextCard.Visibility == Visibility.Visible
                ? SubjectContextCard.ActualWidth
                : ContextCard.ActualWidth)
            - 24;

        if (width <= 0)
        {
            width = ScrollContentPanel.ActualWidth - 48;
        }

        return width > 0 ? width : 560;
    }

    /// <summary>
    /// Builds "A. text" entries separated by blank lines from the answers' DisplayValue. Labels run
    /// A to F, then switch to numbers, so a seventh answer is labelled "7".
    /// </summary>
    private static string BuildReviewQuestionAnswersMarkup(AFOQTTBASPrep.Models.ReviewQuestion? reviewQuestion)
    {
        if (reviewQuestion?.Answers == null || reviewQuestion.Answers.Count == 0)
        {
            return string.Empty;
        }

        var answerLabels = new[] { "A", "B", "C", "D", "E", "F" };
        var answersBuilder = new StringBuilder();
        for (int i = 0; i < reviewQuestion.Answers.Count; i++)
        {
            // The separator goes only between entries, never before the first.
            if (answersBuilder.Length > 0)
            {
                answersBuilder.Append("\n\n");
            }

            var letter = i < answerLabels.Length ? answerLabels[i] : (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            answersBuilder.Append(letter);
            answersBuilder.Append(". ");
            answersBuilder.Append(reviewQuestion.Answers[i].DisplayValue);
        }

        return answersBuilder.ToString();
    }

    /// <summary>
    /// Same layout as the review version, but it appends each answer as it stands rather than a
    /// DisplayValue.
    /// </summary>
    private static string BuildTestQuestionAnswersMarkup(AFOQTTBASPrep.Models.CompletedQuestionResult? testQuestion)
    {
        if (testQuestion?.Answers == null || testQuestion.Answers.Count == 0)
        {
            return string.Empty;
        }

        var answerLabels = new[] { "A", "B", "C", "D", "E", "F" };
        var answersBuilder = new StringBuilder();
        for (int i = 0; i < testQuestion.Answers.Count; i++)
        {
            if (answersBuilder.Length > 0)
            {
                answersBuilder.Append("\n\n");
            }

            var letter = i < answerLabels.Length ? answerLabels[i] : (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            answersBuilder.Append(letter);
            answersBuilder.Append(". ");
            answersBuilder.Append(testQuestion.Answers[i]);
        }

        return answersBuilder.ToString();
    }

    /// <summary>
    /// The counter appears from 1400 characters, for example "1412 / 1500". Every edit then
    /// rechecks the send gate and saves the draft.
    /// </summary>
    private void OnDetailsTextChanged(object sender, TextChangedEventArgs e)
    {
        var length = DetailsTextBox.Text?.Length ?? 0;
        CharacterCounterText.Visibility = length >= CharacterCounterThreshold
            ? Visibility.Visible
            : Visibility.Collapsed;
        CharacterCounterText.Text = $"{length} / 1500";

        UpdateSendState();
        PersistDraft();
    }

    /// <summary>
    /// Sets the Required/Optional tag and the box border. With a category zone and no category, the
    /// tag is hidden and the border is neutral. With a category, the scenario table decides.
    /// Without a category zone, details are always shown as required.
    /// </summary>
    private void UpdateDetailsLabel()
    {
        if (_config.ShowsCategoryZone)
        {
            if (_selectedCategory is null)
            {
                DetailsRequiredText.Visibility = Visibility.Collapsed;

                ApplyDetailsTextBoxStyle(false);
                UpdateDetailsPlaceholder();
                return;
            }

            var isRequired = ReportSheetScenarioTable.IsDetailsRequired(_config, _selectedCategory);
            DetailsRequiredText.Visibility = Visibility.Visible;
            DetailsRequiredText.Text = isRequired ? "Required" : "Optional";
            DetailsRequiredText.Foreground = isRequired ? DetailsRequiredForeground : DetailsOptionalForeground;

            ApplyDetailsTextBoxStyle(isRequired);
            UpdateDetailsPlaceholder();
        }
        else
        {
            DetailsRequiredText.Visibility = Visibility.Visible;
            DetailsRequiredText.Text = "Required";
            DetailsRequiredText.Foreground = DetailsRequiredForeground;

            ApplyDetailsTextBoxStyle(true);
            UpdateDetailsPlaceholder();
        }
    }

    private void UpdateDetailsPlaceholder()
    {
        DetailsTextBox.PlaceholderText =
            ReportSheetScenarioTable.GetDetailsPlaceholder(_config, _selectedCategory);
    }

    /// <summary>
    /// The border brush is also placed in the box's hover and focus resources, because the
    /// template's visual states read those resources and would otherwise replace the brush on hover
    /// or focus.
    /// </summary>
    private void ApplyDetailsTextBoxStyle(bool isRequiredHighlight)
    {
        var brush = isRequiredHighlight ? DetailsRequiredBorderBrush : DetailsOptionalBorderBrush;

        DetailsTextBox.BorderBrush = brush;
        DetailsTextBox.Resources["TextControlBorderBrush"] = brush;
        DetailsTextBox.Resources["TextControlBorderBrushPointerOver"] = brush;
        DetailsTextBox.Resources["TextControlBorderBrushFocused"] = brush;
    }

    /// <summary>
    /// While submitting, Send stays disabled. While a result shows, the enabled state set by the
    /// result footer is left alone. Otherwise CanSend decides.
    /// </summary>
    private void UpdateSendState()
    {
        if (_isSubmitting)
        {
            SendButton.IsEnabled = false;
            UpdateFooterHelperText();
            return;
        }

        if (_resultShown)
        {
            UpdateFooterHelperText();
            return;
        }

        var canSend = CanSend(out _);
        SendButton.IsEnabled = canSend;
        UpdateFooterHelperText();
    }

    /// <summary>
    /// Clears the hint during sending and on result screens. Otherwise it asks for a category
    /// first, then for details.
    /// </summary>
    private void UpdateFooterHelperText()
    {
        if (_isSubmitting || _resultShown)
        {
            FooterHelperText.Text = string.Empty;
            return;
        }

        FooterHelperText.Text = BuildFooterHelperText();
    }

    private string BuildFooterHelperText()
    {
        if (_config.ShowsCategoryZone && _selectedCategory is null)
        {
            return "Choose what's wrong to continue.";
        }

        return "Add a few words, then send.";
    }

    /// <summary>
    /// Blocks sending until a category is chosen, when chips are shown, and until non-whitespace
    /// details exist, when the scenario table requires them for the current category (which may be
    /// null). The reason strings match BuildFooterHelperText.
    /// </summary>
    private bool CanSend(out string reason)
    {
        if (_config.ShowsCategoryZone && _selectedCategory is null)
        {
            reason = "Choose what's wrong to continue.";
            return false;
        }

        var details = DetailsTextBox.Text?.Trim() ?? string.Empty;
        if (ReportSheetScenarioTable.IsDetailsRequired(_config, _selectedCategory) && string.IsNullOrWhiteSpace(details))
        {
            reason = "Add a few words, then send.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Saves the current category, untrimmed text and report id under the request's DraftKey.
    /// </summary>
    private void PersistDraft()
    {
        ReportSheetLocalStore.SaveDraft(
            _request.DraftKey,
            _selectedCategory,
            DetailsTextBox.Text ?? string.Empty,
            _reportId);
    }

    private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateScrollContentWidth();
        ApplyComposeMode();
    }

    private void OnMainScrollViewerViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        UpdateScrollContentWidth();
    }

    /// <summary>
    /// Pins the content panel to the viewport width so text wraps instead of scrolling sideways.
    /// Before the viewer is measured, the root grid width is used, and a zero width leaves the
    /// panel unchanged.
    /// </summary>
    private void UpdateScrollContentWidth()
    {
        var viewportWidth = MainScrollViewer.ViewportWidth;
        if (viewportWidth <= 0)
        {
            viewportWidth = RootGrid.ActualWidth;
        }

        if (viewportWidth > 0)
        {
            ScrollContentPanel.Width = viewportWidth;
        }
    }

    /// <summary>
    /// Uses the dialog's own height, falling back to the root grid's. For example, 500 is below 560
    /// and turns compose mode on, while 0 (not yet measured) keeps it off.
    /// </summary>
    private void ApplyComposeMode()
    {
        var sheetHeight = ActualHeight > 0 ? ActualHeight : RootGrid.ActualHeight;
        var shouldUseComposeMode = sheetHeight > 0 && sheetHeight < ComposeModeHeightThreshold;

        if (shouldUseComposeMode == _isComposeMode)
        {
            return;
        }

        _isComposeMode = shouldUseComposeMode;

        if (_isComposeMode)
        {
            ContextSubtitleRichText.Visibility = Visibility.Collapsed;
            SubjectContextSecondaryText.Visibility = Visibility.Collapsed;
        }
        else
        {
            ContextSubtitleRichText.Visibility = Visibility.Visible;
            // Leaving compose mode restores the secondary line only if it has text.
            UpdateSubjectContextSecondaryVisibility();
        }
    }

    /// <summary>
    /// Ignores clicks during a send, on a result screen, or when the gate is closed, which stops
    /// double submissions.
    /// </summary>
    private async void OnSendButtonClick(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting || _resultShown || !CanSend(out var helperText))
        {
            return;
        }

        // The draft is saved before sending so the text survives a failed or closed send.
        PersistDraft();

        _isSubmitting = true;
        UpdateSendState();
        ShowSendingState();

        // The request maps the selected category, which may be null, to the one actually
        // submitted.
        var category = _request.ResolveCategory(_selectedCategory);
        var details = DetailsTextBox.Text?.Trim() ?? string.Empty;

        var outcome = await ReportSheetSubmissionCoordinator.SubmitAsync(
            _request,
            category,
            details,
            _reportId);

        // Cleared before the result is shown so the final UpdateSendState sees the result state
        // rather than the sending state.
        _isSubmitting = false;

        switch (outcome)
        {
            // Success and queued-offline both record the report for the duplicate notice and drop
            // the draft. Failures keep the draft for a retry.
            case ReportSheetSubmitOutcome.Success:
                ReportSheetLocalStore.MarkReported(_request.DraftKey);
                ReportSheetLocalStore.ClearDraft(_request.DraftKey);
                ShowSuccessState();
                ScheduleAutoDismiss();
                break;

            case ReportSheetSubmitOutcome.QueuedOffline:
                ReportSheetLocalStore.MarkReported(_request.DraftKey);
                ReportSheetLocalStore.ClearDraft(_request.DraftKey);
                ShowQueuedState();
                ScheduleAutoDismiss();
                break;

            // A timeout shows the same generic failure text as any other unsuccessful outcome.
            case ReportSheetSubmitOutcome.TimedOut:
                ShowFailedState(string.Empty);
                break;

            default:
                ShowFailedState(string.Empty);
                break;
        }

        UpdateSendState();
    }

    /// <summary>
    /// Keeps the compose view visible behind a spinner and disables Send, Cancel and Dismiss so the
    /// sheet cannot be closed mid-send.
    /// </summary>
    private void ShowSendingState()
    {
        _resultShown = false;
        _isFailureResult = false;
        ComposeContentPanel.Visibility = Visibility.Visible;
        ResultOverlay.Visibility = Visibility.Collapsed;

        SheetTitleText.Text = "Sending your report";
        FooterHelperText.Text = "Still sending...";
        SetSendButtonLoading(true);
        SendButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        DismissButton.IsEnabled = false;
    }

    private void ShowSuccessState()
    {
        var body = "We read every report. If this turns into a content fix it arrives with your next content update.";

        ShowResult(
            SuccessIconCircleColor,
            "\uE73E",
            "Thanks, report sent",
            body,
            _config.SheetTitle,
            isFailure: false);

        ConfigureSuccessFooter();
        ScheduleAutoDismiss();
    }

    private void ShowQueuedState()
    {
        ShowResult(
            QueuedIconCircleColor,
            "\uE895",
            "Saved offline",
            "You're offline. Your report is saved on this device and will send automatically when you're back online.",
            "Saved offline",
            isFailure: false);

        ConfigureSuccessFooter();
        ScheduleAutoDismiss();
    }

    private void ShowFailedState(string message)
    {
        ShowResult(
            FailureIconCircleColor,
            "\uE711", // Cancel icon
            "That didn't send",
            string.IsNullOrWhiteSpace(message)
                ? "Try again now. If you close this, your text will be here when you come back."
                : message,
            "Failed",
            isFailure: true);

        ConfigureFailureFooter();
    }

    /// <summary>
    /// Shared result screen: it hides the compose view, sets the icon circle, glyph and texts,
    /// stops the spinner and re-enables Dismiss. The callers configure the footer buttons
    /// afterwards.
    /// </summary>
    private void ShowResult(
        UiColor circleColor,
        string glyph,
        string title,
        string body,
        string sheetTitle,
        bool isFailure)
    {
        _resultShown = true;
        _isFailureResult = isFailure;

        ComposeContentPanel.Visibility = Visibility.Collapsed;
        ResultOverlay.Visibility = Visibility.Visible;
        SheetTitleText.Text = sheetTitle;
        FooterHelperText.Text = string.Empty;

        ResultIconCircle.Background = new SolidColorBrush(circleColor);
        ResultIcon.Glyph = glyph;
        ResultTitleText.Text = title;
        ResultBodyText.Text = body;
        SetSendButtonLoading(false);
        DismissButton.IsEnabled = true;
    }

    /// <summary>
    /// Turns Send into a centered Done button and hides Cancel. The other click handlers are
    /// removed before Done is added, so only one handler is ever attached to the button however
    /// often the footer is switched.
    /// </summary>
    private void ConfigureSuccessFooter()
    {
        CancelButton.Visibility = Visibility.Collapsed;
        SendButtonLabel.Text = DoneButtonText;
        SendButton.IsEnabled = true;
        CancelButton.IsEnabled = false;
        ApplyDoneButtonPresentation();

        SendButton.Click -= OnSendButtonClick;
        SendButton.Click -= OnTryAgainButtonClick;
        SendButton.Click += OnDoneButtonClick;
    }

    /// <summary>
    /// Turns Send into Try again and Cancel into Keep draft, swapping the click handlers so each
    /// button runs exactly one handler.
    /// </summary>
    private void ConfigureFailureFooter()
    {
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.Content = SaveForLaterButtonText;
        CancelButton.IsEnabled = true;
        SendButtonLabel.Text = TryAgainButtonText;
        SendButton.IsEnabled = true;
        RestoreSendButtonPresentation();

        SendButton.Click -= OnSendButtonClick;
        SendButton.Click -= OnDoneButtonClick;
        SendButton.Click += OnTryAgainButtonClick;

        CancelButton.Click -= OnCancelButtonClick;
        CancelButton.Click += OnSaveForLaterButtonClick;
    }

    /// <summary>
    /// Returns to the compose view with the original buttons and handlers. The user must press Send
    /// again to retry, and _reportId is kept, so the retry carries the same id.
    /// </summary>
    private void RestoreComposeFooter()
    {
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.Content = "Cancel";
        SendButtonLabel.Text = SendReportButtonText;
        RestoreSendButtonPresentation();

        SendButton.Click -= OnDoneButtonClick;
        SendButton.Click -= OnTryAgainButtonClick;
        SendButton.Click += OnSendButtonClick;

        CancelButton.Click -= OnSaveForLaterButtonClick;
        CancelButton.Click += OnCancelButtonClick;
        SheetTitleText.Text = _config.SheetTitle;
        ComposeContentPanel.Visibility = Visibility.Visible;
        ResultOverlay.Visibility = Visibility.Collapsed;
        _resultShown = false;
        _isFailureResult = false;
        UpdateSendState();
    }

    private void ApplyDoneButtonPresentation()
    {
        FooterButtonsPanel.HorizontalAlignment = HorizontalAlignment.Center;
        SendButton.MinWidth = SendButtonDoneMinWidth;
        SendButton.Padding = SendButtonDonePadding;
        SendButtonLabel.FontSize = SendButtonDoneFontSize;
    }

    /// <summary>
    /// Clearing MinWidth lets the style's value apply again instead of a fixed default.
    /// </summary>
    private void RestoreSendButtonPresentation()
    {
        FooterButtonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
        SendButton.ClearValue(FrameworkElement.MinWidthProperty);
        SendButton.Padding = SendButtonDefaultPadding;
        SendButtonLabel.FontSize = SendButtonDefaultFontSize;
    }

    /// <summary>
    /// The ring and label swap visibility, so the button keeps its place while loading.
    /// </summary>
    private void SetSendButtonLoading(bool isLoading)
    {
        SendButtonRing.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        SendButtonLabel.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Cancelling first stops a pending auto-dismiss from queuing a second Hide.
    /// </summary>
    private void OnDoneButtonClick(object sender, RoutedEventArgs e)
    {
        _autoDismissCts.Cancel();
        Hide();
    }

    private void OnSaveForLaterButtonClick(object sender, RoutedEventArgs e)
    {
        PersistDraft();
        _autoDismissCts.Cancel();
        Hide();
    }

    private void OnTryAgainButtonClick(object sender, RoutedEventArgs e)
    {
        RestoreComposeFooter();
    }

    /// <summary>
    /// When reduced motion is on, the sheet closes at once. Otherwise a thread-pool task waits 1400
    /// ms and hands Hide back to the UI thread through DispatcherQueue. Cancellation or user input
    /// during the wait ends the delay with an exception that is swallowed.
    /// </summary>
    private void ScheduleAutoDismiss()
    {
        if (!AreAnimationsEnabled())
        {
            Hide();
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(AutoDismissMs, _autoDismissCts.Token);
                if (!_userInteracted)
                {
                    DispatcherQueue.TryEnqueue(Hide);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Only input on a non-failure result counts, so typing in the compose view or on a failure
    /// screen never affects auto-dismiss.
    /// </summary>
    private void OnUserInteraction(object sender, object e)
    {
        if (!_resultShown || _isFailureResult)
        {
            return;
        }

        _userInteracted = true;
        _autoDismissCts.Cancel();
    }

    /// <summary>
    /// Escape is ignored while sending. On a success or queued result it acts as Done, otherwise as
    /// Cancel. It is marked handled so it does not route further.
    /// </summary>
    private void OnDialogKeyDown(object sender, KeyRoutedEventArgs e)
    {
        OnUserInteraction(sender, e);

        if (e.Key == VirtualKey.Escape && !_isSubmitting)
        {
            if (_resultShown && !_isFailureResult)
            {
                OnDoneButtonClick(DismissButton, new RoutedEventArgs());
            }
            else
            {
                OnCancelButtonClick(CancelButton, new RoutedEventArgs());
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// On a failure result it behaves like Keep draft. Otherwise it saves the draft, cancels any
    /// timer and closes.
    /// </summary>
    private void OnCancelButtonClick(object sender, RoutedEventArgs e)
    {
        if (_isFailureResult)
        {
            OnSaveForLaterButtonClick(sender, e);
            return;
        }

        PersistDraft();
        _autoDismissCts.Cancel();
        Hide();
    }

    /// <summary>
    /// Dismiss follows the same split as Escape: Done after a success or queued result, Cancel in
    /// all other states.
    /// </summary>
    private void OnDismissButtonClick(object sender, RoutedEventArgs e)
    {
        if (_resultShown && !_isFailureResult)
        {
            OnDoneButtonClick(sender, e);
            return;
        }

        OnCancelButtonClick(sender, e);
    }

    /// <summary>
    /// Reads ReduceMotion through reflection, so a missing property, a value that is not bool, or
    /// any exception leaves animations treated as enabled.
    /// </summary>
    private static bool AreAnimationsEnabled()
    {
        try
        {
            var accessibilitySettings = new AccessibilitySettings();
            var reduceMotion = accessibilitySettings.GetType().GetProperty("ReduceMotion")?.GetValue(accessibilitySettings);
            if (reduceMotion is bool prefersReducedMotion)
            {
                return !prefersReducedMotion;
            }
        }
        catch
        {
        }

        return true;
    }
}
