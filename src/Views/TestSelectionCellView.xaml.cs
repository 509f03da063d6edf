using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Views;

public sealed partial class TestSelectionCellView : UserControl
    {
        /// <summary>
        /// Null default means the x:Bind expressions must tolerate a missing option, which the
        /// helper methods do via the null-conditional check.
        /// </summary>
        public static readonly DependencyProperty TestCellOptionProperty =
            DependencyProperty.Register(nameof(TestCellOption), typeof(TestCellOption), typeof(TestSelectionCellView),
                new PropertyMetadata(null));

        public TestCellOption TestCellOption
        {
            get => (TestCellOption)GetValue(TestCellOptionProperty);
            set => SetValue(TestCellOptionProperty, value);
        }

        public TestSelectionCellView()
        {
            InitializeComponent();
            PointerEntered += OnPointerEntered;
            PointerExited += OnPointerExited;
            PointerPressed += OnPointerPressed;
            PointerReleased += OnPointerReleased;
        }

        /// <summary>
       /// Maps TestCellOption -> UI Visibility.
       /// </summary>
       public Visibility GetLockVisibility(TestCellOption? option)
           => option?.IsLocked == true ? Visibility.Visible : Visibility.Collapsed;

       /// <summary>
       /// Black overlay at 0.35 opacity dims locked tiles; 0 keeps unlocked tiles unchanged, and a
       /// null option counts as unlocked.
       /// </summary>
       public double GetLockedOverlayOpacity(TestCellOption? option)
           => option?.IsLocked == true ? 0.35 : 0;

        private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // State names must match the VisualState names in CommonStates, or the shadow offset
            // animation never runs.
            VisualStateManager.GoToState(this, "PointerOver", true);
        }

        private void OnPointerExited(object sender, PointerRoutedEventArgs e)
        {
            VisualStateManager.GoToState(this, "Normal", true);
        }

        private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            VisualStateManager.GoToState(this, "Pressed", true);
        }

        private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            // Release returns to PointerOver rather than Normal, since the pointer is still over
            // the tile; leaving the tile fires PointerExited, which resets to Normal.
            VisualStateManager.GoToState(this, "PointerOver", true);
        }

        /// <summary>
        /// Handles size changes for the cell and applies proportional scaling to all components
        /// </summary>
        private void OnCellSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // SizeChanged can report zero width before the first layout; skipping it keeps the
            // last scale instead of shrinking everything to the 0.85 floor.
            if (e.NewSize.Width <= 0) return;

            // Base size is 300, calculate scale factor
            // We use a scale that's between reasonable bounds
            var scale = Math.Clamp(e.NewSize.Width / 300.0, 0.85, 1.2);

            // Scale the Title font size
            // Base: 18, scaled proportionally
            TitleText.FontSize = 18 * scale;

            // Scale the icon size
            // Base: 85, scaled proportionally
            var baseIconSize = 85.0;
            // Width and height share one value so the icon stays square; at width 240 the scale
            // clamps to 0.85, giving 72.25.
            IconViewbox.Width = baseIconSize * scale;
            IconViewbox.Height = baseIconSize * scale;
            
            // Scale the stack panel spacing
            // Base: 8, scaled proportionally
            TextStackPanel.Spacing = 8 * scale;
            
            // Scale the content grid margin
            // Base: 16, scaled proportionally
            ContentGrid.Margin = new Thickness(16 * scale);
        }
    }
