/*
 * Gates flashcard subject picks behind entitlement checks and forwards an allowed pick's subject
 * index to the callback supplied at construction.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AFOQTTBASPrep.ViewModels;

public sealed class FlashcardSelectionViewModel : ObservableObject
{
    private readonly Action<int> onFlashcardSubjectSelected;

    public FlashcardSelectionViewModel(Action<int> onFlashcardSubjectSelected)
    {
        this.onFlashcardSubjectSelected = onFlashcardSubjectSelected;
    }

    public void SelectSubject(FlashcardCellOption? option)
    {
        if (option == null)
        {
            return;
        }

        // Either the option's own lock or the service-wide flashcard lock blocks the pick; a
        // blocked pick never reaches the callback.
        if (option.IsLocked || EntitlementService.Instance.IsFlashcardLocked())
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }

        onFlashcardSubjectSelected(option.SubjectIndex);
    }
}
