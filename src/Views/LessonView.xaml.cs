/*
 * Renders a lesson's markup into one RichTextBlock through MarkupParser and drives a custom
 * vertical text-size control whose thumb and fill bar follow a Slider's value. The text size is
 * shared with other views through TextSizeSliderSyncService. The view reads the shared size and
 * subscribes on Loaded, and unsubscribes on Unloaded. Its own changes are broadcast with itself as
 * sender, so its handler skips the echo. Width changes and size changes first try in-place updates
 * (image resizing, text rescaling) and rebuild the content when those throw. A new lesson, from
 * SetLesson or the view model's CurrentLesson notification, re-renders and scrolls back to the
 * top.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml.Documents;

namespace AFOQTTBASPrep.Views;

public partial class LessonView : UserControl
{
    public LessonViewModel ViewModel { get; } = new();
    /// <summary>
    /// Set on pointer press and cleared on release or capture loss; pointer moves are ignored while
    /// it is false.
    /// </summary>
    private bool isDraggingThumb = false;
    /// <summary>
    /// Pointer Y and thumb bottom margin captured at press, so each move is computed as an offset
    /// from the drag's start rather than from the previous move.
    /// </summary>
    private double initialPointerY;
    private double initialThumbBottom;
    /// <summary>
    /// Collapses the text-size popup after 10 seconds without interaction; each slider change
    /// restarts it.
    /// </summary>
    private readonly DispatcherTimer textSizeAutoHideTimer = new DispatcherTimer();
    /// <summary>
    /// Whole-number percentage (rounded in the slider handler) applied as a scale to the 21.0 base
    /// font size.
    /// </summary>
    private double currentTextSizePercentage = 100.0; // Default 100%
    /// <summary>
    /// The markup last rendered; also stored in the RichTextBlock's Tag.
    /// </summary>
    private string currentLessonMarkupText = string.Empty;
    private static readonly SolidColorBrush PrimaryTextBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 23, 25, 35)); // #171923

    public LessonView()
    {
        this.InitializeComponent();
        this.ViewModel.PropertyChanged += this.OnViewModelPropertyChanged;
        textSizeAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
        textSizeAutoHideTimer.Tick += OnTextSizeAutoHideTimerTick;
    }

    private void OnLessonContentViewLoaded(object sender, RoutedEventArgs e)
    {
        // Clears the parser's cached content width so image sizes are recomputed for the width the
        // view has now.
        AFOQTTBASPrep.Services.MarkupParser.InvalidateContentWidthCache();
        currentTextSizePercentage = TextSizeSliderSyncService.Instance.ConnectedTextSize;
        if (TextSizeSlider != null)
        {
            // Detaching the handler while setting Value keeps this programmatic change from being
            // rebroadcast to the sync service.
            TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
            TextSizeSlider.Value = currentTextSizePercentage;
            TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
        }
        UpdateSliderThumbPosition();
        UpdateProgressBar();
        this.ApplyTextSizeToContent();
        TextSizeSliderSyncService.Instance.TextSizeChanged += OnLessonTextSizeChanged;
    }
    private void OnLessonContentViewUnloaded(object sender, RoutedEventArgs e)
    {
        // The sync service is a shared instance, so leaving the handler attached would keep
        // calling into this view after it is unloaded.
        TextSizeSliderSyncService.Instance.TextSizeChanged -= OnLessonTextSizeChanged;
    }
    private void OnLessonTextSizeChanged(object? sender, double newSize)
    {
        // Ignore if WE sent it
        if (sender == this) return;

        currentTextSizePercentage = newSize;
        if (TextSizeSlider != null)
        {
            // Update SILENTLY
            TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
            TextSizeSlider.Value = currentTextSizePercentage;
            TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
        }
        UpdateSliderThumbPosition();
        UpdateProgressBar();
        this.ApplyTextSizeToContent();
    }

    private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width changes above 1 pixel trigger a refresh, since image widths depend on content
        // width; height-only changes are ignored.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
        {
            this.RefreshContentForResize();
        }
    }

    public void SetLesson(SyllabusTrack track, SyllabusLesson lesson)
    {
        this.ViewModel.SetLesson(track, lesson);
        // The review button appears only when the lesson has at least one review question.
        this.ReviewButton.Visibility = lesson.ReviewQuestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        this.RenderContent();
        this.ResetScrollView();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LessonViewModel.CurrentLesson))
        {
            this.RenderContent();
            this.ResetScrollView();
        }
    }

    private void ResetScrollView()
    {
        // Vertical offset 0 with animation disabled jumps straight to the top; the null arguments
        // leave horizontal offset and zoom unchanged.
        this.ContentScrollViewer?.ChangeView(null, 0, null, true);
    }

    private void RenderContent()
    {
        this.ContentPanel.Children.Clear();
        this.currentLessonMarkupText = this.ViewModel.CurrentLesson?.LessonText ?? string.Empty;
        if (string.IsNullOrWhiteSpace(this.currentLessonMarkupText))
        {
            // Blank or missing lesson text is replaced by a placeholder, so the parser always gets
            // some markup.
            this.currentLessonMarkupText = "<left>Lesson content coming soon.</left>";
        }

        var richTextBlock = new RichTextBlock
        {
            Foreground = PrimaryTextBrush, // Black text for primary content
            Margin = new Thickness(0, 0, 0, 12),
            IsTextSelectionEnabled = false,
            Tag = this.currentLessonMarkupText
        };

        // The font scale is the percentage divided by 100, for example 120% gives 1.2 applied to
        // the 21.0 base size.
        AFOQTTBASPrep.Services.MarkupParser.PopulateRichTextBlock(
            richTextBlock,
            this.currentLessonMarkupText,
            21.0,
            "Times New Roman",
            this.currentTextSizePercentage / 100.0);
      
      this.ContentPanel.Children.Add(richTextBlock);
    }

    public void RefreshContentForResize()
    {
        try
        {
            // Resizing existing images is tried first. If it throws, the whole content is rebuilt
            // from currentLessonMarkupText.
            AFOQTTBASPrep.Services.MarkupParser.InvalidateContentWidthCache();
            AdjustImageSizesInPlace();
        }
        catch (Exception)
        {
            AFOQTTBASPrep.Services.MarkupParser.InvalidateContentWidthCache();
            this.RenderContent();
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
      if (App.CurrentWindow is MainWindow mainWindow)
      {
        mainWindow.NavigateBackToLessonList();
      }
    }

    private async void OnReportButtonClick(object sender, RoutedEventArgs e)
    {
        if (this.ViewModel.CurrentLesson == null)
        {
            return;
        }

        try
        {
            // Uses the lesson's own title and falls back to the view model's title when that is
            // blank.
            var title = string.IsNullOrWhiteSpace(this.ViewModel.CurrentLesson.Title)
                ? this.ViewModel.CurrentLessonTitle
                : this.ViewModel.CurrentLesson.Title;
            await Feedback.ReportSheetPresenter.ShowLessonAsync(
                this.ViewModel.CurrentLesson.LessonId,
                title,
                this.XamlRoot);
        }
        catch (Exception)
        {
        }
    }

    private void OnReviewButtonClick(object sender, RoutedEventArgs e)
    {
      if (!(App.CurrentWindow is MainWindow mainWindow))
      {
        return;
      }

      // Both track and lesson are needed to open the review, so navigation silently does nothing
      // without either.
      if (this.ViewModel.CurrentTrack == null || this.ViewModel.CurrentLesson == null)
      {
        return;
      }

      mainWindow.NavigateToLessonReview(this.ViewModel.CurrentTrack, this.ViewModel.CurrentLesson);
    }

    private void OnTextSizeButtonClick(object sender, RoutedEventArgs e)
    {
        bool isVisible = TextSizeSliderContainer.Visibility == Visibility.Visible;
        TextSizeSliderContainer.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
        if (!isVisible)
        {
            // Re-syncs the slider on opening. Because currentTextSizePercentage is already whole,
            // the handler's rounding check finds no difference and nothing is reapplied or
            // broadcast.
            if (TextSizeSlider != null) TextSizeSlider.Value = currentTextSizePercentage;
            UpdateSliderThumbPosition();
            UpdateProgressBar();
            StartTextSizeAutoHideTimer();
        }
        else
        {
            textSizeAutoHideTimer.Stop();
        }
    }

    private void OnTextSizeSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!(sender is Slider slider)) return;
        double value = slider.Value;
        UpdateSliderThumbPosition();
        UpdateProgressBar();
        // Only whole-number changes take effect. Moving from 100 to 100.4 rounds to 100 and is
        // ignored, while 100.6 rounds to 101, rescales the content and broadcasts 101 with this
        // view as sender.
        if (Math.Abs(currentTextSizePercentage - Math.Round(value)) > 0)
        {
            currentTextSizePercentage = Math.Round(value);
            this.ApplyTextSizeToContent();
            // SYNC BROADCAST
            TextSizeSliderSyncService.Instance.UpdateTextSize(currentTextSizePercentage, this);
        }
        // Any change while the popup is open restarts the full 10-second countdown.
        if (TextSizeSliderContainer.Visibility == Visibility.Visible) StartTextSizeAutoHideTimer();
    }

    private void SliderThumb_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!(sender is Grid thumbGrid) || SliderThumbContainer == null || SliderThumb == null) return;
        // Capture keeps move and release events coming to the thumb even when the pointer leaves
        // it.
        thumbGrid.CapturePointer(e.Pointer);
        isDraggingThumb = true;
        // Measured against the thumb's parent, whose position does not change with the thumb's
        // margin, so deltas stay consistent during the drag.
        initialPointerY = e.GetCurrentPoint(thumbGrid.Parent as UIElement).Position.Y;
        initialThumbBottom = SliderThumbContainer.Margin.Bottom;
        SliderThumb.Opacity = 0.9;
        e.Handled = true;
    }

    private void SliderThumb_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!isDraggingThumb || !(sender is Grid thumbGrid) || TextSizeSlider == null || SliderThumbContainer == null) return;
        double currentY = e.GetCurrentPoint(thumbGrid.Parent as UIElement).Position.Y;
        double deltaY = currentY - initialPointerY;
        // Pointer Y grows downward while the bottom margin grows upward, so the delta is
        // subtracted.
        double newBottom = initialThumbBottom - deltaY;
        // The bottom margin range of -20 to 130 (150 pixels) maps linearly to 50 to 150 percent.
        // For example, bottom 55 gives (55 + 20) / 150 = 0.5, which is 100%.
        double clampedBottom = Math.Clamp(newBottom, -20, 130);
        double normalizedValue = (clampedBottom + 20) / 150;
        double newValue = 50 + (normalizedValue * 100);
        newValue = Math.Clamp(newValue, 50, 150);
        // Setting Value raises OnTextSizeSliderValueChanged, which repositions the thumb and
        // applies and broadcasts the size.
        TextSizeSlider.Value = newValue;
        e.Handled = true;
    }

    private void SliderThumb_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (isDraggingThumb)
        {
            isDraggingThumb = false;
            (sender as UIElement)?.ReleasePointerCapture(e.Pointer);
            if (SliderThumb != null) SliderThumb.Opacity = 1.0;
        }
        e.Handled = true;
    }

    private void SliderThumb_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Losing capture ends the drag like a release and restores the thumb's opacity, but has no
        // capture to release.
        if (isDraggingThumb)
        {
            isDraggingThumb = false;
            if (SliderThumb != null) SliderThumb.Opacity = 1.0;
        }
    }

    private void UpdateSliderThumbPosition()
    {
        if (TextSizeSlider == null || SliderThumbContainer == null) return;
        double normalizedValue = (TextSizeSlider.Value - 50) / 100.0;
        // Inverse of the drag mapping: value 100 gives 0.5 × 150 − 20 = 55 as the bottom margin,
        // and 150 gives 130.
        double bottom = -20 + (normalizedValue * 150);
        SliderThumbContainer.Margin = new Thickness(0, 0, 0, bottom);
    }

    private void UpdateProgressBar()
    {
        if (ProgressBar == null || TextSizeSlider == null) return;
        double normalizedValue = (TextSizeSlider.Value - 50) / 100.0;
        // The bar grows up from the bottom of a 150-pixel track. Value 100 gives height 75 placed
        // at top 75, and value 150 fills it from top 0.
        double height = normalizedValue * 150;
        ProgressBar.Height = height;
        Canvas.SetTop(ProgressBar, 150 - height);
    }

    private void StartTextSizeAutoHideTimer()
    {
        // Stopping before starting makes the countdown begin again from the full interval instead
        // of continuing.
        textSizeAutoHideTimer.Stop();
        textSizeAutoHideTimer.Start();
    }

    private void OnTextSizeAutoHideTimerTick(object sender, object e)
    {
        // Stopped so the timer does not keep firing on an already hidden popup.
        textSizeAutoHideTimer.Stop();
        TextSizeSliderContainer.Visibility = Visibility.Collapsed;
    }

    private void ApplyTextSizeToContent()
    {
        double textScale = currentTextSizePercentage / 100.0;
        try
        {
            foreach (var child in ContentPanel.Children)
            {
                if (child is RichTextBlock rtb)
                {
                    // Rescales the existing inlines instead of parsing the markup again; if that
                    // throws, RenderContent rebuilds at the current percentage.
                    AFOQTTBASPrep.Services.MarkupParser.RescaleRichTextBlockInPlace(rtb, textScale, 21.0);
                }
            }
        }
        catch (Exception)
        {
          this.RenderContent();
        }
    }

    private void AdjustImageSizesInPlace()
    {
      if (this.ContentPanel == null) return;

      // Read from the parser's cache, which the callers invalidate first.
      double contentWidth = AFOQTTBASPrep.Services.MarkupParser.GetCurrentContentWidthForImages();

      foreach (var child in this.ContentPanel.Children)
      {
        if (child is RichTextBlock rtb)
        {
          foreach (var block in rtb.Blocks)
          {
            if (block is Paragraph p)
            {
              foreach (var inline in p.Inlines)
              {
                if (inline is InlineUIContainer container)
                {
                  foreach (var image in FindImageDescendants(container.Child))
                  {
                    // Images whose Tag exposes a WidthRatio keep that fraction of the content
                    // width; other images are only capped to it.
                    double? ratio = TryGetWidthRatio(image.Tag);
                    if (ratio.HasValue)
                    {
                      image.MaxWidth = contentWidth;
                      // With content width 800, ratio 0.5 gives 400, while ratio 1.0 gives
                      // min(800, 798) = 798, two pixels short of the full width.
                      double desiredWidth = Math.Min(contentWidth * ratio.Value, Math.Max(0, contentWidth - 2));
                      // Width differences of 1 pixel or less are left as they are.
                      if (Math.Abs(image.Width - desiredWidth) > 1) image.Width = desiredWidth;
                    }
                    else
                    {
                      image.MaxWidth = contentWidth;
                      if (image.Width > contentWidth) image.Width = contentWidth;
                    }
                  }
                }
              }
            }
          }
        }
      }
    }

    private static IEnumerable<Microsoft.UI.Xaml.Controls.Image> FindImageDescendants(DependencyObject root)
    {
      // The root itself is checked before its children, so images are yielded depth-first,
      // starting with the root.
      if (root is Microsoft.UI.Xaml.Controls.Image image) yield return image;
      int count = VisualTreeHelper.GetChildrenCount(root);
      for (int i = 0; i < count; i++)
      {
        var child = VisualTreeHelper.GetChild(root, i);
        foreach (var img in FindImageDescendants(child)) yield return img;
      }
    }

    private static double? TryGetWidthRatio(object? tagObj)
    {
      if (tagObj == null) return null;
      try
      {
        // Reads WidthRatio by reflection from any tag type. Only a double or float value counts,
        // and any other value, a missing property or an exception gives null.
        var prop = tagObj.GetType().GetProperty("WidthRatio");
        if (prop != null)
        {
          var value = prop.GetValue(tagObj);
          if (value is double d) return d;
          if (value is float f) return (double)f;
        }
      }
      catch { }
      return null;
    }
}
