/*
 * Hosts the flashcard add/edit form, whose compiled bindings read ViewModel. A placeholder view
 * model exists from construction, and SetViewModel swaps in the real one. Helpers turn a flag into
 * a visibility and pick the save button label.
 */
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class FlashcardAddEditView : UserControl
    {        
        public FlashcardViewModel ViewModel { get; private set; }

        public FlashcardAddEditView()
        {
            // Provide a default VM so bindings are safe before SetViewModel is called
            ViewModel = new FlashcardViewModel(DatabaseService.Instance, 0, autoLoad: false);
            InitializeComponent();
        }
        public void SetViewModel(FlashcardViewModel viewModel)
        {
            ViewModel = viewModel;
            // ViewModel raises no change notification, so without this refresh the x:Bind
            // expressions keep showing the placeholder.
            this.Bindings.Update();
        }

        // --- Existing Helper Methods ---

        public Visibility ToVisibility(bool value)
        {
            return value ? Visibility.Visible : Visibility.Collapsed;
        }

        public string GetSaveButtonText(bool isEditMode)
        {
            return isEditMode ? "Save Changes" : "Save Card";
        }
    }
}
