using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.ViewModels;

/// <summary>
/// ViewModel for the syllabus page.
/// </summary>
public sealed partial class SyllabusViewModel : ObservableObject
{
    // Capture the dispatcher queue for the creating UI thread
    private readonly DispatcherQueue dispatcherQueue = DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// Gets or sets the bindable collection of syllabus tracks.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Models.SyllabusTrack> tracks = new();

    /// <summary>
    /// Gets or sets whether the page is loading syllabus data.
    /// </summary>
    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Initializes syllabus data from the database-backed service.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Set before any await, so the flag is raised even if the service call fails. The finally
        // block clears it either way.
        IsLoading = true;
        try
        {
            // The service must finish loading before GetAllTracks is read. Otherwise the tracks
            // would come from data that is not yet loaded.
            await SyllabusDataService.Instance.InitializeAsync();

            // Build collection off-thread then update on UI thread
            var loadedTracks = new ObservableCollection<Models.SyllabusTrack>(
                SyllabusDataService.Instance.GetAllTracks());

            await RunOnUiThreadAsync(() =>
            {
                // Replacing the whole collection raises one Tracks change, instead of a change for
                // each item.
                Tracks = loadedTracks;
            });
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Refreshes syllabus progress from the database without rebuilding the entire UI.
    /// </summary>
    public async Task RefreshProgressAsync()
    {
        IsLoading = true;
        try
        {
            await SyllabusDataService.Instance.RefreshProgressAsync();

            // Create new ObservableCollection with updated data
            var refreshedTracks = new ObservableCollection<Models.SyllabusTrack>(
                SyllabusDataService.Instance.GetAllTracks());

            await RunOnUiThreadAsync(() =>
            {
                Tracks = refreshedTracks; // Triggers property change notification
            });
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reloads syllabus data.
    /// </summary>
    public async Task ReloadAsync()
    {
        // Unlike the other loaders, the service reload and the collection build both run inside
        // the UI-thread dispatch.
        IsLoading = true;
        try
        {
            // Must dispatch entire operation to UI thread (UI-bound properties)
            await RunOnUiThreadAsync(async () =>
            {
                await SyllabusDataService.Instance.ReloadAsync();

                // Create NEW collection and assign to trigger property change
                Tracks = new ObservableCollection<Models.SyllabusTrack>(
                    SyllabusDataService.Instance.GetAllTracks());
            });
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Helper to run async work on the UI thread and await completion
    private Task RunOnUiThreadAsync(Func<Task> action)
    {
        // GetForCurrentThread gives null when the view model is created on a thread with no
        // dispatcher queue. In that case, and when already on the UI thread, the work runs inline.
        if (dispatcherQueue == null || dispatcherQueue.HasThreadAccess)
            return action();

        // The queued handler returns void, so this task carries the completion back to the
        // awaiting caller.
        var tcs = new TaskCompletionSource<bool>();

        // Use explicit delegate type instead of var
        dispatcherQueue.TryEnqueue(new DispatcherQueueHandler(async () =>
        {
            try
            {
                await action();
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                // Exceptions are moved onto the returned task, so they reach the awaiting caller
                // instead of escaping inside the dispatcher handler.
                tcs.SetException(ex);
            }
        }));

        return tcs.Task;
    }

    // Overload for synchronous actions, returns Task for consistency
    private Task RunOnUiThreadAsync(Action action)
    {
        if (dispatcherQueue == null || dispatcherQueue.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource<bool>();

        dispatcherQueue.TryEnqueue(new DispatcherQueueHandler(() =>
        {
            action();
            tcs.SetResult(true);
        }));

        return tcs.Task;
    }
}
