using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views;

public sealed partial class FlashcardView : UserControl
{
    public FlashcardViewModel ViewModel { get; private set; }
    private bool _isDraggingThumb;
    private double _initialPointerY;
    private double _initialThumbBottom;
    private readonly DispatcherTimer _textSizeAutoHideTimer = new DispatcherTimer();

    public FlashcardView()
    {
        ViewModel = new FlashcardViewModel(DatabaseService.Instance, 0, autoLoad: false);
        InitializeComponent();
        _textSizeAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
        _textSizeAutoHideTimer.Tick += OnTextSizeAutoHideTimerTick;
        
        // Hand the ViewModel to the child views
        FlashcardList.SetViewModel(ViewModel);
        FlashcardAddEdit.SetViewModel(ViewModel);
        
        // Initialize the slider once the view is loaded
        Loaded += OnLoaded;
        
        // Keep the slider in sync with text size changes
        ViewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(FlashcardViewModel.TextSizePercentage))
            {
                var dispatcherQueue = DispatcherQueue;
                // The update is queued on the dispatcher, so the slider is touched on the UI
                // thread even if the property changes elsewhere.
                dispatcherQueue.TryEnqueue(() =>
                {
                    // Update slider to match ViewModel value
                    if (SizeSlider != null)
                    {
                        // The handler is detached while the ViewModel value is copied back, so the
                        // change does not write the same value into the ViewModel again.
                        SizeSlider.ValueChanged -= OnSliderValueChanged;
                        SizeSlider.Value = ViewModel.TextSizePercentage;
                        SizeSlider.ValueChanged += OnSliderValueChanged;
                        UpdateSliderThumbPosition();
                        UpdateProgressBar();
                    }
                });
            }
        };
    }

    public void SetViewModel(FlashcardViewModel viewModel)
    {
        // A pending auto-hide tick must not fire against the new ViewModel, so the timer is
        // stopped and the slider hidden first.
        _textSizeAutoHideTimer.Stop();
        TextSizeSliderContainer.Visibility = Visibility.Collapsed;
        ViewModel = viewModel;
        FlashcardList.SetViewModel(viewModel);
        FlashcardAddEdit.SetViewModel(viewModel);
        // x:Bind does not follow a replaced ViewModel property on its own, so the compiled
        // bindings are refreshed here.
        Bindings.Update();
        
        // Sync slider with ViewModel value and update display
        var dispatcherQueue = DispatcherQueue;
        // Queued at high priority so the slider and font size follow the new ViewModel right after
        // the bindings refresh.
        dispatcherQueue.TryEnqueue(DispatcherQueuePriority.High, () =>
        {
            if (SizeSlider != null && ViewModel != null)
            {
                SizeSlider.ValueChanged -= OnSliderValueChanged;
                SizeSlider.Value = ViewModel.TextSizePercentage;
                SizeSlider.ValueChanged += OnSliderValueChanged;
                UpdateSliderThumbPosition();
                UpdateProgressBar();
                ApplyTextSizeToContent();
            }
        });
    }

    // Converts a flag to Visibility for x:Bind function bindings
    public Visibility ToVisibility(bool value)
    {
        return value ? Visibility.Visible : Visibility.Collapsed;
    }

    // Converts a flag to the inverse Visibility
    public Visibility ToInverseVisibility(bool value)
    {
        return value ? Visibility.Collapsed : Visibility.Visible;
    }

    // Method to convert text size percentage to display text
    public string GetTextSizeLabel(int textSizePercentage)
    {
        return $"{textSizePercentage}%";
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Initialize slider with current ViewModel value and update thumb position
        if (SizeSlider != null && ViewModel != null)
        {
            SizeSlider.ValueChanged -= OnSliderValueChanged;
            SizeSlider.Value = ViewModel.TextSizePercentage;
            SizeSlider.ValueChanged += OnSliderValueChanged;
            UpdateSliderThumbPosition();
            UpdateProgressBar();
            ApplyTextSizeToContent();
        }
    }

    /// <summary>
    /// The font size is set directly on the text blocks rather than bound, so every path that
    /// changes the percentage must call this.
    /// </summary>
    private void ApplyTextSizeToContent()
    {
        if (ViewModel == null) return;
        double size = ViewModel.CardTextFontSize;
        if (FlashcardFrontText != null) FlashcardFrontText.FontSize = size;
        if (FlashcardBackText != null) FlashcardBackText.FontSize = size;
    }

    private void OnFlashcardTapped(object sender, TappedRoutedEventArgs e)
    {
        ViewModel.ShowAnswerCommand.Execute(null);
    }

    private void OnTextSizeSliderButtonClick(object sender, RoutedEventArgs e)
    {
        // Toggle the text size slider
        var isSliderVisible = TextSizeSliderContainer.Visibility == Visibility.Visible;
        TextSizeSliderContainer.Visibility = isSliderVisible ? Visibility.Collapsed : Visibility.Visible;
        if (!isSliderVisible)
        {
            // Opening text size slider: sync slider with ViewModel and show it
            if (SizeSlider != null && ViewModel != null)
            {
                // Here the handler stays attached, so a differing value also flows back through
                // OnSliderValueChanged.
                SizeSlider.Value = ViewModel.TextSizePercentage;
            }
            UpdateSliderThumbPosition();
            UpdateProgressBar();
            StartTextSizeAutoHideTimer();
        }
        else
        {
            _textSizeAutoHideTimer.Stop();
        }
    }

    private void OnSliderValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Slider slider)
        {
            double currentValue = slider.Value;
            
            // Update the visual elements first (thumb and progress bar)
            UpdateSliderThumbPosition();
            UpdateProgressBar();
            
            // Update ViewModel TextSizePercentage in the 50-150 range
            if (ViewModel != null && Math.Abs(ViewModel.TextSizePercentage - (int)Math.Round(currentValue)) > 0)
            {
                ViewModel.TextSizePercentage = (int)Math.Round(currentValue);
                ApplyTextSizeToContent();
            }
            // Each change restarts the ten-second countdown while the slider is shown, so it hides
            // only after ten idle seconds.
            if (TextSizeSliderContainer.Visibility == Visibility.Visible)
            {
                StartTextSizeAutoHideTimer();
            }
        }
    }

    private void SliderThumb_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Grid thumb && SliderThumbContainer != null && SliderThumb != null)
        {
            thumb.CapturePointer(e.Pointer);
            _isDraggingThumb = true;
            // Positions are taken relative to the thumb's parent, because the thumb itself moves
            // during the drag and would give a shifting origin.
            _initialPointerY = e.GetCurrentPoint(thumb.Parent as UIElement).Position.Y;
            // The drag is measured from the margin at press time, so the thumb moves by the
            // pointer delta rather than snapping to the pointer.
            _initialThumbBottom = SliderThumbContainer.Margin.Bottom;
            // Visual feedback: highlight the thumb
            SliderThumb.Opacity = 0.9;
            e.Handled = true;
        }
    }

    private void SliderThumb_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_isDraggingThumb && sender is Grid thumb && SizeSlider != null && SliderThumbContainer != null)
        {
            var currentPosition = e.GetCurrentPoint(thumb.Parent as UIElement).Position;
            var deltaY = currentPosition.Y - _initialPointerY;
            
            // Inverted movement: move up = higher value, move down = lower value
            // Clamp the delta to stay within valid range
            var clampedDelta = Math.Clamp(_initialThumbBottom - deltaY, -20, 130);
            
            // Full range: from Margin="0,0,0,-20" (thumb bottom at -20px, which is below 0) to Margin="0,0,0,130" (thumb bottom at 130px)
            // Value range: 50 to 150 (text size percentage)
            // Total range: 150 pixels for 100 value points
            // Map the pixel range to value range: (value - 50) / 100 = (clampedDelta + 20) / 150
            // So: value = 50 + ((clampedDelta + 20) / 150) * 100
            var remappedValue = 50 + (((clampedDelta + 20.0) / 150.0) * 100.0);
            
            // Clamp the slider value between 50 and 150
            remappedValue = Math.Clamp(remappedValue, 50, 150);
            
            // Setting the hidden Slider raises OnSliderValueChanged, which repositions the thumb
            // and pushes the rounded value to the ViewModel.
            SizeSlider.Value = remappedValue;
            e.Handled = true;
        }
    }

    private void SliderThumb_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_isDraggingThumb)
        {
            _isDraggingThumb = false;
            (sender as UIElement)?.ReleasePointerCapture(e.Pointer);
            
            // Reset visual feedback
            if (SliderThumb != null)
            {
                SliderThumb.Opacity = 1.0;
            }
        }
        // The release is marked handled even when no drag was in progress.
        e.Handled = true;
    }

    private void SliderThumb_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_isDraggingThumb)
        {
            // Capture can be lost without a release, for example when another element takes it, so
            // the drag state is cleared here as well.
            _isDraggingThumb = false;
            // Reset visual feedback
            if (SliderThumb != null)
            {
                SliderThumb.Opacity = 1.0;
            }
        }
    }

    private void UpdateSliderThumbPosition()
    {
        if (SizeSlider == null || SliderThumbContainer == null) return;

        var sliderValue = SizeSlider.Value; // From 50 to 150
        var sliderHeight = 150.0; // Slider height in pixels

        // Map 50-150 linearly onto a bottom margin from -20 to 130
        double mappedBottom = Math.Clamp((sliderValue - 50) / 100.0, 0.0, 1.0) * sliderHeight - 20;
        
        // Update the thumb container position
        SliderThumbContainer.Margin = new Thickness(0, 0, 0, mappedBottom);
    }

    private void UpdateProgressBar()
    {
        if (ProgressBar == null || SizeSlider == null) return;
        
        var sliderValue = SizeSlider.Value; // From 50 to 150
        // The fill grows from the bottom: 100% gives a height of 75 with its top at 75 on the
        // 150px canvas.
        var normalized = Math.Clamp((sliderValue - 50) / 100.0, 0.0, 1.0); // 0 to 1
        
        // Calculate height based on max height of 150
        var height = normalized * 150.0;
        ProgressBar.Height = height;
        Canvas.SetTop(ProgressBar, 150 - height);
    }

    private void StartTextSizeAutoHideTimer()
    {
        // Stopping before starting restarts the full ten-second interval rather than keeping the
        // earlier one.
        _textSizeAutoHideTimer.Stop();
        _textSizeAutoHideTimer.Start();
    }

    private void OnTextSizeAutoHideTimerTick(object? sender, object e)
    {
        // Stopped on the first tick so the timer acts once, as a one-shot hide.
        _textSizeAutoHideTimer.Stop();
        TextSizeSliderContainer.Visibility = Visibility.Collapsed;
    }
}
