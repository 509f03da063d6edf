/*
 * Reports crashes, unobserved task exceptions, content download problems, missing images and user
 * feedback to Sentry, each with its own level, tags and extras. Initialize registers the AppDomain
 * and TaskScheduler handlers once, and those handlers route into LogUnhandledExceptionAsync or
 * LogExceptionAsync. Each Log and Report method captures the event synchronously, swallows its own
 * exceptions and returns a completed Task, so callers may await it or discard it.
 */
using System;
using Sentry;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Error reporting façade for Windows using Sentry.
/// </summary>
public sealed class ErrorReportingService
{
    public static ErrorReportingService Instance => Singleton.Value;

    private static readonly Lazy<ErrorReportingService> Singleton = new(() => new ErrorReportingService());

    /// <summary>
    /// Guarded by registrationLock, so repeated or concurrent Initialize calls register the
    /// handlers only once.
    /// </summary>
    private bool handlersRegistered = false;
    private readonly object registrationLock = new object();

    private ErrorReportingService()
    {
        // Don't automatically register here - call Initialize() explicitly when ready
    }

    /// <summary>
    /// Explicitly initialize and register error handlers.
    /// Call this once during app startup.
    /// </summary>
    public void Initialize()
    {
        lock (registrationLock)
        {
            if (!handlersRegistered)
            {
                System.AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
                handlersRegistered = true;
            }
        }
    }

