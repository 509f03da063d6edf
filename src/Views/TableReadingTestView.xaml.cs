/*
 * Runs a timed table-reading drill: a grid of numbers with signed X and Y coordinate headers is
 * drawn in code, and the user picks one of four answers for the value at a given coordinate.
 * StartTest starts at once, or, if the table viewport has no measured width yet, stores its
 * arguments until Loaded fires. ExecuteStartTest then sizes the grid from the viewport, asks the
 * question service for questions, locks the window size and starts a one-second timer. Each answer
 * click shows feedback, waits, then loads the next question, which rebuilds the whole table. A
 * runVersion counter shared by StopTest and the click handler discards stale delayed
 * continuations, and FinishTest turns the recorded answers and per-question times into a
 * CompletedTestData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class TableReadingTestView : UserControl
    {
        /// <summary>
        /// Fallback grid size for when the viewport is unmeasured or the computed count is not
        /// positive; both values are odd, so zero sits in the middle.
        /// </summary>
        private const int DefaultNumberedColumns = 11;
        private const int DefaultNumberedRows = 11;

        private static readonly SolidColorBrush CellNormalBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        private static readonly SolidColorBrush CellBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
        /// <summary>
        /// The header fill has alpha 204, so it is slightly translucent over whatever lies behind
        /// the table.
        /// </summary>
        private static readonly SolidColorBrush HeaderBgBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 255, 255, 255));
        private static readonly SolidColorBrush HeaderTextBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
        private static readonly SolidColorBrush CellTextBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
        private static readonly SolidColorBrush CorrectBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 71, 249, 47));
        private static readonly SolidColorBrush IncorrectBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 243, 33, 33));
        /// <summary>
        /// Guide bars use alpha 102 so the data cells beneath them stay readable through the
        /// highlight.
        /// </summary>
        private static readonly SolidColorBrush CorrectGuideBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 71, 249, 47));

        private readonly TableReadingQuestionService questionService = new TableReadingQuestionService();
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Keyed by question index, and only answered questions get an entry; BuildCompletedTest
        /// reports just these keys, so questions left unanswered at timeout are not counted.
        /// </summary>
        private readonly Dictionary<int, int> selectedAnswersByIndex = new Dictionary<int, int>();
        /// <summary>
        /// Seconds spent on each question index, measured from questionStartUtc by RecordElapsed.
        /// </summary>
        private readonly Dictionary<int, double> elapsedSecondsByIndex = new Dictionary<int, double>();
        private readonly List<Button> answerButtons;

        private List<TableReadingQuestion> questions = new List<TableReadingQuestion>();
        private int questionIndex;
        private DateTime testStartUtc;
        private DateTime questionStartUtc;
        /// <summary>
        /// Placeholder until ExecuteStartTest sets it from timeLimitSeconds; each timer tick takes
        /// one second off.
        /// </summary>
        private TimeSpan remaining = TimeSpan.FromMinutes(7);
        /// <summary>
        /// True from an answer click until the next question has loaded or StopTest runs; it blocks
        /// repeated clicks during feedback.
        /// </summary>
        private bool processingAnswer;
        /// <summary>
        /// Generation counter incremented by StopTest; a delayed click continuation compares its
        /// captured copy with this value to tell whether its run is still live.
        /// </summary>
        private int runVersion;
        /// <summary>
        /// Set for each run from StartTest; it decides both whether wrong answers get guide bars
        /// and whether the feedback delay is 3 s or 1 s.
        /// </summary>
        private bool showCorrectAnswer = true;
        private bool showingCorrectAnswerGuides;
        /// <summary>
        /// Target cell in TableGridContainer coordinates, where data starts at row 2, column 2; -1
        /// means no cell is highlighted.
        /// </summary>
        private int highlightedDisplayRow = -1;
        private int highlightedDisplayCol = -1;
        /// <summary>
        /// Size of the last built table, read by ApplyGuideHighlights to size the guide bar spans.
        /// </summary>
        private int lastGridCols;
        private int lastGridRows;
        /// <summary>
        /// Arguments held by StartTest while the viewport is unmeasured; OnViewLoaded consumes them
        /// and StopTest discards them.
        /// </summary>
        private (int questionCount, int timeLimitSeconds, bool showCorrect)? _deferredStart;
        /// <summary>
        /// True while the window's resize and maximize are disabled; it also suppresses grid
        /// rebuilds on size changes.
        /// </summary>
        private bool _windowResizeLocked;
        private OverlappedPresenter? _windowPresenter;
        private AppWindow? _appWindow;
        /// <summary>
        /// Presenter flags captured by LockWindowResize so UnlockWindowResize can restore them as
        /// they were.
        /// </summary>
        private bool _wasMaximizable;
        private bool _wasResizable;

        private const string GuideBarTag = "GuideBar";
        /// <summary>
        /// Window size at the moment of locking; OnAppWindowChanged resizes the window back to it
        /// if the size drifts.
        /// </summary>
        private Windows.Graphics.SizeInt32 _lockedWindowSize;

        /// <summary>
        /// Setters are private, and every method that changes these values calls Bindings.Update
        /// afterwards so the compiled bindings show the new text.
        /// </summary>
        public string PromptText { get; private set; } = string.Empty;
        public string QuestionTextLine1 { get; private set; } = "What is the value at";
        public string QuestionTextLine2 { get; private set; } = "(0, 0)?";
        public string QuestionProgressText { get; private set; } = "Question 0 of 0";
        public string TimerText { get; private set; } = "07:00";

        public event EventHandler? NavigateBackRequested;
        public event EventHandler<CompletedTestData>? TestCompleted;

        public TableReadingTestView()
        {
            this.InitializeComponent();

            // OnAnswerClick parses a button's Tag as the selected index and also indexes this list
            // with it, so each button's position here and its Tag are expected to agree.
            answerButtons = new List<Button>
            {
                AnswerButton0,
                AnswerButton1,
                AnswerButton2,
                AnswerButton3
            };

            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += OnTimerTick;
            // Loaded runs a start that StartTest deferred; SizeChanged rebuilds the table only
            // while no test holds the window locked.
            Loaded += OnViewLoaded;
            SizeChanged += OnViewSizeChanged;
        }

        /// <summary>
        /// The defaults give 40 questions in 420 seconds, which displays as 07:00.
        /// </summary>
        public void StartTest(int questionCount = 40, int timeLimitSeconds = 420, bool showCorrect = true)
        {
            // The started event is reported before the deferral check, so it is sent on every
            // call, including calls whose start is deferred to Loaded.
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("simulator_started", new Dictionary<string, object?>
            {
                ["sim_type"] = "table_reading",
                ["input_method"] = "keyboard"
            });

            // If the control hasn't been measured yet (TableViewport.ActualWidth == 0),
            // defer question generation and grid build until the Loaded event fires.
            if (TableViewport == null || TableViewport.ActualWidth <= 1)
            {
                // A later StartTest or StopTest replaces or clears this pending start, so only the
                // most recent request runs on Loaded.
                _deferredStart = (questionCount, timeLimitSeconds, showCorrect);
                return;
            }

            // Clearing the pending start here keeps OnViewLoaded from starting the same test a
            // second time.
            _deferredStart = null;
            ExecuteStartTest(questionCount, timeLimitSeconds, showCorrect);
        }

        private void ExecuteStartTest(int questionCount, int timeLimitSeconds, bool showCorrect)
        {
            // StopTest first resets any previous run, bumping runVersion and unlocking the window,
            // so the lock taken next captures fresh presenter settings.
            StopTest();
            // The window is locked before the grid size is computed, so the dimensions below come
            // from the size the window will be held at.
            LockWindowResize();
            showCorrectAnswer = showCorrect;

            // The grid size comes from the current viewport, e.g. 29 by 23 for an 800 by 500
            // viewport; it stays fixed for the run because resizing is locked.
            var (cols, rows) = CalculateGridDimensions();

            // Each question carries its own GridData, and BuildVisualGrid takes its dimensions
            // from that data rather than from cols and rows here.
            questions = questionService.GenerateQuestions(questionCount, cols, rows);
            selectedAnswersByIndex.Clear();
            elapsedSecondsByIndex.Clear();
            questionIndex = 0;
            processingAnswer = false;
            showingCorrectAnswerGuides = false;
            highlightedDisplayRow = -1;
            highlightedDisplayCol = -1;

            testStartUtc = DateTime.UtcNow;
            // The clock for the first question starts at the same moment as the test.
            questionStartUtc = testStartUtc;
            remaining = TimeSpan.FromSeconds(timeLimitSeconds);
            UpdateTimerText();

            LoadCurrentQuestion();
            // The timer starts last, so the first tick sees the question already loaded and the
            // remaining time already reset.
            timer.Start();
        }

        public void StopTest()
        {
            _deferredStart = null;
            timer.Stop();
            // Bumping runVersion makes any in-flight OnAnswerClick return after its delay without
            // advancing or finishing, even if a new run has started meanwhile.
            runVersion++;
            processingAnswer = false;
            showingCorrectAnswerGuides = false;
            highlightedDisplayRow = -1;
            highlightedDisplayCol = -1;
            // Removes any guide bars left on the current table; the cells themselves stay until
            // the next build.
            ClearGuideHighlights();
            // Because the presenter is restored here, every exit path (back, finish, timeout or
            // restart) gives the window back its resize settings.
            UnlockWindowResize();
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // Stopping first unlocks the window and cancels pending feedback before the host
            // navigates away.
            StopTest();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles all four answer buttons. The processingAnswer flag blocks a second click while
        /// feedback is shown. It is cleared only after the next question loads or when StopTest
        /// runs; runVersion, bumped by StopTest, tells after the delay whether this run is still going.
        /// </summary>
        private async void OnAnswerClick(object sender, RoutedEventArgs e)
        {
            if (processingAnswer)
                return;

            // The Tag must parse as an int; a button without a numeric Tag is ignored.
            if (sender is not Button button || button.Tag is not string tagText || !int.TryParse(tagText, out int selectedIndex))
                return;

            // Guards against a click when no questions are loaded, such as before any test has
            // started.
            if (questionIndex < 0 || questionIndex >= questions.Count)
                return;

            processingAnswer = true;
            // Elapsed time is taken at the click, before the feedback delay, so the delay is not
            // charged to this question.
            RecordElapsed();

            TableReadingQuestion question = questions[questionIndex];
            selectedAnswersByIndex[questionIndex] = selectedIndex;
            // Correctness compares the button position with the question's CorrectAnswerIndex; the
            // answer text itself is not compared.
            bool isCorrect = selectedIndex == question.CorrectAnswerIndex;

            // Clears colours left by the previous click before the chosen button is painted green
            // or red.
            ResetAnswerVisuals();
            SetAnswerState(answerButtons[selectedIndex], isCorrect ? CorrectBrush : IncorrectBrush);
            // Removes any guide bars before deciding whether this answer needs them.
            HideCorrectAnswerGuides();

            if (isCorrect)
            {
                AudioService.Instance.PlayCorrect();
            }
            else
            {
                AudioService.Instance.PlayIncorrect();
                // On a wrong answer two buttons are coloured: the chosen one red and the correct
                // one green.
                SetAnswerState(answerButtons[question.CorrectAnswerIndex], CorrectBrush);

                if (showCorrectAnswer)
                {
                    // Guide bars appear only on wrong answers, and only when the run was started
                    // with showCorrect.
                    ShowCorrectAnswerGuides(question);
                }
            }

            // The buttons stay disabled through the delay; LoadCurrentQuestion re-enables them,
            // and if the run ends instead they stay disabled until the next start loads a
            // question.
            SetAnswersEnabled(false);
            Bindings.Update();
            // Captured before the await so the check after the delay can detect a StopTest that
            // ran in between.
            var version = runVersion;
            // The delay is 3 s whenever showCorrectAnswer is set, even for a correct answer, and 1
            // s otherwise.
            await Task.Delay(showCorrectAnswer ? 3000 : 1000);

            // The test may have been stopped, finished or restarted while the feedback was shown.
            if (version != runVersion)
                return;

            // With 40 questions, answering index 39 ends the test instead of advancing.
            if (questionIndex >= questions.Count - 1)
            {
                FinishTest();
                return;
            }

            // The beep marks the move to a new question.
            AudioService.Instance.PlayBeep();
            questionIndex++;
            // The question clock restarts after the index advances, so RecordElapsed times the new
            // question.
            questionStartUtc = DateTime.UtcNow;
            LoadCurrentQuestion();
            // The flag is cleared only after the new question is on screen, so no click can land
            // on the old options.
            processingAnswer = false;
        }

        private void OnTimerTick(object? sender, object e)
        {
            // Each tick removes one whole second; the display counts ticks, not measured wall
            // time.
            remaining -= TimeSpan.FromSeconds(1);

            if (remaining <= TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
                UpdateTimerText();
                UpdateTimerColor();
                // On timeout the current question's time is recorded even though it has no answer,
                // but BuildCompletedTest reads times only for answered indexes.
                RecordElapsed();
                // FinishTest calls StopTest, which stops this timer and bumps runVersion so any
                // click still waiting in its delay is dropped.
                FinishTest();
                return;
            }

            UpdateTimerText();
            UpdateTimerColor();
        }

        private void LoadCurrentQuestion()
        {
            // Does nothing when the index is out of range, for example when the question list is
            // empty.
            if (questions.Count == 0 || questionIndex < 0 || questionIndex >= questions.Count)
                return;

            TableReadingQuestion question = questions[questionIndex];

            PromptText = question.Prompt;

            // The coordinate is shown as (X, Y), with X matching the column headers and Y the row
            // headers.
            string secondLine = $"({question.CoordinateX}, {question.CoordinateY})?";
            QuestionTextLine1 = "What is the value at";
            QuestionTextLine2 = secondLine;

            QuestionProgressText = $"Question {questionIndex + 1} of {questions.Count}";

            for (int i = 0; i < answerButtons.Count; i++)
            {
                // Each of the four buttons takes the option at its own position, so AnswerOptions
                // needs at least four entries.
                answerButtons[i].Content = question.AnswerOptions[i].ToString();
            }

            // Guides from the previous question are cleared before the rebuild, so the
            // ApplyGuideHighlights call at the end of BuildVisualGrid draws none.
            HideCorrectAnswerGuides();
            // The entire table is recreated for every question because each question brings its
            // own grid values.
            BuildVisualGrid(question);
            ResetAnswerVisuals();
            SetAnswersEnabled(true);
            Bindings.Update();
        }

        private void BuildVisualGrid(TableReadingQuestion question)
        {
            // Every build starts from an empty container, which also drops old cells and guide
            // bars.
            TableGridContainer.Children.Clear();
            TableGridContainer.RowDefinitions.Clear();
            TableGridContainer.ColumnDefinitions.Clear();

            // An empty GridData leaves the container blank.
            if (question.GridData.Length == 0) return;

            int cols = question.GridData.Length;
            // GridData is indexed [column][row], and the row count is taken from the first column.
            int rows = question.GridData[0].Length;
            // The offsets centre the labels: with 11 columns xOffset is 5, so header labels run
            // from -5 to 5 and column index 5 is X = 0.
            int xOffset = cols / 2;
            // Row 0 is drawn at the top with the largest Y: with 11 rows it is labelled 5 and row
            // 10 is labelled -5.
            int yOffset = rows / 2;

            // Simulate a Letter sheet: white paper, black text, readable coordinate labels.
            var (cellSize, rowHeight, headerColumnWidth, axisLabelWidth, axisLabelHeight, axisLabelFontSize, headerFontSize, dataFontSize) =
                CalculateGridLayoutMetrics(cols, rows, question.GridData);

            // Track dimensions for guide highlight positioning
            lastGridCols = cols;
            // Stored so guide bars added later by ApplyGuideHighlights can span the table that was
            // actually built.
            lastGridRows = rows;

            // Rows
            // 0: Top X axis label
            // 1: Top column headers
            // 2 .. 2+rows-1: data rows
            // 2+rows: Bottom column headers
            // 2+rows+1: Bottom X axis label
            TableGridContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(axisLabelHeight) });
            TableGridContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });
            for (int r = 0; r < rows; r++) TableGridContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });
            TableGridContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });
            TableGridContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(axisLabelHeight) });

            // Columns
            // 0: Left Y axis label
            // 1: Left row headers
            // 2 .. 2+cols-1: Data columns
            // 2+cols: Right row headers
            // 2+cols+1: Right Y axis label
            TableGridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(axisLabelWidth) });
            TableGridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(headerColumnWidth) });
            for (int c = 0; c < cols; c++) TableGridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cellSize) });
            TableGridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(headerColumnWidth) });
            TableGridContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(axisLabelWidth) });

            // Axis label cells
            // Top X label
            AddAxisLabel("X", 0, 2, cols, axisLabelFontSize, isVertical: false);
            // Bottom X label
            AddAxisLabel("X", rows + 3, 2, cols, axisLabelFontSize, isVertical: false);
            // Left Y label
            AddAxisLabel("Y", 2, 0, rows, axisLabelFontSize, isVertical: true);
            // Right Y label
            AddAxisLabel("Y", 2, cols + 3, rows, axisLabelFontSize, isVertical: true);

            // Corner cells
            AddCornerCell(1, 1);
            // Column labels are c - xOffset, the inverse of the mapping TryGetDisplayTargetCell
            // uses to find a coordinate's column.
            for (int c = 0; c < cols; c++)
            {
                int label = c - xOffset;
                AddHeaderCell(label.ToString(), 1, c + 2, headerFontSize);
            }
            AddCornerCell(1, cols + 2);

            // Data rows
            for (int r = 0; r < rows; r++)
            {
                // yValue = yOffset - r is the inverse of zeroBasedRow = yOffset - CoordinateY in
                // TryGetDisplayTargetCell.
                int yValue = yOffset - r;
                int displayRow = r + 2; // Offset by 2

                // Left Y number
                AddHeaderCell(yValue.ToString(), displayRow, 1, headerFontSize);

                // Data cells
                for (int c = 0; c < cols; c++)
                {
                    // Values are read column-major, so [c][r] lands at display row r + 2 and
                    // display column c + 2.
                    AddDataCell(question.GridData[c][r].ToString(), displayRow, c + 2, dataFontSize);
                }

                // Right Y number
                AddHeaderCell(yValue.ToString(), displayRow, cols + 2, headerFontSize);
            }

            // Bottom corners
            AddCornerCell(rows + 2, 1);
            // Row rows + 2 holds the bottom headers, and row rows + 3 below it holds the bottom X
            // label.
            int bottomXHeaderRow = rows + 2;
            for (int c = 0; c < cols; c++)
            {
                int label = c - xOffset;
                AddHeaderCell(label.ToString(), bottomXHeaderRow, c + 2, headerFontSize);
            }
            AddCornerCell(rows + 2, cols + 2);

            // Redraws guide bars if the table is rebuilt while they are showing; otherwise this
            // call only clears.
            ApplyGuideHighlights();
        }

        /// <summary>
        /// Header cells share the translucent header fill and 1-pixel black border with corner
        /// cells, and their text is bold.
        /// </summary>
        private void AddHeaderCell(string text, int row, int col, double fontSize)
        {
            var border = new Border
            {
                Background = HeaderBgBrush,
                BorderBrush = CellBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };

            var textBlock = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Trebuchet MS"),
                FontSize = fontSize,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = HeaderTextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0)
            };

            border.Child = textBlock;
            AddTableBorder(border, row, col);
        }

        /// <summary>
        /// Axis labels are bare TextBlocks spanning all data rows or columns, so each one centres
        /// along its edge of the table.
        /// </summary>
        private void AddAxisLabel(string text, int row, int col, int span, double fontSize, bool isVertical = false)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Trebuchet MS"),
                FontSize = fontSize,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = HeaderTextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };

            Grid.SetRow(textBlock, row);
            Grid.SetColumn(textBlock, col);
            if (isVertical)
            {
                Grid.SetRowSpan(textBlock, span);
            }
            else
            {
                Grid.SetColumnSpan(textBlock, span);
            }
            TableGridContainer.Children.Add(textBlock);
        }

        private void AddCornerCell(int row, int col)
        {
            var border = new Border
            {
                Background = HeaderBgBrush,
                BorderBrush = CellBorderBrush,
                BorderThickness = new Thickness(1)
            };
            AddTableBorder(border, row, col);
        }

        /// <summary>
        /// Data text is neither wrapped nor trimmed, so the cell size derived from the digit count
        /// is what keeps each number visible.
        /// </summary>
        private void AddDataCell(string text, int row, int col, double fontSize)
        {
            var border = new Border
            {
                Background = CellNormalBrush,
                BorderBrush = CellBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };

            var textBlock = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Trebuchet MS"),
                FontSize = fontSize,
                FontWeight = Microsoft.UI.Text.FontWeights.Normal,
                Foreground = CellTextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.None,
                Margin = new Thickness(0)
            };

            border.Child = textBlock;
            AddTableBorder(border, row, col);
        }

        /// <summary>
        /// Shared placement helper; every cell goes into TableGridContainer at the given row and
        /// column.
        /// </summary>
        private void AddTableBorder(Border border, int row, int col)
        {
            Grid.SetRow(border, row);
            Grid.SetColumn(border, col);
            TableGridContainer.Children.Add(border);
        }

        /// <summary>
        /// Sizes come from a virtual table scaled to fit the viewport. For example, an 11 by 11
        /// grid of two-digit values gives cellSize 22 and a virtual size of 334 by 270. An 800 by
        /// 500 viewport leaves 788 by 488 after the 12-pixel margin, so scaleX is about 2.36 and
        /// scaleY about 1.81. The scale is therefore 1.81, and the cell width becomes about 39.8.
        /// </summary>
        private (double cellSize, double rowHeight, double headerColumnWidth, double axisLabelWidth, double axisLabelHeight, double axisLabelFontSize, double headerFontSize, double dataFontSize) CalculateGridLayoutMetrics(int cols, int rows, int[][] gridData)
        {
            // Determine max digits across all cells (including negatives) for text sizing.
            int maxDigits = GetMaxDigitsInGrid(gridData);
            // Wider tables get narrower cells: up to 15 columns keep full size, 16 to 23 use 0.95,
            // 24 to 29 use 0.85, and more use 0.75.
            double fontFactor = cols <= 15 ? 1.0 : cols <= 23 ? 0.95 : cols <= 29 ? 0.85 : 0.75;

            // Cell width grows with the longest value; five or more characters all share the 38
            // base.
            double cellSizeBase = maxDigits switch { 1 => 18.0, 2 => 22.0, 3 => 26.0, 4 => 32.0, _ => 38.0 };
            double cellSize = cellSizeBase * fontFactor;
            double virtualWidth = cellSize * cols + 56 + 36;  // +56 Y headers, +36 vertical sub-COORD labels
            double virtualHeight = 18.0 * (rows + 2) + 36;    // 36 horizontal sub-COORD label margins

            // When the viewport is unmeasured, the width falls back to 62% of the control width,
            // but never below 420.
            double containerWidth = TableViewport?.ActualWidth > 1 ? TableViewport.ActualWidth - 12 : Math.Max(this.ActualWidth * 0.62, 420);
            double containerHeight = TableViewport?.ActualHeight > 1 ? TableViewport.ActualHeight - 12 : Math.Max(this.ActualHeight - 160, 300);

            double scaleX = containerWidth / Math.Max(1.0, virtualWidth);
            double scaleY = containerHeight / Math.Max(1.0, virtualHeight);
            // The clamp keeps a very small viewport from shrinking the table below half size and a
            // large one from growing it beyond double.
            double scale = Math.Clamp(Math.Min(scaleX, scaleY), 0.5, 2.0);

            // Data cell font: largest fixed fraction of cell height for max readability.
            double dataFontSizeBase = maxDigits switch { 1 => 13.0, 2 => 13.0, 3 => 11.0, 4 => 9.5, _ => 8.5 };

            return (
                cellSize * scale,
                18.0 * scale,           // Row height
                28.0 * scale,           // Row header column width
                18.0 * scale,           // Y axis label width
                18.0 * scale,           // X axis label height
                16.0 * scale,           // Axis label font
                13.0 * scale,           // Header font
                dataFontSizeBase * scale // Data font
            );
        }

        /// <summary>
        /// Counts the characters of the widest value including a minus sign, so -12 counts as 3; it
        /// starts at 1, so an empty grid yields 1.
        /// </summary>
        private static int GetMaxDigitsInGrid(int[][] gridData)
        {
            int maxDigits = 1;
            foreach (var col in gridData)
            {
                foreach (int val in col)
                {
                    int digits = Math.Abs(val).ToString().Length;
                    if (val < 0) digits++; // account for minus sign
                    if (digits > maxDigits) maxDigits = digits;
                }
            }

            return maxDigits;
        }

        /// <summary>
        /// A deferred start takes precedence; otherwise the current question's table is rebuilt for
        /// the now-measured size, which does nothing while the window is locked.
        /// </summary>
        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            if (_deferredStart is { } start)
            {
                _deferredStart = null;
                ExecuteStartTest(start.questionCount, start.timeLimitSeconds, start.showCorrect);
                return;
            }

            RebuildCurrentQuestionGrid();
        }

        private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero size means there is no area to fit the table into, so nothing is rebuilt.
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
                return;

            // During a run the window size is held, so size changes are ignored rather than
            // rebuilding the table mid-question.
            if (_windowResizeLocked)
                return;

            RebuildCurrentQuestionGrid();
        }

        private void RebuildCurrentQuestionGrid()
        {
            // Also checked here because OnViewLoaded calls this method directly.
            if (_windowResizeLocked)
                return;

            if (questions.Count == 0 || questionIndex < 0 || questionIndex >= questions.Count)
                return;

            BuildVisualGrid(questions[questionIndex]);
        }

        /// <summary>
        /// The guide state is stored before drawing, so a later rebuild of the same question
        /// redraws the bars.
        /// </summary>
        private void ShowCorrectAnswerGuides(TableReadingQuestion question)
        {
            // Shows nothing if the coordinate falls outside the grid.
            if (!TryGetDisplayTargetCell(question, out int displayRow, out int displayCol))
                return;

            highlightedDisplayRow = displayRow;
            highlightedDisplayCol = displayCol;
            showingCorrectAnswerGuides = true;
            ApplyGuideHighlights();
        }

        /// <summary>
        /// Resets the state so the ApplyGuideHighlights call in the next BuildVisualGrid draws
        /// nothing.
        /// </summary>
        private void HideCorrectAnswerGuides()
        {
            showingCorrectAnswerGuides = false;
            highlightedDisplayRow = -1;
            highlightedDisplayCol = -1;
            ClearGuideHighlights();
        }

        private void ApplyGuideHighlights()
        {
            // Existing bars are always removed first, so repeated calls never stack duplicates.
            ClearGuideHighlights();

            if (!showingCorrectAnswerGuides || highlightedDisplayRow < 0 || highlightedDisplayCol < 0)
                return;

            int cols = lastGridCols;
            int rows = lastGridRows;
            if (cols <= 0 || rows <= 0)
                return;

            // Straight row bar through the correct cell's row (spanning full width, over cell content, not clickable).
            var rowBar = new Border
            {
                Tag = GuideBarTag,
                Background = CorrectGuideBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false
            };
            Grid.SetRow(rowBar, highlightedDisplayRow);
            Grid.SetColumn(rowBar, 1);
            // Starting at column 1 with a span of cols + 2 covers the left headers, all data
            // columns and the right headers, but not the axis labels.
            Grid.SetColumnSpan(rowBar, cols + 2);
            // Z-index 10 puts the bar above the cells added earlier, and with hit-testing off it
            // never blocks input.
            Canvas.SetZIndex(rowBar, 10);
            TableGridContainer.Children.Add(rowBar);

            // Straight column bar through the correct cell's column (spanning full height, over cell content, not clickable).
            var colBar = new Border
            {
                Tag = GuideBarTag,
                Background = CorrectGuideBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false
            };
            Grid.SetRow(colBar, 1);
            Grid.SetColumn(colBar, highlightedDisplayCol);
            // The column bar uses the same span vertically, from the top header row through the
            // bottom header row.
            Grid.SetRowSpan(colBar, rows + 2);
            Canvas.SetZIndex(colBar, 10);
            TableGridContainer.Children.Add(colBar);
        }

        private void ClearGuideHighlights()
        {
            if (TableGridContainer == null)
                return;

            // Only Borders tagged with GuideBarTag are matched, since cells and labels carry no
            // Tag; ToList copies them first so Children is not changed while it is enumerated.
            var guideBars = TableGridContainer.Children
                .OfType<Border>()
                .Where(b => b.Tag is string tag && tag == GuideBarTag)
                .ToList();

            foreach (var bar in guideBars)
            {
                TableGridContainer.Children.Remove(bar);
            }
        }

        /// <summary>
        /// Inverse of the labels drawn by BuildVisualGrid. For example, on an 11 by 11 grid the
        /// coordinate (-2, 3) gives zeroBasedCol -2 + 5 = 3 and zeroBasedRow 5 - 3 = 2, so the
        /// display cell is row 4, column 5.
        /// </summary>
        private static bool TryGetDisplayTargetCell(TableReadingQuestion question, out int displayRow, out int displayCol)
        {
            displayRow = -1;
            displayCol = -1;

            // Returns false, with both outputs left at -1, for empty data.
            if (question.GridData.Length == 0 || question.GridData[0].Length == 0)
                return false;

            int cols = question.GridData.Length;
            int rows = question.GridData[0].Length;

            int xOffset = cols / 2;
            int yOffset = rows / 2;

            int zeroBasedCol = question.CoordinateX + xOffset;
            int zeroBasedRow = yOffset - question.CoordinateY;

            // A coordinate outside the table yields false, and the caller then shows no guides.
            if (zeroBasedCol < 0 || zeroBasedCol >= cols || zeroBasedRow < 0 || zeroBasedRow >= rows)
                return false;

            // Main layout occupies columns 2..(2+cols-1), rows 2..(2+rows-1).
            displayRow = zeroBasedRow + 2;
            displayCol = zeroBasedCol + 2;
            return true;
        }

        /// <summary>
        /// For example, an 800 by 500 viewport leaves 800 - 92 - 12 = 696 pixels, which fits 29
        /// columns at 24 each. It also leaves 500 - 72 - 12 = 416 pixels, which fits 23 rows at 18
        /// each; both counts are already odd.
        /// </summary>
        private (int cols, int rows) CalculateGridDimensions()
        {
            // An unmeasured width falls back to 62% of the control width, and an unmeasured height
            // to the control height minus 160.
            double containerWidth = TableViewport?.ActualWidth > 1 ? TableViewport.ActualWidth : this.ActualWidth * 0.62;
            double containerHeight = TableViewport?.ActualHeight > 1 ? TableViewport.ActualHeight : Math.Max(this.ActualHeight - 160, 0);

            // If neither source gives a usable size, the 11 by 11 default is used.
            if (containerWidth <= 1 || containerHeight <= 1)
                return (DefaultNumberedColumns, DefaultNumberedRows);

            // Fixed desktop sizing to utilize horizontal screen space based on 24px squares.
            const double fixedYAxisWidth = 56.0 + 36.0;        // Y column headers (56) + sub-COORD vertical margins (36)
            const double fixedXAxisHeight = 18.0 * 2 + 36.0;   // Top and bottom X header rows (2 x 18) + sub-COORD horizontal margins (36)

            double availW = Math.Max(0, containerWidth - fixedYAxisWidth - 12);
            double availH = Math.Max(0, containerHeight - fixedXAxisHeight - 12);

            // Counting assumes 24-pixel columns and 18-pixel rows; these widths only decide the
            // counts and differ from the sizes CalculateGridLayoutMetrics draws.
            int cols = (int)Math.Floor(availW / 24.0);
            int rows = (int)Math.Floor(availH / 18.0);

            int normalizedCols = NormalizeOddDimension(cols, DefaultNumberedColumns, 7, 35);
            int normalizedRows = NormalizeOddDimension(rows, DefaultNumberedRows, 7, 35);

            return (normalizedCols, normalizedRows);
        }

        /// <summary>
        /// Example with min 7 and max 35: 0 becomes the fallback 11, 20 becomes 19, 4 becomes 7,
        /// and 40 becomes 35.
        /// </summary>
        private static int NormalizeOddDimension(int rawValue, int fallback, int min, int max)
        {
            int normalized = rawValue > 0 ? rawValue : fallback;

            if (normalized < min) normalized = min;
            if (normalized > max) normalized = max;

            // Keep zero centered: an odd count leaves the same number of
            // numbered rows/cols on each side of zero.
            if (normalized % 2 == 0)
            {
                normalized -= 1;
            }

            // These branches only matter when min is even: with min 8, a value of 8 drops to 7 and
            // is lifted to 9. With an odd min, the earlier clamp already keeps the value at or
            // above min.
            if (normalized < min && (min % 2 == 0))
            {
                normalized = min + 1;
            }
            else if (normalized < min)
            {
                normalized = min;
            }

            return Math.Clamp(normalized, min, max);
        }

        private void UpdateTimerText()
        {
            // TotalMinutes is truncated, so 61 seconds shows 01:01 and 420 seconds shows 07:00;
            // 100 minutes or more prints three minute digits.
            int minutes = (int)remaining.TotalMinutes;
            int seconds = remaining.Seconds;
            TimerText = $"{minutes:00}:{seconds:00}";
            Bindings.Update();
        }

        private void UpdateTimerColor()
        {
            // The label turns orange with 31 to 59 seconds left and red at 30 or fewer; from 60
            // up, the colour is left unchanged.
            int seconds = (int)remaining.TotalSeconds;
            if (seconds < 60 && seconds > 30)
            {
                TimerLabel.Foreground = (SolidColorBrush)Resources["TrTimerOrangeBrush"];
                return;
            }

            if (seconds <= 30)
            {
                TimerLabel.Foreground = (SolidColorBrush)Resources["TrTimerRedBrush"];
            }
        }

        /// <summary>
        /// Measured from questionStartUtc and floored at zero; a later call for the same index
        /// replaces the stored value.
        /// </summary>
        private void RecordElapsed()
        {
            double elapsed = (DateTime.UtcNow - questionStartUtc).TotalSeconds;
            elapsedSecondsByIndex[questionIndex] = Math.Max(0, elapsed);
        }

        private void FinishTest()
        {
            // The completion event is reported before StopTest, so it is sent on both a normal
            // finish and a timeout.
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("simulator_completed", new Dictionary<string, object?>
            {
                ["sim_type"] = "table_reading"
            });

            // StopTest runs before the event, so the host receives the results with the timer
            // stopped and the window unlocked.
            StopTest();
            TestCompleted?.Invoke(this, BuildCompletedTest());
        }

        private CompletedTestData BuildCompletedTest()
        {
            DateTime nowUtc = DateTime.UtcNow;
            // Wall time from test start to now, including the feedback delays.
            double timeUsed = (nowUtc - testStartUtc).TotalSeconds;

            // Sorted so the results follow question order.
            List<int> answeredIndexes = selectedAnswersByIndex.Keys.OrderBy(index => index).ToList();
            int answeredCount = answeredIndexes.Count;

            // The average covers answered questions only, e.g. 120 seconds with 8 answers gives
            // 15; with no answers it is 0 rather than a division by zero.
            var completedTest = new CompletedTestData
            {
                Subject = TestSubject.TableReading,
                QuestionsAnswered = answeredCount,
                DateTaken = nowUtc.ToLocalTime(),
                TimeUsed = Math.Max(0, timeUsed),
                AverageTimeToAnswerQuestions = answeredCount == 0 ? 0 : Math.Max(0, timeUsed) / answeredCount,
                IsTableReadingTest = true,
                IsReadingTest = true,
                SelectedSubjects = new List<string> { TestSubject.TableReading.ToString() }
            };

            int correctCount = 0;

            foreach (int index in answeredIndexes)
            {
                TableReadingQuestion question = questions[index];
                int selectedAnswerIndex = selectedAnswersByIndex[index];

                var options = question.AnswerOptions.Select(option => option.ToString()).ToList();
                // The id is built from the one-based index with at least two digits, so index 0 is
                // TR-01 and index 9 is TR-10.
                string hash = $"TR-{index + 1:D2}";

                // Every question is reported as Moderate, so every answer counts toward the
                // moderate totals below.
                var questionResult = new CompletedQuestionResult
                {
                    QuestionId = hash,
                    QuestionText = question.Prompt,
                    Answers = options,
                    CorrectAnswerIndex = question.CorrectAnswerIndex,
                    SelectedAnswerIndex = selectedAnswerIndex,
                    Difficulty = QuestionDifficulty.Moderate
                };

                completedTest.QuestionResults.Add(questionResult);

                // Correctness here comes from CompletedQuestionResult, not from the check made at
                // click time.
                if (questionResult.IsCorrect)
                {
                    correctCount++;
                    completedTest.CorrectlyAnsweredQuestionHashes.Add(hash);
                    completedTest.ModerateQuestionsCorrect += 1;
                }
                else
                {
                    completedTest.IncorrectlyAnsweredQuestionHashes.Add(hash);
                    completedTest.ModerateQuestionsIncorrect += 1;
                }

                // Falls back to 0 seconds when no time was recorded for an answered index.
                completedTest.QuestionAnswerTimes[hash] = elapsedSecondsByIndex.TryGetValue(index, out double elapsed)
                    ? elapsed
                    : 0;
            }

            completedTest.QuestionsCorrect = correctCount;

            return completedTest;
        }

        private void SetAnswersEnabled(bool enabled)
        {
            foreach (Button button in answerButtons)
            {
                button.IsEnabled = enabled;
            }
        }

        private void ResetAnswerVisuals()
        {
            foreach (Button button in answerButtons)
            {
                // ClearValue drops the locally set colour, so the button returns to the foreground
                // from its style.
                button.ClearValue(Control.ForegroundProperty);
            }
        }

        /// <summary>
        /// Only the Foreground changes; everything else about the button's look is left to its
        /// style.
        /// </summary>
        private static void SetAnswerState(Button button, SolidColorBrush brush)
        {
            button.Foreground = brush;
        }

        /// <summary>
        /// Returns early when already locked, so the saved original flags are not overwritten with
        /// the locked ones.
        /// </summary>
        private void LockWindowResize()
        {
            if (_windowResizeLocked)
                return;

            try
            {
                var window = App.CurrentWindow;
                if (window == null)
                    return;

                // The WinUI window handle is converted to an AppWindow, whose presenter holds the
                // resize and maximize settings.
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
                var appWindow = AppWindow.GetFromWindowId(windowId);

                // Only an OverlappedPresenter exposes these flags; with any other presenter
                // nothing is locked and the flag stays false.
                if (appWindow?.Presenter is OverlappedPresenter presenter)
                {
                    _appWindow = appWindow;
                    _windowPresenter = presenter;

                    _wasResizable = presenter.IsResizable;
                    _wasMaximizable = presenter.IsMaximizable;
                    _lockedWindowSize = appWindow.Size;

                    // Disable resize and maximize while test is active
                    presenter.IsResizable = false;
                    presenter.IsMaximizable = false;

                    // Changed is also watched, so any size change that still happens is undone.
                    appWindow.Changed += OnAppWindowChanged;
                    _windowResizeLocked = true;
                }
            }
            catch
            {
                // Ignore if unable to lock window (e.g. unsupported platform configurations)
            }
        }

        private void UnlockWindowResize()
        {
            // Does nothing when not locked, so StopTest can call it on every stop.
            if (!_windowResizeLocked)
                return;

            try
            {
                if (_appWindow != null)
                {
                    // Unsubscribing before the fields are cleared keeps OnAppWindowChanged from
                    // acting on a window that is no longer held.
                    _appWindow.Changed -= OnAppWindowChanged;
                }

                if (_windowPresenter != null)
                {
                    _windowPresenter.IsResizable = _wasResizable;
                    _windowPresenter.IsMaximizable = _wasMaximizable;
                    _windowPresenter = null;
                }

                _appWindow = null;
                _windowResizeLocked = false;
            }
            catch
            {
                // Ignore restoration failures
            }
        }

        private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
        {
            // Ignores events that arrive after unlocking.
            if (!_windowResizeLocked || _appWindow == null)
                return;

            try
            {
                if (args.DidSizeChange)
                {
                    // Only a real difference from the locked size triggers a restore, so the
                    // Changed event raised by the restore itself does not loop. The resize is
                    // queued on the dispatcher rather than run inside this handler.
                    var currentSize = sender.Size;
                    if (currentSize.Width != _lockedWindowSize.Width || currentSize.Height != _lockedWindowSize.Height)
                    {
                        // Window size changed; restore it to the locked size
                        this.DispatcherQueue.TryEnqueue(() =>
                        {
                            // The lock is checked again because the test may have ended before the
                            // queued resize runs.
                            if (_windowResizeLocked && _appWindow != null)
                            {
                                _appWindow.Resize(_lockedWindowSize);
                            }
                        });
                    }
                }
            }
            catch
            {
                // Ignore window size restoration failures
            }
        }
    }
}
