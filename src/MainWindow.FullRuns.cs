/*
 * Routes User Progress actions for full AFOQT and full TBAS runs into the Tests view. Resuming
 * switches navigation to option 2 and then hands the run to TestsView. Showing a finished result
 * first loads its data, then goes through ShowFullResultFromUserProgress, which saves User
 * Progress navigation state, swaps the visible views, hides the navigation bar and passes
 * NavigateBackToUserProgressPreservingState as the Done action.
 */
using System;
using System.Collections.Generic;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep
{
    /// <summary>The User Progress entries into Full AFOQT / Full TBAS runs: resume a paused run on the Tests tab, or
    /// open a finished run's results with Done returning to User Progress.</summary>
    public sealed partial class MainWindow
    {
        public void ResumeFullAfoqtRunFromUserProgress(FullAfoqtPausedRunCardData card)
        {
            if (card == null)
            {
                return;
            }

            // The tab switch comes first, so TestsView is the page on screen when the run resumes.
            ViewModel.NavigateToOption(2);
            TestsView.ResumeFullAfoqtRun(card);
        }

        public async void ResumeFullTbasRunFromUserProgress(TbasRunRecord run)
        {
            if (run == null)
            {
                return;
            }

            ViewModel.NavigateToOption(2);
            await TestsView.ResumeFullTbasRunAsync(run);
        }

        public void NavigateToFullAfoqtResultFromUserProgress(string presetKey, IReadOnlyDictionary<int, Guid> attemptIdsByIndex, string runId)
        {
            var owner = FullAfoqtRunDataService.Instance.SignedInOwner;
            // Results are loaded for the signed-in owner before any view changes, so an exception
            // while loading reaches the caller with the views untouched.
            var results = FullAfoqtRunDataService.Instance.LoadResults(owner, runId);
            ShowFullResultFromUserProgress(() => TestsView.ShowFullAfoqtResult(
                FullAfoqtResultLoader.Load(presetKey, results, runId), runId, NavigateBackToUserProgressPreservingState));
        }

        public async void NavigateToFullTbasResultFromUserProgress(FullTbasResultLegIds? legIds, Guid runSessionId)
        {
            var record = TbasRunHost.LoadOwnRecord(runSessionId.ToString("D"));
            // Leg ids passed in take precedence; otherwise they are rebuilt from the owner's
            // stored record, and with no record the default value is used.
            var ids = legIds ?? (record is null ? default : FullTbasResultLegIds.From(record));
            // The snapshot is awaited before the view swap, so the views change only once it is
            // ready.
            var snapshot = await FullTbasResultLoader.LoadAsync(ids, record);
            ShowFullResultFromUserProgress(() => TestsView.ShowFullTbasResult(snapshot, runSessionId, NavigateBackToUserProgressPreservingState));
        }

        /// <summary>Same hand-over as the test review from User Progress: its state is kept for the way back.</summary>
        private void ShowFullResultFromUserProgress(Action show)
        {
            try
            {
                // The state is saved before User Progress is collapsed, so the way back restores
                // the same position.
                UserProgressView.ViewModel.SaveNavigationStateForTestReview();
                UserProgressView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                TestsView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                // Clears whatever was open in TestsView before the result replaces it.
                TestsView.ResetToSelection();
                ViewModel.HideNavigationBar();
                show();
            }
            catch (Exception)
            {
                // On any failure, including one thrown by show, the swap is undone and User
                // Progress returns with its navigation bar; the exception is not passed on.
                TestsView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                UserProgressView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                ViewModel.ShowNavigationBar();
            }
        }
    }
}
