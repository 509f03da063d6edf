/*
 * Most tests work on shared singletons (DatabaseService, EntitlementService, UserProgressService,
 * LandscapeLayoutPreferences), so state carries across tests and each test either reads only what
 * it owns or first drives the singleton to a known state. Flashcard view models are built with a
 * subject index and autoLoad set to false. Each test fills the deck or list itself with the reset
 * or list-view command before asserting. The layout and markup tests call static helpers directly
 * and need no setup.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.ViewModels;

namespace AFOQTTBASPrep.Tests;

/// <summary>
/// Syllabus, lessons, lesson review, flashcards and the markup/math helpers they rest on.
/// </summary>
public class SyllabusTests
{
    // --- Flashcards -------------------------------------------------------------------------

    [Fact]
    public async Task EmptyTableIsSeededWithTheDefaultCardsOfEachSubject()
    {
        // Only cards flagged IsDefault are counted, so user cards that other tests add to the same
        // table do not change these numbers.
        var database = DatabaseService.Instance;

        // 111 is the whole bundled set; the three subjects checked here hold 27 + 8 + 46 = 81 of
        // them, and the rest belong to subjects not checked.
        Assert.Equal(111, DefaultFlashcardData.GetDefaultFlashcards().Count);
        Assert.Equal(27, (await database.GetFlashcardsBySubjectAsync("MathSkills")).Count(card => card.IsDefault));
        Assert.Equal(8, (await database.GetFlashcardsBySubjectAsync("ReadingComprehension")).Count(card => card.IsDefault));
        Assert.Equal(46, (await database.GetFlashcardsBySubjectAsync("PhysicalScience")).Count(card => card.IsDefault));
    }

    [Fact]
    public async Task StudyingADeckShowsTheAnswerAndGotItEmptiesTheDeckUntilReset()
    {
        // Reading holds 8 default cards.
        var viewModel = new FlashcardViewModel(DatabaseService.Instance, 1, autoLoad: false);
        // With autoLoad off, the deck is filled only when this reset runs; the deck then starts at
        // its first card.
        await viewModel.ResetDeckCommand.ExecuteAsync(null);
        // The deck size is read back, so the progress texts below follow whatever the reset
        // loaded.
        var deckSize = viewModel.SubjectFlashcards.Count;
        Assert.Equal($"1 of {deckSize}", viewModel.DeckProgressText);

        viewModel.ShowAnswerCommand.Execute(null);
        Assert.True(viewModel.IsBackVisible);
        Assert.True(viewModel.AreButtonsVisible);

        // Again keeps the card in the deck; Got it removes it.
        viewModel.MarkAsAgainCommand.Execute(null);
        Assert.False(viewModel.IsBackVisible);
        // Again moves on to the next card, so progress goes from 1 to 2 while the total stays at
        // deckSize.
        Assert.Equal($"2 of {deckSize}", viewModel.DeckProgressText);

        // The card marked Again is still in the deck, so deckSize presses of Got it are needed to
        // empty it, leaving "0 of 0".
        for (var i = 0; i < deckSize; i++)
        {
            viewModel.MarkAsGotItCommand.Execute(null);
        }

        Assert.True(viewModel.IsEmptyDeckVisible);
        Assert.False(viewModel.IsStudySurfaceVisible);
        Assert.Equal("0 of 0", viewModel.DeckProgressText);

        // Resetting after the deck is empty brings every card back and returns to the first one.
        await viewModel.ResetDeckCommand.ExecuteAsync(null);
        Assert.False(viewModel.IsEmptyDeckVisible);
        Assert.Equal($"1 of {deckSize}", viewModel.DeckProgressText);
    }

    [Fact]
    public async Task SavingACardWithoutABackShowsTheValidationMessageAndStoresNothing()
    {
        // Index 2 is the PhysicalScience deck, which the database check at the end counts.
        var viewModel = new FlashcardViewModel(DatabaseService.Instance, 2, autoLoad: false);
        await viewModel.NavigateToListViewCommand.ExecuteAsync(null);
        var before = viewModel.SubjectFlashcards.Count;

        viewModel.NavigateToAddEditViewCommand.Execute(null);
        viewModel.EditorFrontText = "Front only";
        // A back made only of spaces counts as empty, so the save fails validation.
        viewModel.EditorBackText = "   ";
        await viewModel.SaveFlashcardCommand.ExecuteAsync(null);

        Assert.Equal("Both front and back are required.", viewModel.AddEditValidationMessage);
        Assert.True(viewModel.IsAddEditValidationVisible);
        Assert.True(viewModel.IsFlashcardAddEditViewPresented);
        // The unchanged database count shows that the failed save inserted nothing.
        Assert.Equal(before, (await DatabaseService.Instance.GetFlashcardsBySubjectAsync("PhysicalScience")).Count);
    }

    [Fact]
    public async Task AddEditDeleteAndUndoAManagedCard()
    {
        var viewModel = new FlashcardViewModel(DatabaseService.Instance, 3, autoLoad: false);
        await viewModel.NavigateToListViewCommand.ExecuteAsync(null);
        var before = viewModel.SubjectFlashcards.Count;

        viewModel.NavigateToAddEditViewCommand.Execute(null);
        // The padding around the front text is dropped on save, as the exact match on "VFR" below
        // shows.
        viewModel.EditorFrontText = "  VFR  ";
        viewModel.EditorBackText = "Visual Flight Rules";
        await viewModel.SaveFlashcardCommand.ExecuteAsync(null);

        var added = Assert.Single(viewModel.SubjectFlashcards, card => card.Front == "VFR");
        Assert.False(added.IsDefault);
        // Index 3 files the new card under Aviation, and a card the user adds is never a default
        // card.
        Assert.Equal("Aviation", added.Subject);
        Assert.Equal(FlashcardBannerType.AddSuccess, viewModel.BannerType);
        Assert.True(viewModel.IsFlashcardListViewPresented);

        viewModel.EditFlashcardCommand.Execute(added);
        Assert.Equal("Edit Flashcard", viewModel.AddEditHeaderText);
        viewModel.EditorBackText = "Visual Flight Rules (edited)";
        await viewModel.SaveFlashcardCommand.ExecuteAsync(null);
        Assert.Equal(FlashcardBannerType.EditSuccess, viewModel.BannerType);
        // Editing replaces the card in place, so the list holds before + 1 cards, not before + 2.
        Assert.Equal(before + 1, viewModel.SubjectFlashcards.Count);

        var edited = viewModel.SubjectFlashcards.Single(card => card.Front == "VFR");
        Assert.Equal("Visual Flight Rules (edited)", edited.Back);

        await viewModel.DeleteFlashcardCommand.ExecuteAsync(edited);
        Assert.Equal(before, viewModel.SubjectFlashcards.Count);
        Assert.Equal(FlashcardBannerType.DeleteWithUndo, viewModel.BannerType);
        Assert.True(viewModel.IsBannerVisible);

        // Undo brings the deleted card back as a user card and hides the banner.
        await viewModel.UndoDeleteCommand.ExecuteAsync(null);
        Assert.False(viewModel.IsBannerVisible);
        Assert.Contains(viewModel.SubjectFlashcards, card => card.Front == "VFR" && !card.IsDefault);

        // The card is deleted again and the banner dismissed, which clears the pending undo.
        await viewModel.DeleteFlashcardCommand.ExecuteAsync(viewModel.SubjectFlashcards.Single(card => card.Front == "VFR"));
        viewModel.DismissBannerCommand.Execute(null);
        // With the banner dismissed there is nothing left to undo for a later delete to clash with.
        Assert.Equal(FlashcardBannerType.None, viewModel.BannerType);
    }

    // --- Lessons ----------------------------------------------------------------------------

    [Fact]
    public void FreeUsersSeeOnlyTheFreeLessonsUnlocked()
    {
        // SyllabusTrack holds a brush, which the reference Uno assembly of the tests cannot
        // create, so the rule the lesson list applies per lesson is called directly.
        var entitlement = EntitlementService.Instance;
        // The test needs a free account, so it fails if an earlier step left full access on the
        // singleton.
        Assert.False(entitlement.HasFullAccess);

        // Overview lessons stay open at any index; math opens at indices 0 and 1 and locks at 2.
        Assert.False(entitlement.IsLessonLocked("overview", "any_overview_lesson", 5));
        Assert.False(entitlement.IsLessonLocked("math", "lesson_math_a", 0));
        Assert.False(entitlement.IsLessonLocked("math", "lesson_math_b", 1));
        Assert.True(entitlement.IsLessonLocked("math", "lesson_math_c", 2));
        // At index 3, where position alone would lock a math lesson, this id is still treated as a
        // free lesson despite its leading space and capitals.
        Assert.False(entitlement.IsLessonLocked("math", " Lesson_Math_Types_Of_Numbers_002", 3));
        // A reading lesson locks even at index 0, and a math lesson with an empty id locks even at
        // index 0.
        Assert.True(entitlement.IsLessonLocked("reading", "lesson_reading_word_roots_001", 0));
        Assert.True(entitlement.IsLessonLocked("math", "", 0));
    }

    [Fact]
    public async Task FinishingAReviewMarksTheLessonCompleteInSqlite()
    {
        // The callback passed in does nothing; only the view model's state and the stored progress
        // are checked.
        var viewModel = new LessonReviewViewModel(() => { });
        viewModel.SetLessonReview("science", "lesson_science_review_test", "Forces", [new ReviewQuestion { QuestionId = "q1" }]);

        // Completion records the lesson through UserProgressService, which is then read back from
        // SQLite below.
        await viewModel.CompleteReviewAsync();

        Assert.True(viewModel.IsReviewCompleted);
        var progress = await UserProgressService.Instance.GetLessonProgressAsync("science", "lesson_science_review_test");
        Assert.True(progress.IsCompleted);
        Assert.NotNull(progress.CompletedDate);
        Assert.Contains(await UserProgressService.Instance.GetAllCompletedLessonsAsync(),
            lesson => lesson.TrackId == "science" && lesson.LessonId == "lesson_science_review_test");

        // Finishing the same review again updates the one row instead of adding another.
        await viewModel.CompleteReviewAsync();
        // Single proves that the second completion updated the existing row instead of adding
        // another.
        Assert.Single(await UserProgressService.Instance.GetAllCompletedLessonsAsync(),
            lesson => lesson.LessonId == "lesson_science_review_test");
    }

    [Fact]
    public async Task AReviewWithoutALessonIdRecordsNothing()
    {
        var viewModel = new LessonReviewViewModel(() => { });
        // An empty lesson id with a null question list: completion records nothing, and the view
        // shows zero questions instead of failing.
        viewModel.SetLessonReview("science", "", "Untitled", null!);

        await viewModel.CompleteReviewAsync();

        Assert.False(viewModel.IsReviewCompleted);
        Assert.False(viewModel.NextQuestionCommand.CanExecute(null));
        Assert.Equal("Question 0 of 0", viewModel.QuestionNumberDisplay);
    }

    [Fact]
    public void NextStopsAtTheLastReviewQuestion()
    {
        var viewModel = new LessonReviewViewModel(() => { });
        viewModel.SetLessonReview("math", "l1", "Lesson", [new ReviewQuestion { QuestionId = "q1" }, new ReviewQuestion { QuestionId = "q2" }]);

        // Moving from q1 to q2 reaches the last question of two.
        viewModel.NextQuestionCommand.Execute(null);

        Assert.Equal("q2", viewModel.CurrentQuestion?.QuestionId);
        Assert.Equal("Question 2 of 2", viewModel.QuestionNumberDisplay);
        // At the last question the Next command can no longer run.
        Assert.False(viewModel.NextQuestionCommand.CanExecute(null));
    }

    // --- Layout and markup ------------------------------------------------------------------

    [Fact]
    public void SwapPanelsCyclesStackedLeftRightAndKeepsTheGuidelineInRange()
    {
        var preferences = LandscapeLayoutPreferences.Instance;
        // Cycles until the layout is stacked, so the checks start from a known mode whatever an
        // earlier test left on the singleton.
        while (preferences.IsSplitLayout)
        {
            preferences.CycleLayoutMode();
        }

        // From stacked mode the cycle goes to split with the question on the left, then split with
        // the question on the right, then back to stacked.
        preferences.CycleLayoutMode();
        Assert.True(preferences.IsSplitLayout);
        Assert.True(preferences.IsQuestionOnLeft);

        preferences.CycleLayoutMode();
        Assert.True(preferences.IsSplitLayout);
        Assert.False(preferences.IsQuestionOnLeft);

        preferences.CycleLayoutMode();
        Assert.False(preferences.IsSplitLayout);

        // A transient guideline of 0.05 is raised to MinGuideline, and ClampGuideline(2) is
        // lowered to MaxGuideline.
        preferences.UpdateGuidelineTransient(0.05);
        Assert.Equal(LandscapeLayoutPreferences.MinGuideline, preferences.GuidelinePercent);
        Assert.Equal(LandscapeLayoutPreferences.MaxGuideline, LandscapeLayoutPreferences.ClampGuideline(2));
        // The expected width is 300 * 0.75 - 30 = 195, not 300 * 0.9 - 30, so the 0.9 passed in is
        // not used as given.
        Assert.Equal(300 * 0.75 - 30, MarkupParser.GetQuestionPaneWidth(300, 0.9, isQuestionOnLeft: true));
    }

    [Fact]
    public void StripMarkupKeepsTheTextOfEachConstruct()
    {
        // Every construct keeps only its inner text: bold, italic, sup, sub, size and color lose
        // their markers, and fraction and math keep their payload.
        var plain = MarkupParser.StripMarkup(
            "**Bold** _italic_ x<sup>2</sup> H<sub>2</sub>O <size:30>big</size> <color:#FF0000>red</color> [fraction:1/2] [math:3+4]");

        Assert.Equal("Bold italic x2 H2O big red 1/2 3+4", plain);
    }

    [Fact]
    public void MatrixTokensRenderAsReferencesAndBadMatricesAreRejected()
    {
        // Builds the canonical token for a 2 by 2 grid.
        var token = MatrixV1Contract.CanonicalMarkup([["1", "2"], ["3", "4"]]);
        // The second matrix is ragged, with one cell in its first row and two in its second.
        var prepared = MatrixV1Contract.PrepareForRendering($"A = {token} and B = [matrix:{{\"rows\":[{{\"cells\":[\"1\"]}},{{\"cells\":[\"1\",\"2\"]}}]}}].");

        // Tokens are numbered in order whether valid or not: the valid matrix becomes m0 and has a
        // stored value, while the ragged one becomes x1 and has none.
        Assert.Equal("A = [matrixV1Ref:m0] and B = [matrixV1Ref:x1].", prepared.Text);
        Assert.Equal(2, prepared.Values["m0"].ColumnCount);
        Assert.False(prepared.Values.ContainsKey("x1"));
        // StripMarkup shows every matrix token as [Matrix], even the empty [matrix:{}].
        Assert.Equal("A = [Matrix] and B = [Matrix].", MarkupParser.StripMarkup($"A = {token} and B = [matrix:{{}}]."));

        // Rows of one and two cells give RaggedRows, and a null cell gives EmptyCell.
        Assert.Equal(MatrixV1ErrorCategory.RaggedRows, MatrixV1Contract.NormalizeAnswerText("[matrix:{\"rows\":[{\"cells\":[\"1\"]},{\"cells\":[\"1\",\"2\"]}]}]").ErrorCategory);
        Assert.Equal(MatrixV1ErrorCategory.EmptyCell, MatrixV1Contract.NormalizeAnswerText("[matrix:{\"rows\":[{\"cells\":[null]}]}]").ErrorCategory);
        // Passing matrix.v2 in the capability list gives UnsupportedCapability, even for the plain
        // text x.
        Assert.Equal(MatrixV1ErrorCategory.UnsupportedCapability, MatrixV1Contract.ValidateMarkupText("x", ["matrix.v2"], out _));
        // Each error category has a fixed snake_case name, such as ragged_rows for RaggedRows.
        Assert.Equal("ragged_rows", MatrixV1Contract.GetStableErrorName(MatrixV1ErrorCategory.RaggedRows));
    }
}
