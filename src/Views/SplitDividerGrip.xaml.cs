/*
 * Turns a press-and-drag on a vertical divider into horizontal positions for its owner. Pressing
 * captures the pointer and starts a drag. Each move then reports the pointer's X relative to the
 * parent element. Releasing or losing capture ends the drag and raises DragCompleted. The
 * isDragging flag is shared by all handlers and decides which events count, and visual states
 * switch between PointerOver and Normal.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRTUIElement = Microsoft.UI.Xaml.UIElement;

namespace AFOQTTBASPrep.Views;

public sealed partial class SplitDividerGrip : UserControl
{
    /// <summary>
    /// True from a press until release or capture loss; moves, exits and capture loss are ignored
    /// while it is false.
    /// </summary>
    private bool isDragging;

    /// <summary>
    /// Carries the pointer's X in the parent's coordinate space, not the grip's own.
    /// </summary>
    public event EventHandler<double>? DragPositionChanged;
    public event EventHandler? DragCompleted;

    public SplitDividerGrip()
    {
        InitializeComponent();
        // WinUI 3 does not expose Cursor on FrameworkElement/Control; use ProtectedCursor.
        ProtectedCursor = Microsoft.UI.Input.InputCursor.CreateFromCoreCursor(
            new Windows.UI.Core.CoreCursor(Windows.UI.Core.CoreCursorType.SizeWestEast, 0));
    }

    protected override void OnPointerEntered(PointerRoutedEventArgs e)
    {
        base.OnPointerEntered(e);
        VisualStateManager.GoToState(this, "PointerOver", true);
    }

    protected override void OnPointerExited(PointerRoutedEventArgs e)
    {
        base.OnPointerExited(e);
        if (!isDragging)
        {
            VisualStateManager.GoToState(this, "Normal", true);
        }
    }

    protected override void OnPointerPressed(PointerRoutedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Capture keeps moves arriving after the pointer leaves the narrow grip during a fast
        // drag.
        CapturePointer(e.Pointer);
        isDragging = true;
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerRoutedEventArgs e)
    {
        base.OnPointerMoved(e);
        // With no UIElement parent there is no reference frame for X, so the move is ignored.
        if (!isDragging || Parent is not WinRTUIElement parent)
        {
            return;
        }

        var point = e.GetCurrentPoint(parent);
        DragPositionChanged?.Invoke(this, point.Position.X);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerRoutedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!isDragging)
        {
            return;
        }

        // Cleared before releasing capture so that a capture-lost event raised by the release
        // returns early and DragCompleted fires once.
        isDragging = false;
        ReleasePointerCapture(e.Pointer);
        DragCompleted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>
    /// Ends a drag that was interrupted without a release, for example by another element taking
    /// capture, and resets the visual state.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerRoutedEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (!isDragging)
        {
            return;
        }

        isDragging = false;
        VisualStateManager.GoToState(this, "Normal", true);
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }
}
