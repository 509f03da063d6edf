/*
 * Runs a tracking session view: once loaded, it lays out the lighted border buttons, creates and
 * starts the engine with the settings, and hooks its state, completion and controller-loss events.
 * Key events pass through ProcessKeyState, which maps the arrows, A and D to engine key names and
 * sends each press or release once. In Mouse mode, a drag on the playfield becomes an engine
 * velocity. Each StateChanged copies engine.State onto the target, pointer, rudder and timer
 * elements. Unloaded releases held input while the engine still exists, then Stop unhooks and
 * disposes it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSGameView : UserControl
{
    private const double FixedWidth = 1600;
    private const double FixedHeight = 1000;

    // Button positioning constants
    private const double BaseButtonSize = 55;
    private const double BorderOffsetDistance = 10; // Distance from inner edge of border to button edge
    private const double ButtonSpacing = 65; // Space between buttons
    private const double TopBorderHeight = 50; // Initial fixed height of top border
    private const double LeftBorderWidth = 47; // Initial fixed width of left border
    private const double RightBorderWidth = 47; // Initial fixed width of right border

    // Joystick layout constants
    private const double JoystickBaseRadius = 50;
    /// <summary>
    /// This is half the base radius. The handle's center can move out to the base radius of 50, so
    /// at full deflection the handle's edge sits 75 from the center, half its width past the base.
    /// </summary>
    private const double JoystickHandleRadius = 25;

    /// <summary>
    /// These timer brushes are static, so each state update assigns an existing brush instead of
    /// creating one. OnEngineStateChanged picks one from the remaining seconds.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TimerGreenBrush =
        new(Windows.UI.Color.FromArgb(255, 75, 241, 0));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TimerOrangeBrush =
        new(Windows.UI.Color.FromArgb(255, 236, 140, 11));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TimerRedBrush =
        new(Windows.UI.Color.FromArgb(255, 247, 49, 49));
    /// <summary>
    /// TargetRedBrush and LockedBrush swap on the main target's stroke and the rudder target's
    /// fill, according to the engine's LockedOn flag.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TargetRedBrush =
        new(Windows.UI.Color.FromArgb(204, 201, 22, 0));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush LockedBrush =
        new(Windows.UI.Color.FromArgb(205, 230, 194, 39));

    /// <summary>
    /// Passed to the engine on load. Its ControllerType decides whether playfield pointer events
    /// steer.
    /// </summary>
    private readonly RCSGameSettings settings;
    /// <summary>
    /// These lists mirror the buttons added to the three items controls, so each border's buttons
    /// can be reached as Button instances. SetupBorderButtonsAsync clears and refills both.
    /// </summary>
    private readonly List<Button> topLSKButtonsList = new();
    private readonly List<Button> leftLSKButtonsList = new();
    private readonly List<Button> rightLSKButtonsList = new();
    /// <summary>
    /// Indexed by VirtualKey value, it holds the last state sent to the engine for each game key.
    /// Auto-repeated key-downs, or one event arriving by two routes, reach the engine only once.
    /// </summary>
    private readonly bool[] keyStates = new bool[256];
    /// <summary>
    /// Null before OnLoaded and after Stop. Every use checks for null first.
    /// </summary>
    private RCSGameEngine? engine;
    /// <summary>
    /// Set only after engine.Start and never cleared. Pointer moves and disconnection notices are
    /// ignored until it is set.
    /// </summary>
    private bool started;
    private bool isMouseButtonDown;
    /// <summary>
    /// The playfield point where the current drag began. It is both the joystick center and the
    /// origin for drag offsets, and it is null when no drag is in progress.
    /// </summary>
    private Point? mouseDragStart;

    // Mouse drag cross-window resiliency
    private Window? parentWindow;
    /// <summary>
    /// The window content element that carries the fallback key handlers. It is kept so they can be
    /// detached on unload.
    /// </summary>
    private FrameworkElement? windowContentRoot;

    // Virtual joystick indicator
    private Canvas? virtualJoystickContainer;
    private Ellipse? joystickBase;
    private Ellipse? joystickHandle;
    private bool isVirtualJoystickActive;

    // Mouse velocity smoothing
    private Point smoothedMouseVelocity;
    /// <summary>
    /// Full-deflection speed as a share of playfield width: a 1600-wide playfield gives 0.36 × 1600
    /// = 576.
    /// </summary>
    private const double MouseVelocityRatio = 0.36;
    private const double MouseVelocitySmoothing = 0.35; // EMA factor: lower = smoother

    /// <summary>
    /// Only stores the settings and hooks Loaded and Unloaded. The engine is created later in
    /// OnLoaded, once the named XAML elements are in the visual tree.
    /// </summary>
    public RCSGameView(RCSGameSettings settings)
    {
        InitializeComponent();
        this.settings = settings;
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;
    }

    public event EventHandler? NavigateBackRequested;
    public event EventHandler<RCSGameData>? SessionCompleted;

    /// <summary>
    /// The three engine events are unhooked before Dispose, so no engine callback reaches this view
    /// afterwards. Clearing the field makes later calls return at once and turns
    /// OnEngineStateChanged into a no-op. On a normal exit it runs from OnBackClick and again from
    /// OnUnloaded.
    /// </summary>
    public void Stop()
    {
        if (engine == null) return;
        engine.StateChanged -= OnEngineStateChanged;
        engine.SessionCompleted -= OnEngineSessionCompleted;
        engine.ControllerDisconnectionDetected -= OnControllerDisconnectionDetected;
        engine.Dispose();
        engine = null;
    }

    /// <summary>
    /// Setup runs in order: pointer image, fixed border layout, border buttons, then engine
    /// creation and start. started is set only after Start. Activation is unhooked from any earlier
    /// window before App.CurrentWindow is hooked, so a repeated Loaded leaves one subscription.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await SetPackagedImageAsync(MainPointerImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");
        SetupFixedLayout();
        await SetupBorderButtonsAsync();
        ConfigureBounds();

        // Create and start engine
        engine = new RCSGameEngine(settings);
        engine.StateChanged += OnEngineStateChanged;
        engine.SessionCompleted += OnEngineSessionCompleted;
        engine.ControllerDisconnectionDetected += OnControllerDisconnectionDetected;
        engine.Start();
        started = true;
        // Programmatic focus lets the control receive key events as soon as the session begins.
        Focus(FocusState.Programmatic);

        // Window-level keyboard capture for resiliency
        AttachWindowKeyboardFallback();

        if (parentWindow != null)
        {
            parentWindow.Activated -= OnWindowActivated;
        }

        parentWindow = App.CurrentWindow;
        if (parentWindow != null)
        {
            parentWindow.Activated += OnWindowActivated;
        }
    }

    /// <summary>
    /// Loads the image through SpecialAssetLoader. If that yields null or throws, a BitmapImage
    /// built straight from the ms-appx URI is used instead. A null target or a blank URI returns
    /// without any change.
    /// </summary>
    private static async Task SetPackagedImageAsync(Image? target, string msAppxUri)
    {
        if (target is null || string.IsNullOrWhiteSpace(msAppxUri))
        {
            return;
        }

        try
        {
            var loadedImage = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
            target.Source = loadedImage ?? new BitmapImage(new Uri(msAppxUri));
        }
        catch (Exception)
        {
            // Fallback to direct URI if loader fails
            target.Source = new BitmapImage(new Uri(msAppxUri));
        }
    }

    /// <summary>
    /// Clearing both the items controls and the lists first keeps the two in step, and lets a
    /// repeated call start from empty rather than add duplicates.
    /// </summary>
    private async Task SetupBorderButtonsAsync()
    {
        TopLSKButtons.Items.Clear();
        LeftLSKButtons.Items.Clear();
        RightLSKButtons.Items.Clear();
        topLSKButtonsList.Clear();
        leftLSKButtonsList.Clear();
        rightLSKButtonsList.Clear();

        // Load the image once to share across all buttons
        var buttonImageSource = await SpecialAssetLoader.LoadPackagedImageAsync(
            "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

        // Top border: starts directly after left corner
        const double topBorderLength = 1486;
        const double buttonWithSpacing = BaseButtonSize + ButtonSpacing;
        // n buttons of 55 with 65 between them take 120n − 65. Solving 120n − 65 ≤ 1486 gives n =
        // floor(1551 / 120) = 12, spanning 1375. Math.Max keeps at least one button on a border
        // shorter than a button.
        var topButtonCount = Math.Max(1, (int)((topBorderLength + ButtonSpacing) / buttonWithSpacing));

        for (var i = 0; i < topButtonCount; i++)
        {
            // The last button gets no trailing margin, so the row ends at a button edge and
            // matches the 120n − 65 width used in the count.
            var isLast = i == topButtonCount - 1;
            var marginRight = isLast ? 0 : ButtonSpacing;

            // Each button is rotated -90 degrees about its own center (27.5, 27.5), so the image
            // turns in place inside its 55-pixel box. A RenderTransform does not change layout
            // size.
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Width = BaseButtonSize,
                Height = BaseButtonSize,
                Margin = new Thickness(0, 0, marginRight, 0),
                RenderTransform = new RotateTransform
                {
                    Angle = -90,
                    CenterX = BaseButtonSize / 2,
                    CenterY = BaseButtonSize / 2
                }
            };

            SetButtonImageSource(button, buttonImageSource);
            topLSKButtonsList.Add(button);
            TopLSKButtons.Items.Add(button);
        }

        // Left border: below the top-left corner gap
        const double leftBorderLength = 930;
        // The side borders use the same fit: floor((930 + 65) / 120) = floor(8.29) = 8 buttons,
        // spanning 8 × 55 + 7 × 65 = 895.
        var leftButtonCount = Math.Max(1, (int)((leftBorderLength + ButtonSpacing) / buttonWithSpacing));

        for (var i = 0; i < leftButtonCount; i++)
        {
            var isLast = i == leftButtonCount - 1;
            var marginBottom = isLast ? 0 : ButtonSpacing;

            // Left buttons rotate 180 degrees about their center. Spacing is a bottom margin
            // because this row runs vertically.
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Width = BaseButtonSize,
                Height = BaseButtonSize,
                Margin = new Thickness(0, 0, 0, marginBottom),
                RenderTransform = new RotateTransform
                {
                    Angle = 180,
                    CenterX = BaseButtonSize / 2,
                    CenterY = BaseButtonSize / 2
                }
            };

            SetButtonImageSource(button, buttonImageSource);
            leftLSKButtonsList.Add(button);
            LeftLSKButtons.Items.Add(button);
        }

        // Right border: below the top-right corner gap
        var rightButtonCount = leftButtonCount;

        // The right border reuses the left count so both side rows line up. These buttons have no
        // transform, so the image shows as drawn.
        for (var i = 0; i < rightButtonCount; i++)
        {
            var isLast = i == rightButtonCount - 1;
            var marginBottom = isLast ? 0 : ButtonSpacing;

            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Width = BaseButtonSize,
                Height = BaseButtonSize,
                Margin = new Thickness(0, 0, 0, marginBottom)
            };

            SetButtonImageSource(button, buttonImageSource);
            rightLSKButtonsList.Add(button);
            RightLSKButtons.Items.Add(button);
        }
    }

    // Apply the button template and then set the image source
    private static void SetButtonImageSource(Button button, ImageSource? imageSource)
    {
        // A null button, or a null source when the loader returned nothing, leaves the button as
        // its style draws it.
        if (button == null || imageSource == null) return;

        // Apply the template so its Image part exists
        button.ApplyTemplate();

        // Try to find the Image control directly
        var image = FindVisualChild<Image>(button);
        // If the template holds no Image, the button stays unchanged.
        if (image != null)
        {
            image.Source = imageSource;
        }
    }

    // Find a child control of a specific type in the visual tree
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search: each child is tested before its descendants, so with several Image
        // parts the earliest in tree order wins. Returns null when no match exists.
        if (parent == null) return null;

        var childrenCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);

        for (var i = 0; i < childrenCount; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);

            if (child is T typedChild)
            {
                return typedChild;
            }

            var result = FindVisualChild<T>(child);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Sizes the borders and places the button rows in layout pixels. The top border is inset 46 on
    /// each side, and each side border's inner part starts 47 down. Negative margins push the top
    /// and left rows outward past their hosts' edges.
    /// </summary>
    private void SetupFixedLayout()
    {
        TopBorder.Height = 50;
        TopBorder.Margin = new Thickness(46, 0, 46, 0);

        LeftBorder.Width = 47;
        LeftBorderInner.Margin = new Thickness(0, 47, 0, 0);

        RightBorder.Width = 47;
        RightBorderInner.Margin = new Thickness(0, 47, 0, 0);

        // Position buttons along borders with corner clearance
        var topMargin = -15.0;
        // The top row starts 57 in and 15 above its host. The side rows start 60 down, and the
        // right row is placed 1563 from the left edge, not aligned to the right.
        TopLSKButtons.Margin = new Thickness(57, topMargin, 0, 0);

        var leftMargin = -18.0;
        var leftButtonTop = 60.0;
        LeftLSKButtons.Margin = new Thickness(leftMargin, leftButtonTop, 0, 0);

        var rightMargin = 1563.0;
        RightLSKButtons.Margin = new Thickness(rightMargin, leftButtonTop, 0, 0);
    }

    /// <summary>
    /// Teardown order matters here. ReleaseAllKeys and StopMouseDrag report releases to the engine,
    /// so they run before Stop disposes and nulls it. Window activation is unhooked so a
    /// deactivation after unload no longer reaches this view.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        PreviewKeyDown -= OnPreviewKeyDown;
        PreviewKeyUp -= OnPreviewKeyUp;
        PointerPressed -= OnAnyPointerPressed;
        DetachWindowKeyboardFallback();
        ReleaseAllKeys();
        StopMouseDrag();

        if (parentWindow != null)
        {
            parentWindow.Activated -= OnWindowActivated;
            parentWindow = null;
        }

        Stop();
    }

    /// <summary>
    /// On deactivation, key-up and pointer-release events for anything held may not arrive, so keys
    /// and the drag are released here and the engine drops them. Any other activation state
    /// refocuses the control so keys reach it again.
    /// </summary>
    private void OnWindowActivated(object? sender, WindowActivatedEventArgs e)
    {
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            ReleaseAllKeys();
            StopMouseDrag();
            return;
        }

        // When window reactivates, ensure UserControl has focus
        Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Hooks preview key events on the window's root content, so game keys are seen even when focus
    /// sits on another element in the window. Unhooking first makes repeated calls leave a single
    /// subscription. Nothing is hooked when the content is not a FrameworkElement.
    /// </summary>
    private void AttachWindowKeyboardFallback()
    {
        try
        {
            if (App.CurrentWindow?.Content is not FrameworkElement rootElement)
                return;

            windowContentRoot = rootElement;

            // Use Preview* events on window root for resilient capture
            windowContentRoot.PreviewKeyDown -= OnWindowPreviewKeyDown;
            windowContentRoot.PreviewKeyUp -= OnWindowPreviewKeyUp;

            windowContentRoot.PreviewKeyDown += OnWindowPreviewKeyDown;
            windowContentRoot.PreviewKeyUp += OnWindowPreviewKeyUp;
        }
        catch
        {
            // Window resolution is best-effort; UserControl-level focus remains primary
        }
    }

    /// <summary>
    /// Unhooks from the stored root and clears it, so a second call returns at once.
    /// </summary>
    private void DetachWindowKeyboardFallback()
    {
        if (windowContentRoot == null) return;

        windowContentRoot.PreviewKeyDown -= OnWindowPreviewKeyDown;
        windowContentRoot.PreviewKeyUp -= OnWindowPreviewKeyUp;
        windowContentRoot = null;
    }

    /// <summary>
    /// Forwards to the control's own preview handler, so both routes share the keyStates debounce
    /// and Handled marking.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        OnPreviewKeyDown(sender, e);
    }

    private void OnWindowPreviewKeyUp(object sender, KeyRoutedEventArgs e)
    {
        OnPreviewKeyUp(sender, e);
    }

    private void OnAnyPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Return keyboard focus to the UserControl whenever the user clicks anywhere on the screen
        Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Builds a fresh canvas holding the base and handle, centered on the press point, and adds it
    /// to the playfield. A press while one is active returns early, so only one exists. With hit
    /// testing off, pointer input falls through to the playfield. Example: a press at (300, 200)
    /// puts the base's top-left corner at (250, 150) and the handle's at (275, 175).
    /// </summary>
    private void CreateVirtualJoystick(Point position)
    {
        if (isVirtualJoystickActive) return;

        // Create canvas container for joystick elements
        virtualJoystickContainer = new Canvas
        {
            IsHitTestVisible = false
        };

        // Base circle (fixed position)
        joystickBase = new Ellipse
        {
            Width = JoystickBaseRadius * 2,
            Height = JoystickBaseRadius * 2,
            Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(128, 128, 128, 128)),
            Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 64, 64, 64)),
            StrokeThickness = 2,
            IsHitTestVisible = false
        };

        // Handle circle (moves with mouse)
        joystickHandle = new Ellipse
        {
            Width = JoystickHandleRadius * 2,
            Height = JoystickHandleRadius * 2,
            Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(204, 80, 80, 80)),
            IsHitTestVisible = false
        };

        // Position base at click location (centered)
        Canvas.SetLeft(joystickBase, position.X - JoystickBaseRadius);
        Canvas.SetTop(joystickBase, position.Y - JoystickBaseRadius);

        // Position handle at click location (centered)
        Canvas.SetLeft(joystickHandle, position.X - JoystickHandleRadius);
        Canvas.SetTop(joystickHandle, position.Y - JoystickHandleRadius);

        // Add elements to container
        virtualJoystickContainer.Children.Add(joystickBase);
        virtualJoystickContainer.Children.Add(joystickHandle);

        // Set high Z-index to appear above main pointer
        Canvas.SetZIndex(virtualJoystickContainer, 1000);

        // Add container to playfield canvas
        PlayfieldCanvas.Children.Add(virtualJoystickContainer);

        isVirtualJoystickActive = true;
    }

    /// <summary>
    /// Moves the handle center along the drag direction, clamped to the base radius. Example: start
    /// (300, 200), pointer (400, 200); the distance of 100 clamps to 50, so the center is at (350,
    /// 200) and the left edge at 325. A zero offset gives angle 0 and distance 0, which leaves the
    /// handle centered.
    /// </summary>
    private void UpdateVirtualJoystickHandle(Point currentPosition, Point startPosition)
    {
        if (!isVirtualJoystickActive || joystickHandle == null) return;

        var deltaX = currentPosition.X - startPosition.X;
        var deltaY = currentPosition.Y - startPosition.Y;
        var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        var angle = Math.Atan2(deltaY, deltaX);

        // Constrain handle to base circle boundary
        var constrainedDistance = Math.Min(distance, JoystickBaseRadius);

        // Calculate handle position constrained to base circle
        var handleX = startPosition.X + Math.Cos(angle) * constrainedDistance - JoystickHandleRadius;
        var handleY = startPosition.Y + Math.Sin(angle) * constrainedDistance - JoystickHandleRadius;

        Canvas.SetLeft(joystickHandle, handleX);
        Canvas.SetTop(joystickHandle, handleY);
    }

    /// <summary>
    /// Removes the container together with both ellipses and clears every reference, so the next
    /// press builds a new joystick. It does nothing when none exists.
    /// </summary>
    private void RemoveVirtualJoystick()
    {
        if (!isVirtualJoystickActive || virtualJoystickContainer == null) return;

        PlayfieldCanvas.Children.Remove(virtualJoystickContainer);

        virtualJoystickContainer = null;
        joystickBase = null;
        joystickHandle = null;
        isVirtualJoystickActive = false;
    }

    /// <summary>
    /// Relays the engine's result with this view as the sender.
    /// </summary>
    private void OnEngineSessionCompleted(object? sender, RCSGameData result)
    {
        SessionCompleted?.Invoke(this, result);
    }

    /// <summary>
    /// Copies engine positions onto the canvas elements, swaps the target brushes on lock and
    /// updates the timer. Timer colour is red at 30 seconds or less, orange from 31 to 59 and green
    /// at 60 or more; at 45 seconds the label reads 00:45 in orange.
    /// </summary>
    private void OnEngineStateChanged(object? sender, EventArgs e)
    {
        if (engine == null) return;

        var state = engine.State;
        Canvas.SetLeft(MainTargetEllipse, state.MainTarget.X);
        Canvas.SetTop(MainTargetEllipse, state.MainTarget.Y);
        Canvas.SetLeft(MainPointerImage, state.MainPointer.X);
        Canvas.SetTop(MainPointerImage, state.MainPointer.Y);

        Canvas.SetLeft(RudderTargetRectangle, state.RudderTargetX);
        Canvas.SetLeft(RudderPointerBorder, state.RudderPointerX);

        MainTargetEllipse.Stroke = state.LockedOn ? LockedBrush : TargetRedBrush;
        RudderTargetRectangle.Fill = state.LockedOn ? LockedBrush : TargetRedBrush;

        SessionTimerLabel.Text = FormatTime(state.RemainingSeconds);
        SessionTimerLabel.Foreground = state.RemainingSeconds <= 30
            ? TimerRedBrush
            : state.RemainingSeconds < 60
                ? TimerOrangeBrush
                : TimerGreenBrush;
    }

    /// <summary>
    /// Work is queued on the control's DispatcherQueue, so the overlay and focus changes run on the
    /// UI thread. Without a dispatcher the notice is dropped.
    /// </summary>
    private void OnControllerDisconnectionDetected(object? sender, EventArgs e)
    {
        var dispatcher = DispatcherQueue;
        if (dispatcher == null)
        {
            return;
        }

        dispatcher.TryEnqueue(() =>
        {
            // Notices arriving before start, and repeats while the overlay is already up, are
            // ignored, so the engine is paused and focus moved only once.
            if (!started || ControllerDisconnectionOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            engine?.Pause();
            ControllerDisconnectionOverlay.Visibility = Visibility.Visible;
            // Focus moves to the return button, so keyboard activation acts on it.
            ReturnToMenuButton.Focus(FocusState.Programmatic);
        });
    }

    private void OnBoundsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ConfigureBounds();
    }

    /// <summary>
    /// The sizes reach the engine only once it exists and all three measurements are positive.
    /// Before layout ActualWidth is 0, so the call is skipped; OnBoundsSizeChanged sends them again
    /// on each resize.
    /// </summary>
    private void ConfigureBounds()
    {
        if (engine == null) return;

        if (PlayfieldCanvas.ActualWidth <= 0 ||
            PlayfieldCanvas.ActualHeight <= 0 ||
            RudderCanvas.ActualWidth <= 0)
        {
            return;
        }

        engine.ConfigureBounds(
            PlayfieldCanvas.ActualWidth,
            PlayfieldCanvas.ActualHeight,
            RudderCanvas.ActualWidth);
    }

    /// <summary>
    /// Stop runs before NavigateBackRequested. Because it unhooks SessionCompleted, an unfinished
    /// session raises no completion from this view.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        Stop();
        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnReturnToMenuClick(object sender, RoutedEventArgs e)
    {
        Stop();
        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        ProcessKeyState(e.Key, true);
    }

    private void OnKeyUp(object sender, KeyRoutedEventArgs e)
    {
        ProcessKeyState(e.Key, false);
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (ProcessKeyState(e.Key, true))
            e.Handled = true;
    }

    private void OnPreviewKeyUp(object sender, KeyRoutedEventArgs e)
    {
        if (ProcessKeyState(e.Key, false))
            e.Handled = true;
    }

    /// <summary>
    /// Returns whether the key belongs to the game; the preview handlers use this to mark the event
    /// handled. Escape on key-down navigates back. For mapped keys, holding Left sends one press
    /// however many repeats arrive, and only the first release after it sends false. Unmapped keys
    /// return false and pass on.
    /// </summary>
    private bool ProcessKeyState(VirtualKey key, bool isPressed)
    {
        if (key == VirtualKey.Escape && isPressed)
        {
            OnBackClick(this, new RoutedEventArgs());
            return true;
        }

        var engineKey = ToEngineKey(key);
        if (string.IsNullOrEmpty(engineKey))
            return false;

        // The range check protects the array index. A mapped key outside 0 to 255 would still
        // reach the engine, only without debounce.
        int vk = (int)key;
        if (vk >= 0 && vk < keyStates.Length)
        {
            if (keyStates[vk] == isPressed)
                return true; // debounce repeated key-down/up
            keyStates[vk] = isPressed;
        }

        engine?.SetKeyState(engineKey, isPressed);
        return true;
    }

    /// <summary>
    /// Goes through ProcessKeyState, so only keys marked pressed in keyStates reach the engine as
    /// releases. Keys already up stop at the debounce.
    /// </summary>
    private void ReleaseAllKeys()
    {
        ProcessKeyState(VirtualKey.Up, false);
        ProcessKeyState(VirtualKey.Down, false);
        ProcessKeyState(VirtualKey.Left, false);
        ProcessKeyState(VirtualKey.Right, false);
        ProcessKeyState(VirtualKey.A, false);
        ProcessKeyState(VirtualKey.D, false);
    }

    /// <summary>
    /// Only in Mouse mode. It records the drag origin, zeroes the smoothed velocity so a new drag
    /// does not inherit the last one, and shows the joystick. Capturing the pointer keeps moves and
    /// the release arriving after the cursor leaves the canvas.
    /// </summary>
    private void OnPlayfieldPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (settings.ControllerType == RCSControllerType.Mouse)
        {
            isMouseButtonDown = true;
            var position = e.GetCurrentPoint(PlayfieldCanvas).Position;
            mouseDragStart = position;
            smoothedMouseVelocity = default;
            CreateVirtualJoystick(position);
            PlayfieldCanvas.CapturePointer(e.Pointer);
            Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Release ends the drag and frees the capture. Focus returns to the control so keys keep
    /// working after a click.
    /// </summary>
    private void OnPlayfieldPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (settings.ControllerType == RCSControllerType.Mouse)
        {
            StopMouseDrag();
            PlayfieldCanvas.ReleasePointerCapture(e.Pointer);
            Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Cancel and capture loss also end the drag, so the engine's velocity is reset when the system
    /// takes the pointer away.
    /// </summary>
    private void OnPlayfieldPointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        if (settings.ControllerType != RCSControllerType.Mouse)
            return;

        StopMouseDrag();
        PlayfieldCanvas.ReleasePointerCapture(e.Pointer);
        Focus(FocusState.Programmatic);
    }

    private void OnPlayfieldPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (settings.ControllerType != RCSControllerType.Mouse)
            return;

        StopMouseDrag();
        Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Turns the offset from the drag start into a velocity. Direction comes from the offset, and
    /// the magnitude scales by offset / 50, capped at 1. Y is negated, so dragging up, where screen
    /// Y falls, gives positive Y. Example with a 1600-wide playfield: dragging 25 to the right
    /// gives raw (0.5 × 576, 0) = (288, 0).
    /// </summary>
    private void OnPlayfieldPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!started) return;
        if (settings.ControllerType != RCSControllerType.Mouse || !isMouseButtonDown || mouseDragStart is null)
            return;

        var current = e.GetCurrentPoint(PlayfieldCanvas).Position;
        var start = mouseDragStart.Value;

        // Update virtual joystick handle position
        UpdateVirtualJoystickHandle(current, start);

        // Calculate directional normalized drag (bounded by joystick base)
        var deltaX = current.X - start.X;
        var deltaY = current.Y - start.Y;
        var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        var angle = Math.Atan2(deltaY, deltaX);

        // Constrain to base circle boundary
        var constrainedDistance = Math.Min(distance, 50.0);

        // The top speed scales with the current playfield width, so the same drag covers the same
        // share of the field at any size.
        var maxCanvasVelocity = MouseVelocityRatio * PlayfieldCanvas.ActualWidth;
        var rawVelocity = new Point(
            Math.Cos(angle) * (constrainedDistance / 50.0) * maxCanvasVelocity,
            -Math.Sin(angle) * (constrainedDistance / 50.0) * maxCanvasVelocity);

        // Apply exponential moving average for smoothness
        smoothedMouseVelocity = new Point(
            smoothedMouseVelocity.X + (rawVelocity.X - smoothedMouseVelocity.X) * MouseVelocitySmoothing,
            smoothedMouseVelocity.Y + (rawVelocity.Y - smoothedMouseVelocity.Y) * MouseVelocitySmoothing);

        // Each move closes 35% of the gap to the raw value. From 0 toward 288, successive moves
        // give 100.8, then 166.32, then about 208.9, so the engine reaches the target over several
        // events.
        engine?.SetMouseVelocity(smoothedMouseVelocity);
    }

    /// <summary>
    /// Returns early when no drag state is set. The joystick flag is checked too, so a leftover
    /// joystick is still removed. Velocity is zeroed both here and in the engine.
    /// </summary>
    private void StopMouseDrag()
    {
        if (!isMouseButtonDown && !isVirtualJoystickActive && mouseDragStart == null)
            return;

        isMouseButtonDown = false;
        mouseDragStart = null;
        smoothedMouseVelocity = default;
        engine?.ResetMouseVelocity();
        RemoveVirtualJoystick();
    }

    /// <summary>
    /// Maps the six game keys to engine names. Any other key gives an empty string, which callers
    /// treat as not a game key.
    /// </summary>
    private static string ToEngineKey(VirtualKey key)
    {
        return key switch
        {
            VirtualKey.Up => "Up",
            VirtualKey.Down => "Down",
            VirtualKey.Left => "Left",
            VirtualKey.Right => "Right",
            VirtualKey.A => "A",
            VirtualKey.D => "D",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Negative values clamp to 0, giving 00:00, and 125 gives 02:05. Minutes are not capped, so
    /// 6000 seconds shows 100:00.
    /// </summary>
    private static string FormatTime(int seconds)
    {
        var safeSeconds = Math.Max(0, seconds);
        var minutes = safeSeconds / 60;
        var remainder = safeSeconds % 60;
        return $"{minutes:00}:{remainder:00}";
    }
}
