/*
 * Every submission is first captured as a PendingSubmission, with its question or test objects
 * stored as JSON text, so a live send and a queued send use the same record. SendAsync turns that
 * record into the FeedbackManager call for its surface. Live sends race a 30-second timeout.
 * Queued records are sent one at a time by FlushPendingQueueAsync, and only the ids that succeeded
 * are passed to RemovePending.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using static AFOQTTBASPrep.Services.FeedbackManager;

namespace AFOQTTBASPrep.Views.Feedback;

/// <summary>
/// Sends a report sheet through FeedbackManager under the sheet's report id. With no internet the
/// report is queued in ReportSheetLocalStore instead, and FlushPendingQueueAsync sends the queue
/// the next time a sheet opens while online.
/// </summary>
public static class ReportSheetSubmissionCoordinator
{
    private static readonly TimeSpan SubmitTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Taken with a zero wait, so a flush that finds one already running returns at once instead of
    /// waiting.
    /// </summary>
    private static readonly SemaphoreSlim FlushLock = new(1, 1);

    public static async Task<ReportSheetSubmitOutcome> SubmitAsync(
        ReportSheetRequest request,
        IssueCategory category,
        string details,
        string reportId)
    {
        // The report id becomes FeedbackId; it identifies the record both in the queue and when it
        // is removed after a later send.
        var pending = new ReportSheetLocalStore.PendingSubmission
        {
            Surface = request.Surface,
            DraftKey = request.DraftKey,
            Category = category.ToString(),
            Description = details ?? string.Empty,
            SubjectTitle = request.SubjectTitle,
            LessonId = request.LessonId,
            LessonName = request.LessonName,
            ReviewQuestionJson = request.ReviewQuestion is null ? null : JsonSerializer.Serialize(request.ReviewQuestion),
            TestQuestionJson = request.TestQuestion is null ? null : JsonSerializer.Serialize(request.TestQuestion),
            CompletedTestJson = request.CompletedTestData is null ? null : JsonSerializer.Serialize(request.CompletedTestData),
            FeedbackId = reportId,
            QueuedAtUtc = DateTime.UtcNow,
        };

        // Offline, nothing is sent and the caller gets QueuedOffline at once.
        if (!TransientNetworkPolicy.IsInternetAvailable())
        {
            ReportSheetLocalStore.QueuePending(pending);
            return ReportSheetSubmitOutcome.QueuedOffline;
        }

        using var timeout = new CancellationTokenSource();
        var send = SendAsync(pending, timeout.Token);
        // If the 30-second delay finishes first, the token is cancelled and TimedOut is returned
        // without waiting any longer for the send.
        if (await Task.WhenAny(send, Task.Delay(SubmitTimeout)).ConfigureAwait(false) != send)
        {
            timeout.Cancel();
            return ReportSheetSubmitOutcome.TimedOut;
        }

        // The send finished in time; its bool result picks Success or Failed.
        return await send.ConfigureAwait(false) ? ReportSheetSubmitOutcome.Success : ReportSheetSubmitOutcome.Failed;
    }

    public static async Task FlushPendingQueueAsync()
    {
        // The connectivity check comes before taking the lock, so an offline call never touches
        // the lock.
        if (!TransientNetworkPolicy.IsInternetAvailable() || !await FlushLock.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            var sent = new List<string>();
            // Records are sent one after another with no timeout; a record with a blank FeedbackId
            // or a failed send is never passed to RemovePending.
            foreach (var pending in ReportSheetLocalStore.LoadPendingQueue())
            {
                if (!string.IsNullOrWhiteSpace(pending.FeedbackId) && await SendAsync(pending, CancellationToken.None).ConfigureAwait(false))
                {
                    sent.Add(pending.FeedbackId!);
                }
            }

            // RemovePending is called once with all sent ids, and only if at least one was sent.
            if (sent.Count > 0)
            {
                ReportSheetLocalStore.RemovePending(sent);
            }
        }
        finally
        {
            FlushLock.Release();
        }
    }

    private static Task<bool> SendAsync(ReportSheetLocalStore.PendingSubmission pending, CancellationToken cancellationToken)
    {
        var feedback = FeedbackManager.Instance;
        var email = ResolveSubmitterEmail();
        // The category is stored as the enum name; a name that no longer parses is sent as Other.
        var category = Enum.TryParse<IssueCategory>(pending.Category, out var parsed) ? parsed : IssueCategory.Other;
        var description = pending.Description;

        // Every surface not listed below, including subject reports, goes through
        // SubmitSubjectFeedbackAsync.
        switch (pending.Surface)
        {
            case ReportSheetSurface.Lesson:
                return feedback.SubmitLessonFeedbackAsync(pending.LessonId, pending.LessonName, category, description, email, string.Empty, cancellationToken, pending.FeedbackId);
            case ReportSheetSurface.ReviewQuestion:
                // A missing or unreadable review question is sent as an empty ReviewQuestion
                // rather than null.
                return feedback.SubmitLessonReviewQuestionFeedbackAsync(pending.LessonId, pending.LessonName,
                    Read<ReviewQuestion>(pending.ReviewQuestionJson) ?? new ReviewQuestion(), category, description, email, string.Empty, cancellationToken, pending.FeedbackId);
            case ReportSheetSurface.TestQuestion:
                // Here and for whole tests, a missing or unreadable JSON value is passed on as
                // null.
                return feedback.SubmitTestQuestionFeedbackAsync(Read<CompletedQuestionResult>(pending.TestQuestionJson),
                    category, description, email, string.Empty, cancellationToken, pending.FeedbackId);
            case ReportSheetSurface.WholeTest:
                return feedback.SubmitTestReviewFeedbackAsync(Read<CompletedTestData>(pending.CompletedTestJson),
                    category, description, email, string.Empty, cancellationToken, pending.FeedbackId);
            default:
                return feedback.SubmitSubjectFeedbackAsync(pending.SubjectTitle, category, description, email, string.Empty, cancellationToken, pending.FeedbackId);
        }
    }

    /// <summary>
    /// Returns null for blank or malformed JSON instead of throwing, so one bad queued record
    /// cannot stop SendAsync.
    /// </summary>
    private static T? Read<T>(string? json) where T : class
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
