/*
 * Loads syllabus tracks from the shared SyllabusDataService singleton and publishes them through
 * the observable Tracks collection, with IsLoading set for the length of each operation. Each
 * public method awaits the service, then copies a fresh GetAllTracks snapshot into a new
 * collection. Tracks is replaced as a whole rather than edited in place, and that assignment is
 * marshalled onto the thread that created the view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace AFOQTTBASPrep.ViewModels;

/// <summary>
/// ViewModel for the Syllabus page.
/// Manages syllabus tracks and progress display.
/// </summary>
public sealed partial class SyllabusViewModel : ObservableObject
{
    /// <summary>
    /// Captured on the constructing thread. It is null when that thread has no dispatcher queue, in
    /// which case both helpers below simply run the work inline.
    /// </summary>
    private readonly DispatcherQueue dispatcherQueue = DispatcherQueue.GetForCurrentThread();

    [ObservableProperty]
    private ObservableCollection<SyllabusTrack> tracks = new();

    [ObservableProperty]
    private bool isLoading;

    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            await SyllabusDataService.Instance.InitializeAsync();
            var loadedTracks = new ObservableCollection<SyllabusTrack>(SyllabusDataService.Instance.GetAllTracks());
            await RunOnUiThreadAsync(() => Tracks = loadedTracks);
        }
        finally
        {
            // Kept in finally so a failed service call still clears the loading flag, while the
            // exception still propagates to the caller.
            IsLoading = false;
        }
    }

    public async Task RefreshProgressAsync()
    {
        IsLoading = true;
        try
        {
            await SyllabusDataService.Instance.RefreshProgressAsync();
            var refreshedTracks = new ObservableCollection<SyllabusTrack>(SyllabusDataService.Instance.GetAllTracks());
            await RunOnUiThreadAsync(() => Tracks = refreshedTracks);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task ReloadAsync()
    {
        IsLoading = true;
        try
        {
            // Unlike the other two methods, the service reload itself is awaited inside the
            // UI-thread delegate, not just the Tracks assignment.
            await RunOnUiThreadAsync(async () =>
            {
                await SyllabusDataService.Instance.ReloadAsync();
                Tracks = new ObservableCollection<SyllabusTrack>(SyllabusDataService.Instance.GetAllTracks());
            });
        }
        finally
        {
            IsLoading = false;
        }
    }

    private Task RunOnUiThreadAsync(Func<Task> action)
    {
        if (dispatcherQueue == null || dispatcherQueue.HasThreadAccess)
        {
            return action();
        }

        // Off the UI thread the work is queued, and the returned task completes only after the
        // async delegate has finished. Any exception the delegate throws is moved onto that task,
        // so the awaiting caller sees it.
        var completionSource = new TaskCompletionSource<bool>();
        dispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                await action();
                completionSource.SetResult(true);
            }
            catch (Exception ex)
            {
                completionSource.SetException(ex);
            }
        });
        return completionSource.Task;
    }

    /// <summary>
    /// Overload chosen for the plain assignment lambdas. On the UI thread, or with no queue, it
    /// runs synchronously and returns an already completed task.
    /// </summary>
    private Task RunOnUiThreadAsync(Action action)
    {
        if (dispatcherQueue == null || dispatcherQueue.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        var completionSource = new TaskCompletionSource<bool>();
        dispatcherQueue.TryEnqueue(() =>
        {
            action();
            completionSource.SetResult(true);
        });
        return completionSource.Task;
    }
}
