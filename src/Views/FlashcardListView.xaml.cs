/*
 * Code-behind for the flashcard list. The edit and delete buttons take the Flashcard from their
 * own DataContext and pass it to the matching command on ViewModel. The public helpers turn a bool
 * or a banner type into a Visibility or a banner brush.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class FlashcardListView : UserControl
    {
        public FlashcardViewModel ViewModel { get; private set; }

        public FlashcardListView()
        {
            // Provide a default VM so bindings are safe before SetViewModel is called
            ViewModel = new FlashcardViewModel(DatabaseService.Instance, 0, autoLoad: false);
            InitializeComponent();
        }

        /// <summary>
        /// Replaces the placeholder view model built in the constructor.
        /// </summary>
        public void SetViewModel(FlashcardViewModel viewModel)
        {
            ViewModel = viewModel;
            // x:Bind does not observe ViewModel being replaced, so Update re-reads every binding.
            this.Bindings.Update();
        }

        private void OnEditButtonClick(object sender, RoutedEventArgs e)
        {
            // Each button's DataContext is its row's Flashcard; any other context does nothing.
            if ((sender as FrameworkElement)?.DataContext is Flashcard flashcard)
            {
                ViewModel.EditFlashcardCommand.Execute(flashcard);
            }
        }

        private void OnDeleteButtonClick(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is Flashcard flashcard)
            {
                ViewModel.DeleteFlashcardCommand.Execute(flashcard);
            }
        }

        public Visibility ToVisibility(bool value)
        {
            return value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only a delete that can be undone shows the Undo button.
        /// </summary>
        public Visibility IsUndoVisible(FlashcardBannerType bannerType)
        {
            return bannerType == FlashcardBannerType.DeleteWithUndo ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A new brush is built on each call; any banner type other than the two named ones is
        /// drawn green.
        /// </summary>
        public Brush GetBannerBrush(FlashcardBannerType bannerType)
        {
            // Red for errors, dark grey for a delete that can be undone, green for a saved card.
            return bannerType switch
            {
                FlashcardBannerType.Error => new SolidColorBrush(ColorHelper.FromArgb(255, 196, 43, 28)),
                FlashcardBannerType.DeleteWithUndo => new SolidColorBrush(ColorHelper.FromArgb(255, 60, 60, 67)),
                _ => new SolidColorBrush(ColorHelper.FromArgb(255, 52, 199, 89))
            };
        }
    }
}
