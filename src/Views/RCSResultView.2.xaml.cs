/*
 * Shows the outcome of an RCS run. LoadResult colours the lock-on, elapsed-time and, in Combo mode
 * only, target-bias cards green or red according to RCSScoreManager's pass checks, then places the
 * cards on a canvas. On Loaded, the control awaits one packaged image and builds non-clickable LSK
 * button rows along the top, left and right borders, then sets those rows' margins. Help hides the
 * result content and puts an RCSResultHelpView into a host-supplied overlay grid; the help view's
 * back event clears that overlay and restores the content. Done clicks and Enter, Space or Escape
 * all raise DoneRequested.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSResultView : UserControl
{
	/// <summary>
	/// The fixed design size sets how many LSK buttons fit on each border and where the right
	/// column starts.
	/// </summary>
	private const double FixedWidth = 1600;
	private const double FixedHeight = 1000;
	private const double BaseButtonSize = 55;
	private const double BorderOffsetDistance = 10;
	private const double ButtonSpacing = 65;
	private const double TopBorderHeight = 50;
	private const double LeftBorderWidth = 47;
	private const double RightBorderWidth = 47;
	/// <summary>
	/// The same two brushes mark pass and fail on both the lock-on card and the bias card.
	/// </summary>
	private static readonly SolidColorBrush GreenBrush = new(Color.FromArgb(255, 75, 241, 0));
	private static readonly SolidColorBrush RedBrush = new(Color.FromArgb(255, 201, 22, 0));

	/// <summary>
	/// The host owns this grid; help opens only while it is collapsed, and closing help clears
	/// every child in it.
	/// </summary>
	private readonly Grid overlayContainer;
	private readonly List<Button> topLSKButtonsList = new();
	private readonly List<Button> leftLSKButtonsList = new();
	private readonly List<Button> rightLSKButtonsList = new();
	/// <summary>
	/// This is kept so the BackRequested handler can be detached when help closes.
	/// </summary>
	private RCSResultHelpView? helpView;

	public RCSResultView(Grid overlayContainer)
	{
		InitializeComponent();
		this.overlayContainer = overlayContainer;

		// The image must finish loading before the rows are laid out. Focus comes last so that key
		// presses reach OnKeyDown.
		Loaded += async (_, _) =>
		{
			await SetupBorderButtonsAsync();
			SetupFixedLayout();
			Focus(FocusState.Programmatic);
		};
	}

	public event EventHandler? DoneRequested;

	public void LoadResult(RCSGameData result)
	{
		bool didPass = RCSScoreManager.DidPass(result.TrainingMode, result.TimeOnTGTPercentageInteger);
		SolidColorBrush resultBrush = didPass ? GreenBrush : RedBrush;

		LockedOnBorder.BorderBrush = resultBrush;
		LockedOnLabel.Foreground = resultBrush;
		// For example, 73 in Combo mode gives "Locked ON", "73% of", "the time", "(COMBO)" on four
		// lines.
		LockedOnLabel.Text = $"Locked ON\n{result.TimeOnTGTPercentageInteger}% of\nthe time\n({result.TrainingMode.ToString().ToUpperInvariant()})";
		ElapsedTimeLabel.Text = "ELAPSED\nTIME\n" + FormatTime(result.TimeUsed);

		bool showBias = result.TrainingMode == RCTrainingMode.Combo;
		BiasPanel.Visibility = showBias ? Visibility.Visible : Visibility.Collapsed;
		if (showBias)
		{
			bool biasPassed = RCSScoreManager.TargetBiasDidPass(
				result.TargetBiasDifference,
				result.TargetBiasMain,
				result.TargetBiasRudder);
			SolidColorBrush biasBrush = biasPassed ? GreenBrush : RedBrush;
			BiasPanel.BorderBrush = biasBrush;
			BiasTitleLabel.Foreground = biasBrush;
			BiasHorizontalLine.Stroke = biasBrush;
			BiasVerticalLine.Stroke = biasBrush;
			BiasRudderTitleLabel.Foreground = biasBrush;
			BiasRudderLabel.Foreground = biasBrush;
			BiasMainTitleLabel.Foreground = biasBrush;
			BiasMainLabel.Foreground = biasBrush;
			// Missing bias values are displayed as 0%.
			BiasRudderLabel.Text = $"{result.TargetBiasRudder ?? 0}%";
			BiasMainLabel.Text = $"{result.TargetBiasMain ?? 0}%";
		}

		AdjustCardPositions(result.TrainingMode);
	}

	private void AdjustCardPositions(RCTrainingMode trainingMode)
	{
		// In Combo mode, three cards sit at fixed offsets. In other modes the bias panel is
		// collapsed, so only two cards are centred.
		if (trainingMode == RCTrainingMode.Combo)
		{
			Canvas.SetLeft(LockedOnBorder, 0);
			Canvas.SetLeft(BiasPanel, 530);
			Canvas.SetLeft(ElapsedTimeBorder, 1100);
		}
		else
		{
			const double leftWidth = 650;
			const double centerWidth = 350;
			// gap = (1400 - 650) / 3 = 250, so LockedOn sits at 250 and ElapsedTime at 250 + 350 +
			// 250 = 850.
			double gap = (1400 - leftWidth) / 3;
			Canvas.SetLeft(LockedOnBorder, gap);
			Canvas.SetLeft(ElapsedTimeBorder, gap + centerWidth + gap);
		}
	}

	private async Task SetupBorderButtonsAsync()
	{
		// Both the item controls and the tracking lists are emptied first, so a repeated Loaded
		// does not duplicate buttons.
		TopLSKButtons.Items.Clear();
		LeftLSKButtons.Items.Clear();
		RightLSKButtons.Items.Clear();
		topLSKButtonsList.Clear();
		leftLSKButtonsList.Clear();
		rightLSKButtonsList.Clear();

		var imageSource = await SpecialAssetLoader.LoadPackagedImageAsync(
			"ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

		double topAvailable = FixedWidth - 114;
		// Adding one spacing allows for the last button having no gap: (1486 + 65) / 120 = 12.9,
		// which gives 12 buttons. Math.Max keeps at least one.
		int topCount = Math.Max(1, (int)((topAvailable + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));
		for (int i = 0; i < topCount; i++)
		{
			// Only the last button has no trailing margin, so the row spans 12 × 55 + 11 × 65 =
			// 1375.
			double rightMargin = i < topCount - 1 ? ButtonSpacing : 0;
			Button button = new Button
			{
				Style = (Style)Resources["MFDLSKButtonStyle"],
				Margin = new Thickness(0, 0, rightMargin, 0),
				IsHitTestVisible = false,
				RenderTransform = new RotateTransform { Angle = -90, CenterX = 27.5, CenterY = 27.5 }
			};
			SetButtonImageSource(button, imageSource);
			topLSKButtonsList.Add(button);
			TopLSKButtons.Items.Add(button);
		}

		double sideAvailable = FixedHeight - 70;
		// (930 + 65) / 120 = 8.29, which gives 8 buttons on each side.
		int sideCount = Math.Max(1, (int)((sideAvailable + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));

		for (int i = 0; i < sideCount; i++)
		{
			double bottomMargin = i < sideCount - 1 ? ButtonSpacing : 0;
			Button button = new Button
			{
				Style = (Style)Resources["MFDLSKButtonStyle"],
				Margin = new Thickness(0, 0, 0, bottomMargin),
				IsHitTestVisible = false,
				RenderTransform = new RotateTransform { Angle = 180, CenterX = 27.5, CenterY = 27.5 }
			};
			SetButtonImageSource(button, imageSource);
			leftLSKButtonsList.Add(button);
			LeftLSKButtons.Items.Add(button);
		}

		// Right-column buttons keep the image's unrotated orientation.
		for (int i = 0; i < sideCount; i++)
		{
			double bottomMargin = i < sideCount - 1 ? ButtonSpacing : 0;
			Button button = new Button
			{
				Style = (Style)Resources["MFDLSKButtonStyle"],
				Margin = new Thickness(0, 0, 0, bottomMargin),
				IsHitTestVisible = false
			};
			SetButtonImageSource(button, imageSource);
			rightLSKButtonsList.Add(button);
			RightLSKButtons.Items.Add(button);
		}
	}

	private static void SetButtonImageSource(Button? button, ImageSource? imageSource)
	{
		// A null image source leaves the button's template image as it was.
		if (button == null || imageSource == null)
		{
			return;
		}

		// Applying the template first makes the templated Image exist in the visual tree before
		// the search runs.
		button.ApplyTemplate();
		var image = FindVisualChild<Image>(button);
		if (image != null)
		{
			image.Source = imageSource;
		}
	}

	/// <summary>
	/// This does a depth-first pre-order search: each child is tested, then its subtree is searched
	/// before the next sibling. The first match wins, or null if there is none.
	/// </summary>
	private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
	{
		if (parent == null)
		{
			return null;
		}

		int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
		for (int i = 0; i < count; i++)
		{
			DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
			if (child is T match)
			{
				return match;
			}

			T? nested = FindVisualChild<T>(child);
			if (nested != null)
			{
				return nested;
			}
		}

		return null;
	}

	private void SetupFixedLayout()
	{
		double topMarginAdjustment = -15;
		TopLSKButtons.Margin = new Thickness(57, topMarginAdjustment, 0, 0);

		double sideMarginAdjustment = 60;
		LeftLSKButtons.Margin = new Thickness(-18, sideMarginAdjustment, 0, 0);
		// The right column's left margin is 1600 - 47 + 10 = 1563.
		RightLSKButtons.Margin = new Thickness(FixedWidth - RightBorderWidth + BorderOffsetDistance, sideMarginAdjustment, 0, 0);
	}

	private void OnDoneClick(object sender, RoutedEventArgs e)
	{
		DoneRequested?.Invoke(this, EventArgs.Empty);
	}

	private void OnHelpClick(object sender, RoutedEventArgs e)
	{
		// A visible overlay means help is already open, so further clicks are ignored.
		if (overlayContainer.Visibility == Visibility.Visible)
		{
			return;
		}

		HideResultElements();

		helpView = new RCSResultHelpView();
		helpView.BackRequested += OnHelpBackRequested;
		// Any leftover overlay content is removed so only the new help view shows.
		overlayContainer.Children.Clear();
		overlayContainer.Children.Add(helpView);
		overlayContainer.Visibility = Visibility.Visible;
	}

	private void OnHelpBackRequested(object? sender, EventArgs e)
	{
		CloseHelpView();
	}

	private void HideResultElements()
	{
		DoneButton.Visibility = Visibility.Collapsed;
		HelpButton.Visibility = Visibility.Collapsed;
		ResultsContent.Visibility = Visibility.Collapsed;
	}

	private void ShowResultElements()
	{
		DoneButton.Visibility = Visibility.Visible;
		HelpButton.Visibility = Visibility.Visible;
		ResultsContent.Visibility = Visibility.Visible;
	}

	private void CloseHelpView()
	{
		if (helpView != null)
		{
			// The handler is detached so the discarded help view can no longer call back into this
			// control.
			helpView.BackRequested -= OnHelpBackRequested;
		}

		overlayContainer.Visibility = Visibility.Collapsed;
		overlayContainer.Children.Clear();
		ShowResultElements();
		// Focus returns here so the Enter, Space and Escape shortcuts work again after the overlay
		// closes.
		Focus(FocusState.Programmatic);
	}

	private void OnKeyDown(object sender, KeyRoutedEventArgs e)
	{
		switch (e.Key)
		{
			case VirtualKey.Enter:
			case VirtualKey.Space:
			case VirtualKey.Escape:
				DoneRequested?.Invoke(this, EventArgs.Empty);
				break;
		}
	}

	private static string FormatTime(int seconds)
	{
		// Negative input shows 00:00. Minutes are not capped: 125 gives "02:05" and 3700 gives
		// "61:40".
		int clampedSeconds = Math.Max(0, seconds);
		int minutes = clampedSeconds / 60;
		int remaining = clampedSeconds % 60;
		return $"{minutes:00}:{remaining:00}";
	}
}
