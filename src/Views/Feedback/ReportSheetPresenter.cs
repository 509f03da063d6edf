/*
 * Opens the report sheet for each entry point. Each typed Show method builds a ReportSheetRequest
 * through the matching factory and passes it to ShowAsync. ShowAsync returns at once for a null
 * request or root. Otherwise it starts a background flush of queued submissions without awaiting
 * it, then creates a ReportSheetDialog and awaits its ShowAsync.
 */
using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;

namespace AFOQTTBASPrep.Views.Feedback;

public static class ReportSheetPresenter
{
    public static async Task ShowSubjectAsync(string? subjectTitle, XamlRoot xamlRoot)
        => await ShowAsync(ReportSheetRequest.ForSubject(subjectTitle), xamlRoot);

    public static async Task ShowLessonAsync(string? lessonId, string? lessonTitle, XamlRoot xamlRoot)
        => await ShowAsync(ReportSheetRequest.ForLesson(lessonId, lessonTitle), xamlRoot);

    public static async Task ShowReviewQuestionAsync(
        string? lessonId,
        string? lessonTitle,
        ReviewQuestion? reviewQuestion,
        int questionNumber,
        int questionTotal,
        XamlRoot xamlRoot,
        bool fromExplanation = false)
        => await ShowAsync(
            ReportSheetRequest.ForReviewQuestion(lessonId, lessonTitle, reviewQuestion, questionNumber, questionTotal, fromExplanation),
            xamlRoot);

    public static async Task ShowTestQuestionAsync(
        CompletedQuestionResult? testQuestion,
        int questionNumber,
        int questionTotal,
        TestSubject? testSubject,
        XamlRoot xamlRoot)
        => await ShowAsync(
            ReportSheetRequest.ForTestQuestion(testQuestion, questionNumber, questionTotal, testSubject),
            xamlRoot);

    public static async Task ShowWholeTestAsync(CompletedTestData? completedTest, XamlRoot xamlRoot)
        => await ShowAsync(ReportSheetRequest.ForWholeTest(completedTest), xamlRoot);

    public static async Task ShowFullAfoqtTestAsync(FullAfoqtResultSnapshot snapshot, XamlRoot xamlRoot, Guid runSessionId = default)
        => await ShowAsync(ReportSheetRequest.ForFullAfoqtTest(snapshot, runSessionId), xamlRoot);

    public static async Task ShowFullTbasTestAsync(Services.FullTbasResultSnapshot snapshot, XamlRoot xamlRoot, Guid runSessionId = default)
        => await ShowAsync(ReportSheetRequest.ForFullTbasTest(snapshot, runSessionId), xamlRoot);

    public static async Task ShowAsync(ReportSheetRequest? request, XamlRoot xamlRoot)
    {
        if (request == null || xamlRoot == null)
            return;

        // Runs on the thread pool and is not awaited, so showing the dialog doesn't wait on the
        // flush. The flush's result and any exception are not observed here.
        _ = Task.Run(() => ReportSheetSubmissionCoordinator.FlushPendingQueueAsync());

        // The dialog uses the main window's content root when App.CurrentWindow is a MainWindow
        // with content. Otherwise it falls back to the root the caller passed.
        var dialog = new ReportSheetDialog(request)
        {
            XamlRoot = (App.CurrentWindow as MainWindow)?.Content?.XamlRoot ?? xamlRoot
        };

        await dialog.ShowAsync();
    }
}
