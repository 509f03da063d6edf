/*
 * Runs a study session over one subject's flashcards, which are loaded from DatabaseService into a
 * shuffled deck that the user works through card by card. ShowAnswer reveals the back of the card.
 * MarkAsGotIt removes the card from the deck, while MarkAsAgain moves on and keeps it. The manage
 * overlay lists the subject's cards and lets the user add, edit or delete them. Each save, delete
 * or undo writes to the database, refreshes SubjectFlashcards and reloads and reshuffles the deck,
 * so study progress restarts. Banners report these actions and can time out, and text size changes
 * are saved after a short debounce.
 */
using System.Collections.ObjectModel;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AFOQTTBASPrep.ViewModels;

public partial class FlashcardViewModel : ObservableObject
{
    private readonly DatabaseService databaseService;
    /// <summary>
    /// Invoked by NavigateBack; when null that command does nothing.
    /// </summary>
    private readonly Action? onNavigateBack;

    /// <summary>
    /// Bound list for the manage views, holding the subject's cards in database order; it is
    /// separate from the study order in shuffledDeck.
    /// </summary>
    public ObservableCollection<Flashcard> SubjectFlashcards { get; } = new();
    /// <summary>
    /// Study order for the session; MarkAsGotIt shrinks it, and only a reload refills it.
    /// </summary>
    private readonly List<Flashcard> shuffledDeck = new();
    /// <summary>
    /// Lets only one LoadSubjectDeckAsync run at a time, so a reload started from the constructor
    /// and one started by a save cannot interleave their clear and refill of the deck.
    /// </summary>
    private readonly SemaphoreSlim deckLoadLock = new(1, 1);
    private readonly Random random = new();
    /// <summary>
    /// Token of the pending text size save; each slider change cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? textSizeSaveDebounceCts;
    private CancellationTokenSource? bannerDismissCts;
    /// <summary>
    /// Null means the editor adds a new card; otherwise SaveFlashcardAsync updates this same
    /// instance.
    /// </summary>
    private Flashcard? editingFlashcard;
    /// <summary>
    /// Copy source for UndoDeleteAsync, cleared once the undo has run.
    /// </summary>
    private Flashcard? deletedFlashcard;
    private string subjectKey = "MathSkills";
    /// <summary>
    /// Index into shuffledDeck, kept between 0 and Count - 1 while the deck has cards.
    /// </summary>
    private int currentCardIndex;

    [ObservableProperty]
    private string subjectName = "Math";

    [ObservableProperty]
    private string currentFront = string.Empty;

    [ObservableProperty]
    private string currentBack = string.Empty;

    [ObservableProperty]
    private bool isBackVisible;

    [ObservableProperty]
    private bool isDividerVisible;

    [ObservableProperty]
    private bool areButtonsVisible;

    [ObservableProperty]
    private bool isTapAreaEnabled = true;

    [ObservableProperty]
    private bool isEmptyDeckVisible;

    [ObservableProperty]
    private bool isStudySurfaceVisible = true;

    [ObservableProperty]
    private string deckProgressText = "0 of 0";

    /// <summary>
    /// OnTextSizePercentageChanged holds this between 50 and 150.
    /// </summary>
    [ObservableProperty]
    private int textSizePercentage = 100;

    [ObservableProperty]
    private bool isFlashcardListViewPresented;

    [ObservableProperty]
    private bool isFlashcardAddEditViewPresented;

    [ObservableProperty]
    private bool isManageOverlayPresented;

    [ObservableProperty]
    private string addEditHeaderText = "Add Flashcard";

    [ObservableProperty]
    private string editorFrontText = string.Empty;

    [ObservableProperty]
    private string editorBackText = string.Empty;

    [ObservableProperty]
    private string addEditValidationMessage = string.Empty;

    [ObservableProperty]
    private bool isAddEditValidationVisible;

    [ObservableProperty]
    private bool isEditMode;

    [ObservableProperty]
    private bool isBannerVisible;

    [ObservableProperty]
    private string bannerMessage = string.Empty;

    [ObservableProperty]
    private FlashcardBannerType bannerType = FlashcardBannerType.None;

    /// <summary>
    /// Scales a base of 26 points, e.g. 150% gives 39 and 50% gives 13.
    /// </summary>
    public double CardTextFontSize => 26 * TextSizePercentage / 100.0;

