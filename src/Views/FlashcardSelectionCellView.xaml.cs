/*
 * Displays one flashcard option as a clickable cell. The FlashcardCellOption dependency property
 * carries the option shown. Pointer events move the control between the Normal, PointerOver and
 * Pressed visual states. A lock appears only for locked options when the user lacks full access,
 * and text, icon, spacing and margins scale with the cell's width.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class FlashcardSelectionCellView : UserControl
    {
        public FlashcardSelectionCellView()
        {
            InitializeComponent();

            PointerEntered += OnPointerEntered;
            PointerExited += OnPointerExited;
            PointerPressed += OnPointerPressed;
            PointerReleased += OnPointerReleased;
        }

        #region Dependency Properties
        
        /// <summary>
        /// The default value is null, so any code reading the option must handle its absence.
        /// </summary>
        public static readonly DependencyProperty FlashcardCellOptionProperty =
            DependencyProperty.Register(
                nameof(FlashcardCellOption),
                typeof(FlashcardCellOption),
                typeof(FlashcardSelectionCellView),
                new PropertyMetadata(null));

        public FlashcardCellOption FlashcardCellOption
        {
            get => (FlashcardCellOption)GetValue(FlashcardCellOptionProperty);
            set => SetValue(FlashcardCellOptionProperty, value);
        }
        
        #endregion

        #region Functions
        
        public Visibility GetLockVisibility(FlashcardCellOption option)
        {
            // A null or unlocked option gives Collapsed, and full access hides the lock even on
            // locked options.
            var shouldShowLock = option?.IsLocked == true && !EntitlementService.Instance.HasFullAccess;
            return shouldShowLock ? Visibility.Visible : Visibility.Collapsed;
        }
        
        #endregion

        #region Event Handlers
        
        private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
        {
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
            // Release goes to PointerOver rather than Normal because the pointer is still over the
            // cell; only exiting restores Normal.
            VisualStateManager.GoToState(this, "PointerOver", true);
        }
        
        private void OnCellSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero width, as before layout, returns early so sizes are applied only once a real
            // width exists.
            if (e.NewSize.Width <= 0) return;
            
            // 300 is the reference width. A 240-wide cell gives 0.8, clamped to 0.85, so the font
            // is 15.3 and the icon 72.25. A 450-wide cell gives 1.5, clamped to 1.2.
            var scale = Math.Clamp(e.NewSize.Width / 300, 0.85, 1.2);
            
            TitleText.FontSize = 18 * scale;
            var iconSize = 85 * scale;
            IconViewbox.Width = iconSize;
            IconViewbox.Height = iconSize;
            TextStackPanel.Spacing = 8 * scale;
            ContentGrid.Margin = new Thickness(16 * scale);
        }
        
        #endregion
    }
}
