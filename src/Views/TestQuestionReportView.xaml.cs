/*
 * Lets the user report a problem with a completed test question and sends the report through
 * FeedbackManager. SetQuestion must run first: it stores the question, builds a tag-stripped
 * preview and resets the form. Tapping an option records the choice, which then drives two things:
 * the highlighted border and whether Send is shown. Send submits the report and raises
 * NavigateBackRequested on success, or re-enables itself and shows an error dialog on failure.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using System;

namespace AFOQTTBASPrep.Views;

public sealed partial class TestQuestionReportView : UserControl
{
	/// <summary>
	/// NoneSelected is the state after SetQuestion, with no border highlighted and Send collapsed.
	/// </summary>
	private enum ReportOption
	{
		AnswerIncorrect,
		AnswerExplanationMismatch,
		Other,
		NoneSelected
	}

	private CompletedQuestionResult? currentQuestion;
	private ReportOption selectedOption = ReportOption.NoneSelected;

	/// <summary>
	/// Background for the chosen option's border; every other option border gets the white brush.
	/// </summary>
	private readonly SolidColorBrush selectedColor = new(Windows.UI.Color.FromArgb(255, 152, 251, 152));
	private readonly SolidColorBrush unselectedColor = new(Colors.White);

	public event EventHandler? NavigateBackRequested;

	public string QuestionPreview { get; private set; } = string.Empty;

	public TestQuestionReportView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Resets the option and description left over from any earlier question, then refreshes
	/// visuals so Send starts collapsed. QuestionText must be non-null, or CleanMarkupText throws.
	/// </summary>
	public void SetQuestion(CompletedQuestionResult question)
	{
		currentQuestion = question;
		QuestionPreview = CleanMarkupText(question.QuestionText);
		selectedOption = ReportOption.NoneSelected;
		DescriptionTextBox.Text = string.Empty;
		UpdateOptionVisualStates();
		UpdateSendButtonVisibility();
	}

	private void OnBackClick(object sender, RoutedEventArgs e)
	{
		NavigateBackRequested?.Invoke(this, EventArgs.Empty);
	}

	private void OnOption1Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
	{
		SelectOption(ReportOption.AnswerIncorrect);
	}

	private void OnOption2Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
	{
		SelectOption(ReportOption.AnswerExplanationMismatch);
	}

	private void OnOption3Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
	{
		SelectOption(ReportOption.Other);
	}

	private void SelectOption(ReportOption option)
	{
		selectedOption = option;
		UpdateOptionVisualStates();
		UpdateSendButtonVisibility();
	}

	private void UpdateOptionVisualStates()
	{
		// Every border is reset first so a previously chosen option does not stay highlighted;
		// NoneSelected leaves all three white.
		Option1Border.Background = unselectedColor;
		Option2Border.Background = unselectedColor;
		Option3Border.Background = unselectedColor;

		switch (selectedOption)
		{
			case ReportOption.AnswerIncorrect:
				Option1Border.Background = selectedColor;
				break;
			case ReportOption.AnswerExplanationMismatch:
				Option2Border.Background = selectedColor;
				break;
			case ReportOption.Other:
				Option3Border.Background = selectedColor;
				break;
		}
	}

	private void UpdateSendButtonVisibility()
	{
		// The first two options enable Send at once, while Other needs a non-whitespace
		// description: "  " keeps Send collapsed, "typo" shows it.
		bool visible = selectedOption switch
		{
			ReportOption.AnswerIncorrect => true,
			ReportOption.AnswerExplanationMismatch => true,
			ReportOption.Other => !string.IsNullOrWhiteSpace(DescriptionTextBox.Text),
			_ => false
		};

		SendButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
	}

	private void OnDescriptionTextChanged(object sender, TextChangedEventArgs e)
	{
		// Only Other depends on the description text, so typing under any other option needs no
		// recheck.
		if (selectedOption == ReportOption.Other)
		{
			UpdateSendButtonVisibility();
		}
	}

	private async void OnSendClick(object sender, RoutedEventArgs e)
	{
		// Without a question from SetQuestion there is nothing to report.
		if (currentQuestion == null) return;

		var category = MapToIssueCategory(selectedOption);
		var description = DescriptionTextBox.Text?.Trim() ?? string.Empty;

		// Disabled during the await to block repeat submissions.
		SendButton.IsEnabled = false;

		bool success;
		try
		{
			// An exception here is treated the same as a false result.
			success = await FeedbackManager.Instance.SubmitTestQuestionFeedbackAsync(
				question: currentQuestion,
				category: category,
				description: description,
				userEmail: FeedbackManager.ResolveSubmitterEmail(),
				userName: string.Empty);
		}
		catch (Exception)
		{
			success = false;
		}

		if (success)
		{
			NavigateBackRequested?.Invoke(this, EventArgs.Empty);
		}
		else
		{
			// On failure the button is re-enabled so the user can retry with the same option and
			// text.
			SendButton.IsEnabled = true;
			await ShowErrorDialog("Failed to submit your report. Please try again.");
		}
	}

	/// <summary>
	/// NoneSelected maps to Other, though Send is hidden in that state.
	/// </summary>
	private static FeedbackManager.IssueCategory MapToIssueCategory(ReportOption option)
	{
		switch (option)
		{
			case ReportOption.AnswerIncorrect:
				return FeedbackManager.IssueCategory.IncorrectAnswer;
			case ReportOption.AnswerExplanationMismatch:
				return FeedbackManager.IssueCategory.ExplanationMismatch;
			default:
				return FeedbackManager.IssueCategory.Other;
		}
	}

	private async System.Threading.Tasks.Task ShowErrorDialog(string message)
	{
		try
		{
			var dialog = new ContentDialog
			{
				Title = "Error",
				Content = message,
				PrimaryButtonText = "OK",
				XamlRoot = this.XamlRoot
			};
			await dialog.ShowAsync();
		}
		catch (Exception)
		{
			// XamlRoot may not be ready yet; silently fail
		}
	}

	private static string GetIssueType(ReportOption option)
	{
		switch (option)
		{
			case ReportOption.AnswerIncorrect:
				return "answer_incorrect";
			case ReportOption.AnswerExplanationMismatch:
				return "answer_explanation_mismatch";
			case ReportOption.Other:
				return "other";
			default:
				return "none";
		}
	}

	private static string CleanMarkupText(string value)
	{
		// Removes only these four tag pairs, ignoring case, then trims: "<B>Which</b> is " becomes
		// "Which is"; any other tag stays as typed.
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
}