    public FlashcardViewModel(DatabaseService databaseService, int subjectIndex, Action? onNavigateBack = null, bool autoLoad = true)
    {
        this.databaseService = databaseService;
        this.onNavigateBack = onNavigateBack;
        var persistedSize = UserSettingsService.Instance.FlashcardTextSize;
        // A stored value of 200 becomes 150; any value other than the default 100 fires
        // OnTextSizePercentageChanged, which writes the setting back and queues a save.
        TextSizePercentage = Math.Clamp(persistedSize, 50, 150);

        // Must run before loading, because the load queries by subjectKey.
        SetSelectedSubject(subjectIndex);

        if (autoLoad)
        {
            // Not awaited; LoadSubjectDeckAsync catches its own failures and shows the empty deck,
            // and autoLoad false lets a caller start the load itself.
            _ = LoadSubjectDeckAsync();
        }
    }

    [RelayCommand]
    private void ShowAnswer()
    {
        // The tap area is disabled while the answer is showing or the deck is empty, so repeated
        // taps do nothing.
        if (!IsTapAreaEnabled || shuffledDeck.Count == 0)
        {
            return;
        }

        IsBackVisible = true;
        IsDividerVisible = true;
        IsTapAreaEnabled = false;
        AreButtonsVisible = true;
    }

    [RelayCommand]
    private void MarkAsGotIt()
    {
        if (shuffledDeck.Count == 0)
        {
            return;
        }

        // The next card moves into the removed slot, so the index already points at it without
        // being incremented.
        shuffledDeck.RemoveAt(currentCardIndex);

        if (shuffledDeck.Count == 0)
        {
            SetEmptyDeckState();
            return;
        }

        // Wraps after the last position is removed, e.g. 3 cards at index 2 leave 2 cards and
        // index 2, which becomes 0.
        if (currentCardIndex >= shuffledDeck.Count)
        {
            currentCardIndex = 0;
        }

        LoadCurrentCard();
    }

    [RelayCommand]
    private void MarkAsAgain()
    {
        if (shuffledDeck.Count == 0)
        {
            return;
        }

        // Keeps the card in the deck and cycles, e.g. with 4 cards index 3 goes to 0.
        currentCardIndex = (currentCardIndex + 1) % shuffledDeck.Count;
        LoadCurrentCard();
    }

    [RelayCommand]
    private async Task ResetDeckAsync()
    {
        // Refetches and reshuffles the whole subject, which brings back cards already marked as
        // known.
        await LoadSubjectDeckAsync();
    }

    [RelayCommand]
    private async Task NavigateToListViewAsync()
    {
        await RefreshSubjectFlashcardsAsync();
        IsFlashcardListViewPresented = true;
        IsFlashcardAddEditViewPresented = false;
    }

    [RelayCommand]
    private void NavigateToAddEditView()
    {
        PrepareNewFlashcardEditor();
        IsFlashcardListViewPresented = false;
        IsFlashcardAddEditViewPresented = true;
    }

    [RelayCommand]
    private void CloseListView()
    {
        IsFlashcardListViewPresented = false;
        IsFlashcardAddEditViewPresented = false;
    }

    [RelayCommand]
    private void EditFlashcard(Flashcard flashcard)
    {
        if (flashcard == null)
        {
            return;
        }

        // Holds the instance shown in SubjectFlashcards, so a save changes that object in place.
        editingFlashcard = flashcard;
        EditorFrontText = flashcard.Front;
        EditorBackText = flashcard.Back;
        AddEditHeaderText = "Edit Flashcard";
        AddEditValidationMessage = string.Empty;
        IsEditMode = true;
        IsFlashcardListViewPresented = false;
        IsFlashcardAddEditViewPresented = true;
    }

    [RelayCommand]
    private async Task DeleteFlashcardAsync(Flashcard flashcard)
    {
        if (flashcard == null)
        {
            return;
        }

        // Kept before the database delete so undo can recreate the card.
        deletedFlashcard = flashcard;
        await databaseService.DeleteFlashcardAsync(flashcard.Id);
        await RefreshSubjectFlashcardsAsync();
        // The reload reshuffles and sends study back to the first card.
        await LoadSubjectDeckAsync();
        ShowBanner("Flashcard deleted", FlashcardBannerType.DeleteWithUndo, autoDismissSeconds: 5);
    }

    [RelayCommand]
    private void CancelAddEdit()
    {
        editingFlashcard = null;
        IsEditMode = false;
        AddEditHeaderText = "Add Flashcard";
        AddEditValidationMessage = string.Empty;
        IsFlashcardAddEditViewPresented = false;
        IsFlashcardListViewPresented = true;
    }

