/*
 * Shows one completed special test as a WinUI card. Setting TestData or UseResultReviewLane runs
 * UpdateDisplay, which fills the read-only display properties: title, formatted date, score,
 * reaction time, border brushes, which stat layout is visible, and the width cap. It then calls
 * Bindings.Update so the compiled bindings pick up the new values. A null TestData resets
 * everything through SetDefaults.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Views
{
	public sealed partial class SpecialTestCard : UserControl
	{
		/// <summary>
		/// A correct/answered ratio at or above this turns the score border green, so 9 of 10
		/// (0.90) is green and 8 of 10 (0.80) is red.
		/// </summary>
		private const double RatioGreenThreshold = 0.90;
		/// <summary>
		/// An average answer time strictly above this is red, so exactly 9.0 stays green.
		/// </summary>
		private const double ReactionTimeRedThreshold = 9.0;

		public static readonly DependencyProperty TestDataProperty =
			DependencyProperty.Register(
				nameof(TestData),
				typeof(CompletedTestData),
				typeof(SpecialTestCard),
				new PropertyMetadata(default(CompletedTestData), OnTestDataChanged));

		public CompletedTestData? TestData
		{
			get => (CompletedTestData?)GetValue(TestDataProperty);
			set => SetValue(TestDataProperty, value);
		}

		public string TestTitle { get; private set; } = string.Empty;
		public string DateTakenText { get; private set; } = string.Empty;
		public int QuestionsCorrect { get; private set; }
		public int QuestionsAnswered { get; private set; }
		public string ReactionTimeValue { get; private set; } = string.Empty;

		public SolidColorBrush RatioBorderBrush { get; private set; } = new();
		public SolidColorBrush ReactionTimeBorderBrush { get; private set; } = new();
		public Visibility TwoStatBoxVisibility { get; private set; } = Visibility.Visible;
		public Visibility OneStatBoxVisibility { get; private set; } = Visibility.Collapsed;
		public double CardMaxWidth { get; private set; } = 430;

		/// <summary>
		/// On the full-run results screen the card fills its lane instead of keeping its fixed width.
		/// </summary>
		public bool UseResultReviewLane
		{
			get => useResultReviewLane;
			set
			{
				// Re-running UpdateDisplay applies the width change at once; with no TestData,
				// SetDefaults still caps the width at 430.
				useResultReviewLane = value;
				UpdateDisplay();
			}
		}

		private bool useResultReviewLane;

		public SpecialTestCard()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Runs on every new TestData value, including null, and recomputes the whole card.
		/// </summary>
		private static void OnTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is SpecialTestCard uc)
			{
				uc.UpdateDisplay();
			}
		}

		private void UpdateDisplay()
		{
			if (TestData is null)
			{
				SetDefaults();
				Bindings?.Update();
				return;
			}

			TestTitle = TestData.TestTitle;
			// A fixed en-US culture keeps month names and the AM/PM marker the same whatever the
			// system locale is.
			DateTakenText = TestData.DateTaken.ToString(
				"MMM d, yyyy 'at' h:mm tt",
				CultureInfo.GetCultureInfo("en-US"));

			QuestionsAnswered = TestData.QuestionsAnswered;
			QuestionsCorrect = TestData.QuestionsCorrect;

			// When nothing was answered, the ratio is 0 instead of a division by zero, which gives
			// a red border.
			double ratio = QuestionsAnswered > 0
				? (double)QuestionsCorrect / QuestionsAnswered
				: 0.0;

			RatioBorderBrush = ratio >= RatioGreenThreshold
				? GreenBrush()
				: RedBrush();

			double reactionTime = TestData.AverageTimeToAnswerQuestions;
			// Zero, negative or infinite averages count as missing, so they show "NA" with a red
			// border.
			bool hasReactionTime = !(reactionTime <= 0 || double.IsInfinity(reactionTime));

			ReactionTimeValue = hasReactionTime
				? reactionTime.ToString("0.00")
				: "NA";

			ReactionTimeBorderBrush = !hasReactionTime || reactionTime > ReactionTimeRedThreshold
				? RedBrush()
				: GreenBrush();

			// Instrument Comprehension uses a single stat box instead of two and a narrower 420
			// width cap.
			bool isInstrumentComprehension = TestData.Subject == TestSubject.InstrumentComprehension;
			TwoStatBoxVisibility = isInstrumentComprehension ? Visibility.Collapsed : Visibility.Visible;
			OneStatBoxVisibility = isInstrumentComprehension ? Visibility.Visible : Visibility.Collapsed;
			// The review lane lifts the cap entirely with infinite width, whatever the subject.
			CardMaxWidth = useResultReviewLane ? double.PositiveInfinity : isInstrumentComprehension ? 420 : 430;

			Bindings?.Update();
		}

		private void SetDefaults()
		{
			TestTitle = string.Empty;
			DateTakenText = string.Empty;
			QuestionsCorrect = 0;
			QuestionsAnswered = 0;
			ReactionTimeValue = string.Empty;
			RatioBorderBrush = RedBrush();
			ReactionTimeBorderBrush = RedBrush();
			TwoStatBoxVisibility = Visibility.Visible;
			OneStatBoxVisibility = Visibility.Collapsed;
			CardMaxWidth = 430;
		}

		/// <summary>
		/// Both brushes are looked up in the application-level resources on each call, so those
		/// keys must be defined there.
		/// </summary>
		private static SolidColorBrush GreenBrush() =>
			(SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

		private static SolidColorBrush RedBrush() =>
			(SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];
	}
}
