/*
 * Tracks one download session at a time for data binding, holding the file tasks, byte totals and
 * a short history of progress samples. Callers start a session, add a task per file, report byte
 * progress or completion per task, set the status, and finish with complete, fail or cancel before
 * clearing. The session's completed bytes are kept as a running sum of per-task changes, and each
 * progress update records a timestamped sample used for speed and time-remaining estimates.
 * Progress, speed and time values are computed on read, so every change raises PropertyChanged for
 * all of them.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AFOQTTBASPrep.Services;

public sealed class DownloadProgressTracker : INotifyPropertyChanged
{
    public static DownloadProgressTracker Instance => Singleton.Value;

    public event PropertyChangedEventHandler? PropertyChanged;

    public DownloadSession? CurrentSession
    {
        get => currentSession;
        private set => SetProperty(ref currentSession, value);
    }

    /// <summary>
    /// Downloaded still counts as active; Completed, Failed and Cancelled do not.
    /// </summary>
    public bool IsDownloadActive =>
        CurrentSession?.Status is DownloadSessionStatus.Preparing
            or DownloadSessionStatus.Downloading
            or DownloadSessionStatus.Downloaded;

    public double OverallProgress => CurrentSession?.OverallProgress ?? 0;

    public int CompletedFiles => CurrentSession?.CompletedFiles ?? 0;

    public int TotalFiles => CurrentSession?.TotalFiles ?? 0;

    /// <summary>
    /// Result is in seconds. For example, with 1000 total bytes, 400 done and 100 bytes per second,
    /// it returns 6.
    /// </summary>
    public double EstimatedTimeRemaining
    {
        get
        {
            if (CurrentSession is null || CurrentSession.TotalBytes <= 0)
            {
                return 0;
            }

            var bytesPerSecond = DownloadSpeed;
            if (bytesPerSecond <= 0)
            {
                return 0;
            }

            var remainingBytes = Math.Max(0, CurrentSession.TotalBytes - CurrentSession.CompletedBytes);
            return remainingBytes / bytesPerSecond;
        }
    }

    public double DownloadSpeed
    {
        get
        {
            lock (historyLock)
            {
                if (progressHistory.Count < 2)
                {
                    return 0;
                }

                // Averages across up to the last 10 of at most 20 samples. Samples of 1000 bytes
                // and then 3000 bytes four seconds later give 500 bytes per second.
                var recent = progressHistory.TakeLast(Math.Min(10, progressHistory.Count)).ToList();
                if (recent.Count < 2)
                {
                    return 0;
                }

                var first = recent.First();
                var last = recent.Last();
                var elapsed = (last.Time - first.Time).TotalSeconds;
                if (elapsed <= 0)
                {
                    return 0;
                }

                return (last.Bytes - first.Bytes) / elapsed;
            }
        }
    }

    public string FormattedTimeRemaining => FormatTimeRemaining(EstimatedTimeRemaining);

    /// <summary>
    /// Replaces any earlier session; TotalBytes starts at 0 and grows only through AddDownloadTask,
    /// and old speed samples are cleared.
    /// </summary>
    public void StartSession(string version, int estimatedTotalFiles)
    {
        CurrentSession = new DownloadSession
        {
            SessionId = Guid.NewGuid().ToString("N"),
            Version = version,
            StartTime = DateTime.UtcNow,
            Status = DownloadSessionStatus.Preparing,
            TotalBytes = 0
        };

        lock (historyLock)
        {
            progressHistory.Clear();
        }

        NotifySessionChanged();
    }

    public void AddDownloadTask(string taskId, string fileName, long totalBytes)
    {
        if (CurrentSession is null)
        {
            return;
        }

        // Sizes of 0 or less are counted as 1 byte, so task and session totals stay positive and
        // progress ratios stay defined.
        CurrentSession.Tasks.Add(new DownloadTask
        {
            TaskId = taskId,
            FileName = fileName,
            TotalBytes = Math.Max(1, totalBytes)
        });

        CurrentSession.TotalBytes += Math.Max(1, totalBytes);
        NotifySessionChanged();
    }

    public void UpdateTaskProgress(string taskId, long completedBytes)
    {
        if (CurrentSession is null)
        {
            return;
        }

        var task = CurrentSession.Tasks.FirstOrDefault(item => item.TaskId == taskId);
        if (task is null)
        {
            return;
        }

        var oldCompleted = task.CompletedBytes;
        // The report is clamped to the task size, and only the change is added to the session.
        // With a 500-byte task at 200, a report of 800 clamps to 500 and adds 300; a lower report
        // subtracts.
        task.CompletedBytes = Math.Clamp(completedBytes, 0, task.TotalBytes);
        CurrentSession.CompletedBytes += task.CompletedBytes - oldCompleted;

        lock (historyLock)
        {
            // Samples record the session-wide total, not the single task's bytes.
            progressHistory.Add((DateTime.UtcNow, CurrentSession.CompletedBytes));
            if (progressHistory.Count > MaxHistoryPoints)
            {
                progressHistory.RemoveAt(0);
            }
        }

        NotifyProgressChanged();
    }

    public void CompleteTask(string taskId)
    {
        if (CurrentSession is null)
        {
            return;
        }

        var task = CurrentSession.Tasks.FirstOrDefault(item => item.TaskId == taskId);
        // Already completed tasks are skipped, so their bytes are not added twice.
        if (task is null || task.IsCompleted)
        {
            return;
        }

        var oldCompleted = task.CompletedBytes;
        task.CompletedBytes = task.TotalBytes;
        task.IsCompleted = true;
        task.CompletionTime = DateTime.UtcNow;
        // No speed sample is recorded here, so completions do not affect DownloadSpeed until the
        // next progress update.
        CurrentSession.CompletedBytes += task.CompletedBytes - oldCompleted;
        NotifyProgressChanged();
    }

    public void UpdateSessionStatus(DownloadSessionStatus status)
    {
        if (CurrentSession is null)
        {
            return;
        }

        CurrentSession.Status = status;
        NotifySessionChanged();
    }

    public void CompleteSession()
    {
        if (CurrentSession is null)
        {
            return;
        }

        // A snapshot list is iterated because CompleteTask changes each task's completion state;
        // filling outstanding tasks brings CompletedBytes up to TotalBytes.
        foreach (var task in CurrentSession.Tasks.Where(task => !task.IsCompleted).ToList())
        {
            CompleteTask(task.TaskId);
        }

        CurrentSession.Status = DownloadSessionStatus.Completed;
        CurrentSession.CompletionTime = DateTime.UtcNow;
        CurrentSession.ErrorMessage = null;
        NotifySessionChanged();
    }

    public void FailSession(string errorMessage)
    {
        if (CurrentSession is null)
        {
            return;
        }

        CurrentSession.Status = DownloadSessionStatus.Failed;
        CurrentSession.CompletionTime = DateTime.UtcNow;
        CurrentSession.ErrorMessage = errorMessage;
        NotifySessionChanged();
    }

    public void CancelSession()
    {
        if (CurrentSession is null)
        {
            return;
        }

        CurrentSession.Status = DownloadSessionStatus.Cancelled;
        CurrentSession.CompletionTime = DateTime.UtcNow;
        CurrentSession.ErrorMessage = "Download cancelled.";
        NotifySessionChanged();
    }

    public void ClearSession()
    {
        CurrentSession = null;
        lock (historyLock)
        {
            progressHistory.Clear();
        }

        NotifySessionChanged();
    }

    /// <summary>
    /// Values of zero or less show "Calculating...". For example, 45.4 gives "45 seconds", 125
    /// gives "2 minutes 5 seconds" and 3661 gives "1 hour 1 minute".
    /// </summary>
    private static string FormatTimeRemaining(double seconds)
    {
        if (seconds <= 0)
        {
            return "Calculating...";
        }

        if (seconds < 60)
        {
            return $"{seconds:F0} seconds";
        }

        if (seconds < 3600)
        {
            var minutes = (int)(seconds / 60);
            var remainingSeconds = (int)(seconds % 60);
            return $"{minutes} minute{(minutes == 1 ? string.Empty : "s")} {remainingSeconds} second{(remainingSeconds == 1 ? string.Empty : "s")}";
        }

        var hours = (int)(seconds / 3600);
        var remainingMinutes = (int)((seconds % 3600) / 60);
        return $"{hours} hour{(hours == 1 ? string.Empty : "s")} {remainingMinutes} minute{(remainingMinutes == 1 ? string.Empty : "s")}";
    }

    /// <summary>
    /// Raises session-level names and then every progress name, since all of them derive from
    /// CurrentSession.
    /// </summary>
    private void NotifySessionChanged()
    {
        OnPropertyChanged(nameof(CurrentSession));
        OnPropertyChanged(nameof(IsDownloadActive));
        NotifyProgressChanged();
    }

    private void NotifyProgressChanged()
    {
        OnPropertyChanged(nameof(OverallProgress));
        OnPropertyChanged(nameof(CompletedFiles));
        OnPropertyChanged(nameof(TotalFiles));
        OnPropertyChanged(nameof(DownloadSpeed));
        OnPropertyChanged(nameof(EstimatedTimeRemaining));
        OnPropertyChanged(nameof(FormattedTimeRemaining));
    }

    /// <summary>
    /// Raises the event only when the value actually changes, comparing with the type's default
    /// equality.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            OnPropertyChanged(propertyName);
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    private DownloadProgressTracker()
    {
    }

    /// <summary>
    /// Caps the speed history; the oldest sample is dropped once there are more than 20.
    /// </summary>
    private const int MaxHistoryPoints = 20;
    private static readonly Lazy<DownloadProgressTracker> Singleton = new(() => new DownloadProgressTracker());
    private DownloadSession? currentSession;
    private readonly List<(DateTime Time, long Bytes)> progressHistory = [];
    private readonly object historyLock = new();
}

public sealed class DownloadTask
{
    public string TaskId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public long CompletedBytes { get; set; }
    public bool IsCompleted { get; set; }
    public DateTime? CompletionTime { get; set; }

    /// <summary>
    /// Fraction from 0 to 1, not a percentage.
    /// </summary>
    public double Progress => TotalBytes > 0 ? (double)CompletedBytes / TotalBytes : 0;
}

public sealed class DownloadSession
{
    public string SessionId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<DownloadTask> Tasks { get; set; } = [];
    public DateTime StartTime { get; set; }
    public DateTime? CompletionTime { get; set; }
    public DownloadSessionStatus Status { get; set; }
    public long TotalBytes { get; set; }
    public long CompletedBytes { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Fraction from 0 to 1; it stays 0 until a task has been added.
    /// </summary>
    public double OverallProgress => TotalBytes > 0 ? (double)CompletedBytes / TotalBytes : 0;
    public int TotalFiles => Tasks.Count;
    public int CompletedFiles => Tasks.Count(task => task.IsCompleted);
}