    [RelayCommand]
    private async Task SaveFlashcardAsync()
    {
        // Null editor text counts as empty, and trimming means whitespace-only input fails the
        // check below.
        var front = (EditorFrontText ?? string.Empty).Trim();
        var back = (EditorBackText ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(front) || string.IsNullOrWhiteSpace(back))
        {
            AddEditValidationMessage = "Both front and back are required.";
            return;
        }

        // Captured here because editingFlashcard is cleared before the banner text is chosen.
        var isEditing = editingFlashcard != null;

        if (editingFlashcard == null)
        {
            var newFlashcard = new Flashcard
            {
                Front = front,
                Back = back,
                Subject = subjectKey,
                IsDefault = false
            };

            await databaseService.InsertFlashcardAsync(newFlashcard);
        }
        else
        {
            editingFlashcard.Front = front;
            editingFlashcard.Back = back;
            await databaseService.UpdateFlashcardAsync(editingFlashcard);
        }

        AddEditValidationMessage = string.Empty;
        editingFlashcard = null;
        IsEditMode = false;
        AddEditHeaderText = "Add Flashcard";
        IsFlashcardAddEditViewPresented = false;
        IsFlashcardListViewPresented = true;

        await RefreshSubjectFlashcardsAsync();
        await LoadSubjectDeckAsync();
        ShowBanner(isEditing
                ? "Flashcard updated successfully"
                : "Flashcard added successfully",
            isEditing ? FlashcardBannerType.EditSuccess : FlashcardBannerType.AddSuccess,
            autoDismissSeconds: 3);
    }

    [RelayCommand]
    private void NavigateBack()
    {
        onNavigateBack?.Invoke();
    }

    [RelayCommand]
    private async Task UndoDeleteAsync()
    {
        if (deletedFlashcard == null)
        {
            return;
        }

        // Copies the content but not Id, so the insert creates a new row instead of reusing the
        // deleted one.
        var restored = new Flashcard
        {
            Front = deletedFlashcard.Front,
            Back = deletedFlashcard.Back,
            Subject = deletedFlashcard.Subject,
            IsDefault = deletedFlashcard.IsDefault
        };

        await databaseService.InsertFlashcardAsync(restored);
        deletedFlashcard = null;

        await RefreshSubjectFlashcardsAsync();
        await LoadSubjectDeckAsync();
        // Also cancels the pending five second auto-dismiss.
        DismissBanner();
    }

    [RelayCommand]
    private void DismissBanner()
    {
        // Stops a pending timer, which would otherwise clear a later banner.
        bannerDismissCts?.Cancel();
        IsBannerVisible = false;
        BannerMessage = string.Empty;
        BannerType = FlashcardBannerType.None;
    }

    private async Task LoadSubjectDeckAsync()
    {
        // Waits for any reload already running so they happen one after another.
        await deckLoadLock.WaitAsync();
        try
        {
            var flashcards = await databaseService.GetFlashcardsBySubjectAsync(subjectKey);

            // The manage list is refreshed from the same query, inside the lock.
            ReplaceSubjectFlashcards(flashcards);

            shuffledDeck.Clear();
            shuffledDeck.AddRange(flashcards);
            ShuffleInPlace(shuffledDeck);

            currentCardIndex = 0;

            if (shuffledDeck.Count == 0)
            {
                SetEmptyDeckState();
                return;
            }

            IsEmptyDeckVisible = false;
            IsStudySurfaceVisible = true;
            LoadCurrentCard();
        }
        catch
        {
            SetEmptyDeckState();
        }
        finally
        {
            deckLoadLock.Release();
        }
    }

    private async Task RefreshSubjectFlashcardsAsync()
    {
        var flashcards = await databaseService.GetFlashcardsBySubjectAsync(subjectKey);
        ReplaceSubjectFlashcards(flashcards);
    }

    /// <summary>
    /// Clears and refills the existing collection, because the property has no setter and the
    /// bindings hold this instance.
    /// </summary>
    private void ReplaceSubjectFlashcards(IEnumerable<Flashcard> cards)
    {
        SubjectFlashcards.Clear();
        foreach (var card in cards)
        {
            SubjectFlashcards.Add(card);
        }
    }

    private void PrepareNewFlashcardEditor()
    {
        editingFlashcard = null;
        EditorFrontText = string.Empty;
        EditorBackText = string.Empty;
        AddEditHeaderText = "Add Flashcard";
        AddEditValidationMessage = string.Empty;
        IsEditMode = false;
    }

    /// <summary>
    /// Shows only the front again and re-enables the tap area; progress counts from 1, so index 0
    /// of 5 cards reads "1 of 5".
    /// </summary>
    private void LoadCurrentCard()
    {
        if (shuffledDeck.Count == 0)
        {
            SetEmptyDeckState();
            return;
        }

        var card = shuffledDeck[currentCardIndex];
        CurrentFront = card.Front;
        CurrentBack = card.Back;
        DeckProgressText = $"{currentCardIndex + 1} of {shuffledDeck.Count}";

        IsBackVisible = false;
        IsDividerVisible = false;
        IsTapAreaEnabled = true;
        AreButtonsVisible = false;
    }

