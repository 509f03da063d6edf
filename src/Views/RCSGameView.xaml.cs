/*
 * Hosts a tracking session. When loaded, it builds the border buttons and layout, shows the
 * playfield, the rudder strip or both according to the training mode, then creates and starts the
 * engine and hooks its state, completion and controller-loss events. Preview key events from the
 * control and the window root pass through ProcessKeyState, and playfield drags pass through
 * OnPlayfieldPointerMoved, into the engine. Each StateChanged redraws positions, lock colours and
 * the timer from engine.State. In a fixed full run, Back or Escape pauses the engine and asks for
 * confirmation, and isLeaveRunDialogOpen holds off key and focus handling until the answer
 * arrives.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Windows.Foundation;
using Windows.System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSGameView : UserControl
    {
        private const double FixedWidth = 1600;
        private const double FixedHeight = 1000;
        private const double BaseButtonSize = 55;
        private const double BorderOffsetDistance = 10;
        private const double ButtonSpacing = 65;
        private const double TopBorderHeight = 50;
        private const double LeftBorderWidth = 47;
        private const double RightBorderWidth = 47;

        /// <summary>
        /// The handle center may travel out to the base radius, so a drag of 50 is full deflection
        /// in both the joystick visual and the velocity math.
        /// </summary>
        private const double JoystickBaseRadius = 50;
        private const double JoystickHandleRadius = 25;
        /// <summary>
        /// A 1600-wide playfield gives full deflection of 0.36 × 1600 = 576. The smoothing factor
        /// is the share of the remaining gap closed on each pointer move.
        /// </summary>
        private const double MouseVelocityRatio = 0.36;
        private const double MouseVelocitySmoothing = 0.35;

        /// <summary>
        /// Static brushes shared by every state update. The three timer brushes are picked by
        /// remaining seconds, and the last two swap on target lock.
        /// </summary>
        private static readonly SolidColorBrush TimerGreenBrush = new(Windows.UI.Color.FromArgb(255, 75, 241, 0));
        private static readonly SolidColorBrush TimerOrangeBrush = new(Windows.UI.Color.FromArgb(255, 236, 140, 11));
        private static readonly SolidColorBrush TimerRedBrush = new(Windows.UI.Color.FromArgb(255, 247, 49, 49));
        private static readonly SolidColorBrush TargetRedBrush = new(Windows.UI.Color.FromArgb(204, 201, 22, 0));
        private static readonly SolidColorBrush LockedBrush = new(Windows.UI.Color.FromArgb(205, 230, 194, 39));

        /// <summary>
        /// TrainingMode decides which areas are shown and measured. ControllerType decides whether
        /// playfield pointer events steer.
        /// </summary>
        private readonly RCSGameSettings settings;
        /// <summary>
        /// These lists hold the same buttons as the three items controls, in order, so code can
        /// reach them as Button instances.
        /// </summary>
        private readonly List<Button> topLSKButtonsList = new();
        private readonly List<Button> leftLSKButtonsList = new();
        private readonly List<Button> rightLSKButtonsList = new();
        private readonly bool[] keyStates = new bool[256]; // Track key states for VirtualKey enum values

        /// <summary>
        /// Null before OnLoaded creates it and after Stop. Every use checks for null first.
        /// </summary>
        private RCSGameEngine? engine;
        /// <summary>
        /// Set once after engine.Start and never cleared. Pointer moves and disconnection notices
        /// are ignored before it is set.
        /// </summary>
        private bool started;
        private bool isMouseButtonDown;
        /// <summary>
        /// The press point of the current drag, used as the joystick center and the origin for
        /// offsets. It is null when no drag is in progress.
        /// </summary>
        private Point? mouseDragStart;
        private Window? parentWindow;
        /// <summary>
        /// The window content element holding the fallback key handlers. It is kept so they can be
        /// detached on unload.
        /// </summary>
        private FrameworkElement? windowContentRoot;
        private Canvas? virtualJoystickContainer;
        private Ellipse? joystickBase;
        private Ellipse? joystickHandle;
        /// <summary>
        /// True from CreateVirtualJoystick until RemoveVirtualJoystick. It blocks a second joystick
        /// and tells StopMouseDrag one is still shown.
        /// </summary>
        private bool isVirtualJoystickActive = false;
        private Point smoothedMouseVelocity;
        /// <summary>
        /// Set while the leave-run dialog awaits an answer. Key processing, pointer refocus and
        /// window refocus all stand aside so the dialog keeps focus, and a second Back or Escape
        /// cannot open another dialog.
        /// </summary>
        private bool isLeaveRunDialogOpen;

        public event EventHandler? NavigateBackRequested;
        public event EventHandler<RCSGameData>? SessionCompleted;

        /// <summary>
        /// Only stores the settings and hooks Loaded and Unloaded. All setup and engine creation
        /// wait for OnLoaded.
        /// </summary>
        public RCSGameView(RCSGameSettings settings)
        {
            InitializeComponent();
            this.settings = settings;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// When true, Back and Escape go through the confirmation dialog instead of leaving at
        /// once. The disconnection overlay's return button still leaves directly.
        /// </summary>
        public bool IsFixedFullRun { get; set; }

        /// <summary>
        /// The engine events are unhooked before Dispose, so no callback reaches this view
        /// afterwards. The null field then makes repeat calls return at once and
        /// OnEngineStateChanged a no-op.
        /// </summary>
        public void Stop()
        {
            if (engine is null)
            {
                return;
            }

            engine.StateChanged -= OnEngineStateChanged;
            engine.SessionCompleted -= OnEngineSessionCompleted;
            engine.ControllerDisconnectionDetected -= OnControllerDisconnectionDetected;
            engine.Dispose();
            engine = null;
        }

        /// <summary>
        /// Order: pointer image, border buttons, fixed layout, focus and key wiring, mode
        /// visibility, then the engine. Event hooks go on before Start so the first state the
        /// engine raises is drawn. started is set only after Start.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await SetPackagedImageAsync(MainPointerImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/GameScene/Controls/MainControlPointer.png");
            await SetupBorderButtonsAsync();
            SetupFixedLayout();

            // Setup focus and key event handling
            IsTabStop = true;
            // Together with IsTabStop these let Focus(FocusState.Programmatic) succeed on this
            // control and let a click focus it. Taking the Back and Return buttons out of tab
            // order keeps Tab from moving focus off the view that handles game keys.
            AllowFocusOnInteraction = true;
            AllowFocusWhenDisabled = false;
            BackButton.IsTabStop = false;
            ReturnToMenuButton.IsTabStop = false;
            // Each handler is removed before it is added, so a second Loaded leaves one
            // subscription instead of two.
            PreviewKeyDown -= OnPreviewKeyDown;
            PreviewKeyUp -= OnPreviewKeyUp;
            PreviewKeyDown += OnPreviewKeyDown;
            PreviewKeyUp += OnPreviewKeyUp;
            PointerPressed -= OnAnyPointerPressed; // Handle clicks to focus
            PointerPressed += OnAnyPointerPressed;

            // Show the elements used by the selected training mode
            switch (settings.TrainingMode)
            {
                // Each mode makes visible the elements it uses: ATT the playfield, HTT the rudder
                // strip with the playfield collapsed, Combo both. A mode not listed leaves
                // visibility as set in XAML.
                case RCTrainingMode.ATT:
                    PlayfieldCanvas.Visibility = Visibility.Visible;
                    MainTargetEllipse.Visibility = Visibility.Visible;
                    MainPointerImage.Visibility = Visibility.Visible;
                    RudderArea.Visibility = Visibility.Collapsed;
                    break;
                case RCTrainingMode.HTT:
                    RudderArea.Visibility = Visibility.Visible;
                    RudderTargetRectangle.Visibility = Visibility.Visible;
                    RudderPointerBorder.Visibility = Visibility.Visible;
                    PlayfieldCanvas.Visibility = Visibility.Collapsed;
                    break;
                case RCTrainingMode.Combo:
                    PlayfieldCanvas.Visibility = Visibility.Visible;
                    MainTargetEllipse.Visibility = Visibility.Visible;
                    MainPointerImage.Visibility = Visibility.Visible;
                    RudderArea.Visibility = Visibility.Visible;
                    RudderTargetRectangle.Visibility = Visibility.Visible;
                    RudderPointerBorder.Visibility = Visibility.Visible;
                    break;
            }

            engine = new RCSGameEngine(settings);
            engine.StateChanged += OnEngineStateChanged;
            engine.SessionCompleted += OnEngineSessionCompleted;
            engine.ControllerDisconnectionDetected += OnControllerDisconnectionDetected;
            // Called after creation and before Start. ConfigureBounds returns while engine is
            // null, so sizes measured before this point reach the engine here.
            ConfigureBounds();
            engine.Start();
            started = true;
            // Programmatic focus lets key events reach the control as the session begins.
            Focus(FocusState.Programmatic);

            try
            {
                // The activation hook is attempted only once the control has XAML content. Any
                // exception here is swallowed, so loading finishes without the hook.
                if (XamlRoot?.Content is not null)
                {
                    parentWindow = App.CurrentWindow;
                    if (parentWindow is not null)
                    {
                        parentWindow.Activated -= OnWindowActivated;
                        parentWindow.Activated += OnWindowActivated;
                    }
                }
            }
            catch
            {
            }

            AttachWindowKeyboardFallback();
        }

        /// <summary>
        /// Loads through SpecialAssetLoader. A null result or an exception falls back to a
        /// BitmapImage built straight from the ms-appx URI. A null target or a blank URI returns
        /// without change.
        /// </summary>
        private static async Task SetPackagedImageAsync(Image? target, string msAppxUri)
        {
            if (target is null || string.IsNullOrWhiteSpace(msAppxUri))
            {
                return;
            }

            try
            {
                var source = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
                target.Source = source ?? new BitmapImage(new Uri(msAppxUri));
            }
            catch (Exception)
            {
                target.Source = new BitmapImage(new Uri(msAppxUri));
            }
        }

        #region Border LSK Buttons Setup

        /// <summary>
        /// Clearing both the items controls and the lists first keeps them in step and lets a
        /// repeated call rebuild from empty. The button image is loaded once and the same source
        /// goes to every button.
        /// </summary>
        private async Task SetupBorderButtonsAsync()
        {
            // Clear existing buttons
            TopLSKButtons.Items.Clear();
            LeftLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();
            topLSKButtonsList.Clear();
            leftLSKButtonsList.Clear();
            rightLSKButtonsList.Clear();

            // Load button image
            var buttonImage = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

            // Top Border - dynamically calculate number of buttons
            var topBorderWidth = 1486f;
            var topButtonSpacing = 120f; // Total space per button (button width + spacing)
            // 120 is one 55-wide button plus its 65 spacing. n buttons need 120n − 65, so n =
            // floor((1486 + 65) / 120) = floor(12.93) = 12, spanning 1375. Math.Max keeps at least
            // one button.
            var topButtonCount = Math.Max(1, (int)((topBorderWidth + ButtonSpacing) / topButtonSpacing));
            
            for (int i = 0; i < topButtonCount; i++)
            {
                // The index passed is the list count before the add, giving 0, 1, 2 and so on. Top
                // buttons turn -90 degrees about their center.
                var button = CreateBorderButton(
                    topLSKButtonsList.Count,
                    rotationAngle: -90,
                    centerX: (BaseButtonSize) / 2,
                    centerY: (BaseButtonSize) / 2);

                // Add margin for ALL buttons except the last one
                double currentSpacing = (i < topButtonCount - 1) ? ButtonSpacing : 0;
                button.Margin = new Thickness(0, 0, currentSpacing, 0);

                SetButtonImageSource(button, buttonImage);
                topLSKButtonsList.Add(button);
                TopLSKButtons.Items.Add(button);
            }

            // Left Border - dynamically calculate number of buttons
            var leftBorderHeight = 930f;
            var sideButtonSpacing = 120f; // Total space per button (button width + spacing)
            // floor((930 + 65) / 120) = floor(8.29) = 8 buttons per side, spanning 8 × 55 + 7 × 65
            // = 895. The right row reuses this count, so both sides match.
            var sideButtonCount = Math.Max(1, (int)((leftBorderHeight + ButtonSpacing) / sideButtonSpacing));
            
            for (int i = 0; i < sideButtonCount; i++)
            {
                var button = CreateBorderButton(
                    leftLSKButtonsList.Count,
                    rotationAngle: 180,
                    centerX: (BaseButtonSize) / 2,
                    centerY: (BaseButtonSize) / 2);

                // Add margin for ALL buttons except the last one
                double currentSpacing = (i < sideButtonCount - 1) ? ButtonSpacing : 0;
                button.Margin = new Thickness(0, 0, 0, currentSpacing);

                SetButtonImageSource(button, buttonImage);
                leftLSKButtonsList.Add(button);
                LeftLSKButtons.Items.Add(button);
            }

            // Right Border - same dynamic calculation
            for (int i = 0; i < sideButtonCount; i++)
            {
                // An angle of 0 skips the RotateTransform in CreateBorderButton, so right-side
                // buttons show the image as drawn.
                var button = CreateBorderButton(
                    rightLSKButtonsList.Count,
                    rotationAngle: 0);

                // Add margin for ALL buttons except the last one
                double currentSpacing = (i < sideButtonCount - 1) ? ButtonSpacing : 0;
                button.Margin = new Thickness(0, 0, 0, currentSpacing);

                SetButtonImageSource(button, buttonImage);
                rightLSKButtonsList.Add(button);
                RightLSKButtons.Items.Add(button);
            }
        }

        /// <summary>
        /// A null button, or a null source when the loader returned nothing, leaves the button as
        /// its style draws it.
        /// </summary>
        private static void SetButtonImageSource(Button? button, ImageSource? imageSource)
        {
            if (button is null || imageSource is null)
            {
                return;
            }

            // Applying the template first builds the button's visual tree. Without it the Image
            // part may not exist yet, and the search would find nothing.
            button.ApplyTemplate();
            var image = FindVisualChild<Image>(button);
            if (image is not null)
            {
                image.Source = imageSource;
            }
        }

        /// <summary>
        /// Depth-first search: each child is tested before its descendants, so the first Image in
        /// tree order is returned. Returns null on a null parent or when nothing matches.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent is null)
            {
                return null;
            }

            var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childCount; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                var descendant = FindVisualChild<T>(child);
                if (descendant is not null)
                {
                    return descendant;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a border LSK button using the RCS MFD button style from the XAML Resources.
        /// </summary>
        private Button CreateBorderButton(
            int buttonIndex,
            double rotationAngle = 0,
            double centerX = BaseButtonSize / 2,
            double centerY = BaseButtonSize / 2)
        {
            // Use the RCS border button style defined in XAML Resources
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Width = BaseButtonSize,
                Height = BaseButtonSize,
                Margin = new Thickness(0)
            };

            // No transform is set for angle 0. Otherwise the button rotates about (centerX,
            // centerY), by default its middle at 27.5, so it turns in place; a RenderTransform
            // leaves its layout size unchanged.
            if (rotationAngle != 0)
            {
                button.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform
                {
                    Angle = rotationAngle,
                    CenterX = centerX,
                    CenterY = centerY
                };
            }

            return button;
        }

        /// <summary>
        /// Applies the fixed border sizes and the LSK button row positions of the RCS layout.
        /// </summary>
        private void SetupFixedLayout()
        {
            // The top border is 50 high and inset 46 on each side. The side borders are 47 wide,
            // with their inner parts starting 47 down.
            TopBorder.Height = TopBorderHeight;
            TopBorder.Margin = new Thickness(46, 0, 46, 0);

            // Border rect widths and the margins of their inner borders stay consistent.
            LeftBorder.Width = LeftBorderWidth;
            LeftBorderInner.Margin = new Thickness(0, LeftBorderWidth, 0, 0);
            RightBorder.Width = RightBorderWidth;
            RightBorderInner.Margin = new Thickness(0, RightBorderWidth, 0, 0);

            // The top row starts 57 in and 15 above its host. The side rows start 60 down: the
            // left one 18 to the left, the right one 1563 from the left edge rather than aligned
            // right.
            var topButtonsTopMargin = -15d;
            TopLSKButtons.Margin = new Thickness(57, topButtonsTopMargin, 0, 0);

            var leftButtonsLeftMargin = -18d;
            var sideButtonsTopMargin = 60d;
            LeftLSKButtons.Margin = new Thickness(leftButtonsLeftMargin, sideButtonsTopMargin, 0, 0);

            var referenceRightMargin = 1563d;
            RightLSKButtons.Margin = new Thickness(referenceRightMargin, sideButtonsTopMargin, 0, 0);
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// ReleaseAllKeys and StopMouseDrag report releases to the engine, so they run before Stop
        /// disposes and nulls it. Window activation is unhooked, so later activations no longer
        /// reach this view.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            PreviewKeyDown -= OnPreviewKeyDown;
            PreviewKeyUp -= OnPreviewKeyUp;
            PointerPressed -= OnAnyPointerPressed; // Clean up pointer event
            DetachWindowKeyboardFallback();
            ReleaseAllKeys(); // Release any held keys
            StopMouseDrag(); // Stop mouse dragging
            if (parentWindow is not null)
            {
                parentWindow.Activated -= OnWindowActivated;
                parentWindow = null;
            }
            Stop();
        }

        /// <summary>
        /// On deactivation, key-up and pointer-release events for held input may not arrive, so
        /// both are released here. On reactivation, focus is reclaimed only when no leave dialog is
        /// open, so it is not taken from the dialog.
        /// </summary>
        private void OnWindowActivated(object sender, WindowActivatedEventArgs e)
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated)
            {
                ReleaseAllKeys();
                StopMouseDrag();
            }
            else if (!isLeaveRunDialogOpen)
            {
                // Keep input routed back through the run page when the window returns.
                Focus(FocusState.Programmatic);
            }
        }

        /// <summary>
        /// Hooks preview key events on the window's root content, so game keys are seen even when
        /// focus sits elsewhere in the window. Unhooking first leaves a single subscription on
        /// repeated calls. Nothing is hooked when the content is not a FrameworkElement.
        /// </summary>
        private void AttachWindowKeyboardFallback()
        {
            try
            {
                if (App.CurrentWindow?.Content is not FrameworkElement root)
                {
                    return;
                }

                windowContentRoot = root;
                windowContentRoot.PreviewKeyDown -= OnWindowPreviewKeyDown;
                windowContentRoot.PreviewKeyUp -= OnWindowPreviewKeyUp;
                windowContentRoot.PreviewKeyDown += OnWindowPreviewKeyDown;
                windowContentRoot.PreviewKeyUp += OnWindowPreviewKeyUp;
            }
            catch
            {
                // Safe fallback for early XAML/window lifecycle timing.
            }
        }

        /// <summary>
        /// Unhooks from the stored root and clears it, so a second call returns at once.
        /// </summary>
        private void DetachWindowKeyboardFallback()
        {
            if (windowContentRoot is null)
            {
                return;
            }

            windowContentRoot.PreviewKeyDown -= OnWindowPreviewKeyDown;
            windowContentRoot.PreviewKeyUp -= OnWindowPreviewKeyUp;
            windowContentRoot = null;
        }

        /// <summary>
        /// Forwards to the control's own preview handler, so both routes share the keyStates
        /// debounce and the dialog check.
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
            // While the leave dialog is open, clicks do not pull focus back to the view.
            if (isLeaveRunDialogOpen)
            {
                return;
            }

            Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Creates a virtual joystick visual at the specified position relative to PlayfieldCanvas.
        /// </summary>
        private void CreateVirtualJoystick(Point position)
        {
            // A press while a joystick exists returns early, so only one is shown. With hit
            // testing off, pointer input falls through to the playfield. Example: a press at (300,
            // 200) places the base's top-left corner at (250, 150) and the handle's at (275, 175).
            if (isVirtualJoystickActive)
                return;

            // Create container for the joystick
            virtualJoystickContainer = new Canvas
            {
                IsHitTestVisible = false
            };

            // Create base circle (outer circle)
            joystickBase = new Ellipse
            {
                Width = JoystickBaseRadius * 2,
                Height = JoystickBaseRadius * 2,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 128, 128, 128)), // Semi-transparent gray
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 64, 64, 64)),
                StrokeThickness = 2,
                IsHitTestVisible = false
            };

            // Create handle circle (inner movable part)
            joystickHandle = new Ellipse
            {
                Width = JoystickHandleRadius * 2,
                Height = JoystickHandleRadius * 2,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 80, 80, 80)), // Darker semi-transparent
                IsHitTestVisible = false
            };

            // Position the joystick circles
            Canvas.SetLeft(joystickBase, position.X - JoystickBaseRadius);
            Canvas.SetTop(joystickBase, position.Y - JoystickBaseRadius);
            Canvas.SetLeft(joystickHandle, position.X - JoystickHandleRadius);
            Canvas.SetTop(joystickHandle, position.Y - JoystickHandleRadius);

            // Add to container
            virtualJoystickContainer.Children.Add(joystickBase);
            virtualJoystickContainer.Children.Add(joystickHandle);

            // Position container on top of PlayfieldCanvas
            Canvas.SetZIndex(virtualJoystickContainer, 1000);

            // Add to Canvas
            PlayfieldCanvas.Children.Add(virtualJoystickContainer);

            isVirtualJoystickActive = true;
        }

        /// <summary>
        /// Updates the virtual joystick handle position based on mouse movement.
        /// </summary>
        private void UpdateVirtualJoystickHandle(Point currentPosition, Point startPosition)
        {
            // Example: start (300, 200), pointer (400, 200). The distance of 100 clamps to 50, so
            // the handle center goes to (350, 200) with its left edge at 325. A zero offset gives
            // angle 0 and distance 0, which leaves the handle centered.
            if (!isVirtualJoystickActive || joystickHandle == null)
                return;

            // Calculate delta and angle
            var deltaX = currentPosition.X - startPosition.X;
            var deltaY = currentPosition.Y - startPosition.Y;
            var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            var angle = Math.Atan2(deltaY, deltaX);

            // Clamp distance to joystick base radius
            var clampedDistance = Math.Min(distance, JoystickBaseRadius);

            // Calculate handle position (clamped to base circle)
            var handleX = startPosition.X + Math.Cos(angle) * clampedDistance - JoystickHandleRadius;
            var handleY = startPosition.Y + Math.Sin(angle) * clampedDistance - JoystickHandleRadius;

            // Update handle position
            Canvas.SetLeft(joystickHandle, handleX);
            Canvas.SetTop(joystickHandle, handleY);
        }

        /// <summary>
        /// Removes the virtual joystick visual from the canvas.
        /// </summary>
        private void RemoveVirtualJoystick()
        {
            // Removing the container takes both ellipses with it. Clearing the references lets the
            // next press build a new joystick. Nothing happens when none exists.
            if (!isVirtualJoystickActive || virtualJoystickContainer == null)
                return;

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

        private void OnEngineStateChanged(object? sender, EventArgs e)
        {
            if (engine is null)
            {
                return;
            }

            // State is read fresh on every notification. Timer colour is red at 30 seconds or
            // less, orange from 31 to 59 and green at 60 or more; at 45 seconds the label reads
            // 00:45 in orange.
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

        private void OnControllerDisconnectionDetected(object? sender, EventArgs e)
        {
            // Work is queued on the control's DispatcherQueue, so the overlay and focus changes
            // run on the UI thread. Without a dispatcher the notice is dropped.
            var dispatcherQueue = DispatcherQueue;
            if (dispatcherQueue is null)
            {
                return;
            }

            _ = dispatcherQueue.TryEnqueue(() =>
            {
                // Notices before start, and repeats while the overlay is already up, are ignored,
                // so the engine is paused and focus moved only once.
                if (!started || ControllerDisconnectionOverlay.Visibility == Visibility.Visible)
                {
                    return;
                }

                engine?.Pause();
                ControllerDisconnectionOverlay.Visibility = Visibility.Visible;
                ReturnToMenuButton.Focus(FocusState.Programmatic);
            });
        }

        private void OnBoundsSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ConfigureBounds();
        }

        private void ConfigureBounds()
        {
            // Bounds are sent only once the engine exists and each area used by the training mode
            // has a positive size. SizeChanged can fire before the engine is created, and the
            // call after creation covers sizes that were already known.
            var usesPlayfield = settings.TrainingMode != RCTrainingMode.HTT;
            // ATT and Combo use the playfield; HTT and Combo use the rudder. An area that is not
            // used goes unchecked, and its current size is passed as it stands.
            var usesRudder = settings.TrainingMode != RCTrainingMode.ATT;
            if (engine is null
                || (usesPlayfield && (PlayfieldCanvas.ActualWidth <= 0 || PlayfieldCanvas.ActualHeight <= 0))
                || (usesRudder && RudderCanvas.ActualWidth <= 0))
            {
                return;
            }

            engine.ConfigureBounds(PlayfieldCanvas.ActualWidth, PlayfieldCanvas.ActualHeight, RudderCanvas.ActualWidth);
        }

        /// <summary>
        /// In a fixed full run the dialog flow is started without awaiting, so this handler returns
        /// at once. Otherwise the view stops and asks to navigate back right away.
        /// </summary>
        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            if (IsFixedFullRun)
            {
                _ = HandleFullRunBackAsync();
                return;
            }

            Stop();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The overlay's return button always leaves at once, with no confirmation, even in a fixed
        /// full run.
        /// </summary>
        private void OnReturnToMenuClick(object sender, RoutedEventArgs e)
        {
            Stop();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns without a dialog when there is no engine, a dialog is already open, the
        /// controller overlay is up, or the time has run out. Otherwise it pauses, clears held
        /// input and waits for the answer. Leaving stops the engine and navigates back; staying
        /// resumes only if nothing else paused the run meanwhile.
        /// </summary>
        private async Task HandleFullRunBackAsync()
        {
            if (engine is null
                || isLeaveRunDialogOpen
                || ControllerDisconnectionOverlay.Visibility == Visibility.Visible
                || engine.State.RemainingSeconds <= 0)
            {
                return;
            }

            // The flag is set before pausing, so keys, clicks and activation arriving from here on
            // leave the dialog alone.
            isLeaveRunDialogOpen = true;
            engine.Pause();
            ReleaseHeldInput();
            var leave = false;
            try
            {
                // An exception from the dialog counts as staying, and the finally block clears the
                // flag on every path.
                leave = await ShowLeaveRunDialogAsync();
            }
            catch (Exception)
            {
            }
            finally
            {
                isLeaveRunDialogOpen = false;
            }

            if (leave)
            {
                Stop();
                NavigateBackRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // If the controller was lost while the dialog was open, the engine stays paused behind
            // the overlay.
            if (ControllerDisconnectionOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            // Focus returns only when the engine reports that it resumed.
            if (engine?.Resume() == true)
            {
                Focus(FocusState.Programmatic);
            }
        }

        /// <summary>
        /// With no XamlRoot, or when the dialog throws, the answer is false, which means staying in
        /// the run.
        /// </summary>
        private async Task<bool> ShowLeaveRunDialogAsync()
        {
            if (XamlRoot is null)
            {
                return false;
            }

            try
            {
                return await TbasLeaveDialog.ShowAsync(XamlRoot, TbasLeaveDialogSimulator.Rcs);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears keyStates directly and tells the engine to release all six keys. It bypasses
        /// ProcessKeyState, which returns at once while isLeaveRunDialogOpen is set. The drag and
        /// pointer capture are also dropped, so the engine gets no velocity while paused.
        /// </summary>
        private void ReleaseHeldInput()
        {
            Array.Clear(keyStates, 0, keyStates.Length);
            foreach (var key in new[] { "Up", "Down", "Left", "Right", "A", "D" })
            {
                engine?.SetKeyState(key, false);
            }
            engine?.ResetMouseVelocity();
            isMouseButtonDown = false;
            mouseDragStart = null;
            PlayfieldCanvas.ReleasePointerCaptures();
        }

        /// <summary>
        /// The result is discarded, so these handlers never mark the event handled.
        /// </summary>
        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            _ = ProcessKeyState(e.Key, true);
        }

        private void OnKeyUp(object sender, KeyRoutedEventArgs e)
        {
            _ = ProcessKeyState(e.Key, false);
        }

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (ProcessKeyState(e.Key, true))
            {
                e.Handled = true;
            }
        }

        private void OnPreviewKeyUp(object sender, KeyRoutedEventArgs e)
        {
            if (ProcessKeyState(e.Key, false))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns whether the key belongs to the game; the preview handlers use this to mark the
        /// event handled. While the dialog is open every key returns false and passes on to the
        /// dialog. Mapped keys are debounced: a held Left sends one press however many repeats
        /// arrive. Unmapped keys return false.
        /// </summary>
        private bool ProcessKeyState(VirtualKey key, bool isPressed)
        {
            if (isLeaveRunDialogOpen)
            {
                return false;
            }

            // In a fixed full run this leads to the confirmation dialog rather than leaving
            // directly.
            if (key == VirtualKey.Escape && isPressed)
            {
                // Escape key navigates back to the menu
                OnBackClick(this, new RoutedEventArgs());
                return true;
            }

            var engineKey = ToEngineKey(key);
            if (string.IsNullOrEmpty(engineKey))
            {
                return false;
            }

            // Track key state changes
            var keyCode = (int)key;
            // The range check protects the array index. A mapped key outside 0 to 255 would still
            // reach the engine, only without debounce.
            if (keyCode >= 0 && keyCode < keyStates.Length)
            {
                if (keyStates[keyCode] == isPressed)
                {
                    return true; // Key is already in the requested state.
                }
                keyStates[keyCode] = isPressed;
            }

            engine?.SetKeyState(engineKey, isPressed);
            return true;
        }

        /// <summary>
        /// Only keys marked pressed in keyStates reach the engine as releases, because the rest
        /// stop at the debounce. While the dialog is open nothing is sent; ReleaseHeldInput has
        /// already cleared the keys by then.
        /// </summary>
        private void ReleaseAllKeys()
        {
            // Clear all held keys when window loses focus
            ProcessKeyState(VirtualKey.Up, false);
            ProcessKeyState(VirtualKey.Down, false);
            ProcessKeyState(VirtualKey.Left, false);
            ProcessKeyState(VirtualKey.Right, false);
            ProcessKeyState(VirtualKey.A, false);
            ProcessKeyState(VirtualKey.D, false);
        }

        /// <summary>
        /// Handles mouse/touch button press on the playfield to begin drag-to-move control.
        /// </summary>
        private void OnPlayfieldPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Only in Mouse mode. Zeroing the smoothed velocity keeps a new drag from inheriting
            // the last one. Capturing the pointer keeps moves and the release arriving after the
            // cursor leaves the canvas.
            if (settings.ControllerType == RCSControllerType.Mouse)
            {
                isMouseButtonDown = true;
                var point = e.GetCurrentPoint(PlayfieldCanvas);
                mouseDragStart = point.Position;
                smoothedMouseVelocity = default;

                // Create virtual joystick at cursor position
                CreateVirtualJoystick(point.Position);

                PlayfieldCanvas.CapturePointer(e.Pointer);
                // Ensure the RCS view receives keyboard events after clicking the canvas.
                Focus(FocusState.Programmatic);
            }
        }

        /// <summary>
        /// Handles pointer release on the playfield to stop drag-to-move control.
        /// </summary>
        private void OnPlayfieldPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            // Release ends the drag and frees the capture. Focus returns to the control so keys
            // keep working after a click.
            if (settings.ControllerType == RCSControllerType.Mouse)
            {
                StopMouseDrag();
                PlayfieldCanvas.ReleasePointerCapture(e.Pointer);
                Focus(FocusState.Programmatic);
            }
        }

        /// <summary>
        /// Cancel and capture loss also end the drag, so the engine's velocity is reset when the
        /// system takes the pointer away.
        /// </summary>
        private void OnPlayfieldPointerCanceled(object sender, PointerRoutedEventArgs e)
        {
            if (settings.ControllerType != RCSControllerType.Mouse)
            {
                return;
            }

            StopMouseDrag();
            PlayfieldCanvas.ReleasePointerCapture(e.Pointer);
            Focus(FocusState.Programmatic);
        }

        private void OnPlayfieldPointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            if (settings.ControllerType != RCSControllerType.Mouse)
            {
                return;
            }

            StopMouseDrag();
            Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Handles pointer movement on the playfield, converting drag delta into engine mouse velocity.
        /// </summary>
        private void OnPlayfieldPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            // Ignored before start, outside Mouse mode, or when no drag is in progress.
            if (!started || settings.ControllerType != RCSControllerType.Mouse || !isMouseButtonDown || !mouseDragStart.HasValue)
                return;

            var currentPoint = e.GetCurrentPoint(PlayfieldCanvas);
            var currentPosition = currentPoint.Position;

            // Update virtual joystick handle visual
            UpdateVirtualJoystickHandle(currentPosition, mouseDragStart.Value);

            var dx = currentPosition.X - mouseDragStart.Value.X;
            var dy = currentPosition.Y - mouseDragStart.Value.Y;
            var deltaDistance = Math.Sqrt(dx * dx + dy * dy);
            var angle = Math.Atan2(dy, dx);
            var velocityDistance = Math.Min(deltaDistance, JoystickBaseRadius);
            // Direction comes from the offset, and the magnitude scales by offset / 50, capped at
            // 1. Y is negated, so dragging up gives positive Y. Example with a 1600-wide
            // playfield: dragging 25 to the right gives (0.5 × 576, 0) = (288, 0). The top speed
            // scales with playfield width.
            var velocityMagnitude = MouseVelocityRatio * PlayfieldCanvas.ActualWidth;
            var targetVelocity = new Point(
                Math.Cos(angle) * velocityDistance / JoystickBaseRadius * velocityMagnitude,
                -Math.Sin(angle) * velocityDistance / JoystickBaseRadius * velocityMagnitude);
            // Each move closes 35% of the gap to the target. From 0 toward 288, successive moves
            // give 100.8, then 166.32, then about 208.9.
            smoothedMouseVelocity = new Point(
                smoothedMouseVelocity.X + ((targetVelocity.X - smoothedMouseVelocity.X) * MouseVelocitySmoothing),
                smoothedMouseVelocity.Y + ((targetVelocity.Y - smoothedMouseVelocity.Y) * MouseVelocitySmoothing));
            engine?.SetMouseVelocity(smoothedMouseVelocity);
        }

        /// <summary>
        /// Stops mouse drag and resets velocity to zero.
        /// </summary>
        private void StopMouseDrag()
        {
            // Returns early when no drag state is set. The joystick flag is checked too, so a
            // leftover joystick is still removed. Velocity is zeroed both here and in the engine.
            if (!isMouseButtonDown && !isVirtualJoystickActive && !mouseDragStart.HasValue)
                return;

            isMouseButtonDown = false;
            mouseDragStart = null;
            smoothedMouseVelocity = default;
            engine?.ResetMouseVelocity();
            RemoveVirtualJoystick();
        }

        /// <summary>
        /// Maps the six game keys to engine names. Any other key gives an empty string, which
        /// ProcessKeyState treats as not a game key.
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
        /// Negative values clamp to 0, giving 00:00, and 125 gives 02:05. Minutes are not capped,
        /// so 6000 seconds shows 100:00.
        /// </summary>
        private static string FormatTime(int seconds)
        {
            var safeSeconds = Math.Max(0, seconds);
            var minutes = safeSeconds / 60;
            var remainder = safeSeconds % 60;
            return $"{minutes:00}:{remainder:00}";
        }

        #endregion
    }
}