    private void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs args)
    {
        try
        {
            // An ExceptionObject that is not an Exception is ignored.
            if (args.ExceptionObject is Exception ex)
            {
                // When terminating, the handler name goes in as a tag argument and the event is
                // Fatal and marked unhandled. The thread then blocks for up to 2 seconds while
                // Sentry flushes, before the process exits. Otherwise handler_type is added to the
                // metadata so LogExceptionAsync turns it into a tag.
                var metadata = new Dictionary<string, object> { { "is_terminating", args.IsTerminating } };

                // Check if app is actually terminating - don't try to do async work if so
                if (args.IsTerminating)
                {
                    // Synchronously log without async operations
                    LogUnhandledExceptionAsync(ex, "AppDomain.UnhandledException", metadata);
                    // Give Sentry time to send the event before process exits
                    Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
                }
                else
                {
                    metadata.Add("handler_type", "AppDomain.UnhandledException");
                    _ = LogExceptionAsync(ex, metadata);
                }
            }
        }
        catch (Exception)
        {
            // Swallow to avoid crash loop in error handler
        }
    }

    private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs args)
    {
        try
        {
            // Logs first, then marks the exception as observed for the TaskScheduler.
            _ = LogExceptionAsync(args.Exception, new Dictionary<string, object> { { "handler_type", "TaskScheduler.UnobservedTaskException" } });
            args.SetObserved();
        }
        catch (Exception)
        {
            // Swallow to avoid crash loop in error handler
        }
    }

    /// <summary>
    /// Marks the exception's mechanism as unhandled, sets the level to Fatal and tags handler_type.
    /// Each metadata value is stored as its string form, with null stored as "null".
    /// </summary>
    public Task LogUnhandledExceptionAsync(Exception exception, string handlerType, Dictionary<string, object>? metadata = null)
    {
        try
        {
            // Mark the exception mechanism as unhandled so Sentry records the application as terminating.
            exception.SetSentryMechanism(handlerType, handled: false);

            // The scope callback configures only this captured event.
            SentrySdk.CaptureException(exception, scope =>
            {
                scope.Level = SentryLevel.Fatal;
                scope.SetTag("handler_type", handlerType);

                if (metadata != null && metadata.Count > 0)
                {
                    foreach (var kvp in metadata)
                    {
                        scope.SetExtra(kvp.Key, kvp.Value?.ToString() ?? "null");
                    }
                }
            });
        }
        catch (Exception)
        {
            // Swallow to avoid crash loop in error handler
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets no level, and tags handler_type only when the metadata holds a non-blank value for it;
    /// every entry is still stored as an extra.
    /// </summary>
    public Task LogExceptionAsync(Exception exception, Dictionary<string, object>? metadata = null)
    {
        try
        {
            SentrySdk.CaptureException(exception, scope =>
            {
                if (metadata != null && metadata.Count > 0)
                {
                    foreach (var kvp in metadata)
                    {
                        scope.SetExtra(kvp.Key, kvp.Value?.ToString() ?? "null");
                    }

                    // Add handler_type as a tag if it's in the metadata
                    if (metadata.TryGetValue("handler_type", out var handlerType))
                    {
                        var handlerTypeStr = handlerType?.ToString();
                        if (!string.IsNullOrWhiteSpace(handlerTypeStr))
                        {
                            scope.SetTag("handler_type", handlerTypeStr);
                        }
                    }
                }
            });
        }
        catch (Exception)
        {
            // Swallow to avoid crash loop in error handler
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A supplied exception is captured as an exception; otherwise a Warning message is sent.
    /// Trace: stage "extract", message "disk full" gives "Content download degraded (extract): disk
    /// full". Both paths share ApplyDownloadScope.
    /// </summary>
    public Task LogDownloadErrorAsync(
        string errorMessage,
        string version,
        string stage,
        Exception? exception = null,
        Dictionary<string, object>? additionalData = null)
    {
        try
        {
            if (exception is not null)
            {
                SentrySdk.CaptureException(exception, scope =>
                {
                    ApplyDownloadScope(scope, stage, version, errorMessage, additionalData);
                });
            }
            else
            {
                SentrySdk.CaptureMessage($"Content download degraded ({stage}): {errorMessage}", scope =>
                {
                    ApplyDownloadScope(scope, stage, version, errorMessage, additionalData);
                }, SentryLevel.Warning);
            }
        }
        catch (Exception)
        {
            // Swallow to avoid crash loop in error handler
        }

        return Task.CompletedTask;
    }

    public Task ReportMissingImageRenderedAsync(string imageName, string failureKind)
    {
        try
        {
            // Trace: failureKind "decode", imageName "a.png" gives "Missing image rendered
            // (decode): a.png"; a blank failureKind is tagged "unknown".
            SentrySdk.CaptureMessage($"Missing image rendered ({failureKind}): {imageName}", scope =>
            {
                scope.Level = SentryLevel.Warning;
                scope.SetTag("error_category", "missing_image");
                scope.SetTag("image_failure_kind", string.IsNullOrWhiteSpace(failureKind) ? "unknown" : failureKind);
                scope.SetTag("packaged", AppVersionService.Instance.IsRunningPackaged ? "true" : "false");
                scope.SetExtra("image_name", imageName ?? string.Empty);
                scope.SetExtra("app_version", AppVersionService.Instance.GetCurrentAppVersion());
            }, SentryLevel.Warning);
        }
        catch (Exception)
        {
            // Swallow to avoid crash loop in error handler.
        }

        return Task.CompletedTask;
    }

    public Task LogFeedbackAsync(string feedbackMessage, Dictionary<string, object>? metadata = null)
    {
        // Blank or whitespace feedback sends nothing.
        if (string.IsNullOrWhiteSpace(feedbackMessage))
            return Task.CompletedTask;

        try
        {
            string message = feedbackMessage.Trim();
            if (metadata != null && metadata.Count > 0)
            {
                // Trace: "Nice app " with {screen=home, count=3} becomes "Nice app\nMetadata:
                // screen=home, count=3".
                message = $"{message}\nMetadata: {FormatMetadata(metadata)}";
            }

            SentrySdk.CaptureMessage(message, SentryLevel.Info);
        }
        catch (Exception)
        {
            // Swallow to avoid crash loop in error handler
        }

        return Task.CompletedTask;
    }

    private static string FormatMetadata(Dictionary<string, object> metadata)
    {
        var parts = new List<string>(metadata.Count);
        foreach (var kvp in metadata)
        {
            // Values go through string interpolation, and null values are shown as "null".
            parts.Add($"{kvp.Key}={kvp.Value ?? "null"}");
        }
        return string.Join(", ", parts);
    }

    private static void ApplyDownloadScope(
        Scope scope,
        string stage,
        string version,
        string errorMessage,
        Dictionary<string, object>? additionalData)
    {
        // A blank stage or version is tagged "unknown" and a null message becomes empty. The
        // extras from additionalData are set after the fixed ones.
        scope.Level = SentryLevel.Warning;
        scope.SetTag("error_category", "download_error");
        scope.SetTag("download_stage", string.IsNullOrWhiteSpace(stage) ? "unknown" : stage);
        scope.SetTag("download_version", string.IsNullOrWhiteSpace(version) ? "unknown" : version);
        scope.SetTag("packaged", AppVersionService.Instance.IsRunningPackaged ? "true" : "false");
        scope.SetExtra("app_version", AppVersionService.Instance.GetCurrentAppVersion());
        scope.SetExtra("download_message", errorMessage ?? string.Empty);

        if (additionalData != null && additionalData.Count > 0)
        {
            foreach (var kvp in additionalData)
            {
                scope.SetExtra(kvp.Key, kvp.Value?.ToString() ?? "null");
            }
        }
    }
}