    /// <summary>
    /// Disabling the tap area makes ShowAnswer return early until cards are loaded.
    /// </summary>
    private void SetEmptyDeckState()
    {
        CurrentFront = string.Empty;
        CurrentBack = string.Empty;
        DeckProgressText = "0 of 0";

        IsBackVisible = false;
        IsDividerVisible = false;
        IsTapAreaEnabled = false;
        AreButtonsVisible = false;
        IsEmptyDeckVisible = true;
        IsStudySurfaceVisible = false;
    }

    /// <summary>
    /// Any index outside 0 to 3 falls back to Math.
    /// </summary>
    private void SetSelectedSubject(int subjectIndex)
    {
        (subjectKey, SubjectName) = subjectIndex switch
        {
            0 => ("MathSkills", "Math"),
            1 => ("ReadingComprehension", "Reading"),
            2 => ("PhysicalScience", "Physical Science"),
            3 => ("Aviation", "Aviation"),
            _ => ("MathSkills", "Math")
        };

        // Notify computed properties for title bindings
        OnPropertyChanged(nameof(ManageCardsTitle));
        OnPropertyChanged(nameof(FlashcardViewTitle));
    }

    public string ManageCardsTitle => $"{SubjectName} - Manage Cards";
    public string FlashcardViewTitle => $"{SubjectName} Flashcards";

    /// <summary>
    /// Fisher-Yates shuffle: walks from the last index down to 1 and swaps each slot with a random
    /// index from 0 to i inclusive.
    /// </summary>
    private void ShuffleInPlace(IList<Flashcard> cards)
    {
        for (var i = cards.Count - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (cards[i], cards[j]) = (cards[j], cards[i]);
        }
    }

    /// <summary>
    /// Debounce, where each call cancels the previous wait so only the last change in a burst
    /// reaches SaveAsync.
    /// </summary>
    private void QueueTextSizeSave()
    {
        textSizeSaveDebounceCts?.Cancel();
        textSizeSaveDebounceCts = new CancellationTokenSource();
        _ = PersistTextSizeAsync(textSizeSaveDebounceCts.Token);
    }

    private static async Task PersistTextSizeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A newer slider change within 350 ms cancels this wait, and the exception is
            // swallowed below.
            await Task.Delay(350, cancellationToken);
            // Saves whatever the settings service holds now, since OnTextSizePercentageChanged has
            // already set FlashcardTextSize.
            await UserSettingsService.Instance.SaveAsync();
        }
        catch (OperationCanceledException)
        {
            // expected when the slider continues moving
        }
        catch (Exception)
        {
            // Do not block UI for persistence errors
        }
    }

    /// <summary>
    /// The earlier auto-dismiss is cancelled so its timer cannot hide this banner; with
    /// autoDismissSeconds at 0 the banner stays until DismissBanner runs.
    /// </summary>
    private void ShowBanner(string message, FlashcardBannerType type, int autoDismissSeconds = 0)
    {
        bannerDismissCts?.Cancel();
        BannerMessage = message;
        BannerType = type;
        IsBannerVisible = true;

        if (autoDismissSeconds > 0)
        {
            bannerDismissCts = new CancellationTokenSource();
            _ = AutoDismissBannerAsync(autoDismissSeconds, bannerDismissCts.Token);
        }
    }

    private async Task AutoDismissBannerAsync(int seconds, CancellationToken cancellationToken)
    {
        try
        {
            // Runs DismissBanner only if no newer banner or dismissal cancelled the token first.
            await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);
            DismissBanner();
        }
        catch (OperationCanceledException)
        {
            // banner replaced
        }
    }

    partial void OnTextSizePercentageChanged(int value)
    {
        // An out-of-range value is replaced by its clamped value, e.g. 170 becomes 150. That
        // assignment runs this handler again with a valid value, which does the notify and save,
        // so this call returns.
        if (value < 50 || value > 150)
        {
            TextSizePercentage = Math.Clamp(value, 50, 150);
            return;
        }

        OnPropertyChanged(nameof(CardTextFontSize));
        UserSettingsService.Instance.FlashcardTextSize = TextSizePercentage;
        QueueTextSizeSave();
    }

    partial void OnIsFlashcardListViewPresentedChanged(bool value)
    {
        // Both presentation handlers compute the same OR, so the overlay stays up while either
        // view is shown.
        IsManageOverlayPresented = IsFlashcardListViewPresented || IsFlashcardAddEditViewPresented;
    }

    partial void OnIsFlashcardAddEditViewPresentedChanged(bool value)
    {
        IsManageOverlayPresented = IsFlashcardListViewPresented || IsFlashcardAddEditViewPresented;
    }

    partial void OnAddEditValidationMessageChanged(string value)
    {
        // The validation label shows only while there is a message that is not blank.
        IsAddEditValidationVisible = !string.IsNullOrWhiteSpace(value);
    }

}
