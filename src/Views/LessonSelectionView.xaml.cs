/*
 * Code-behind for a lesson list: it passes a track to its view model, opens a clicked lesson
 * unless it is locked, and routes back and report actions. It subscribes to entitlement changes on
 * construction and unsubscribes on Unloaded, so lesson locks are refreshed while the view is
 * loaded.
 */
using System;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Views.Feedback;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class LessonSelectionView : UserControl
    {
        public LessonSelectionViewModel ViewModel { get; } = new LessonSelectionViewModel();

        public LessonSelectionView()
        {
            InitializeComponent();
            // The service is a shared instance, so this handler keeps the view reachable until
            // OnUnloaded removes it.
            EntitlementService.Instance.EntitlementChanged += OnEntitlementChanged;
            Unloaded += OnUnloaded;
        }

        public void SetTrack(SyllabusTrack track)
        {
            ViewModel.SetTrack(track);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            EntitlementService.Instance.EntitlementChanged -= OnEntitlementChanged;
        }

        private void OnEntitlementChanged()
        {
            // The event may be raised off the UI thread, so the refresh is queued on the view's
            // dispatcher when there is one and otherwise runs directly.
            if (DispatcherQueue is not null)
            {
                DispatcherQueue.TryEnqueue(ViewModel.RefreshLessonLocks);
                return;
            }
            ViewModel.RefreshLessonLocks();
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            if (App.CurrentWindow is MainWindow window)
            {
                window.NavigateBackToSyllabusGrid();
            }
        }

        private void OnLessonItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is not SyllabusLesson selectedLesson || ViewModel.CurrentTrack is null)
            {
                return;
            }

            // Ids match case-insensitively; if no lesson matches, FindIndex yields -1 and that
            // value is passed on as-is.
            var lessonIndex = ViewModel.CurrentTrack.Lessons.FindIndex(
                lesson => string.Equals(lesson.LessonId, selectedLesson.LessonId, StringComparison.OrdinalIgnoreCase));

            // Either the lesson's own flag or the service's check, which also gets the position,
            // blocks navigation.
            if (selectedLesson.IsLocked || EntitlementService.Instance.IsLessonLocked(ViewModel.CurrentTrack.TrackId, selectedLesson.LessonId, lessonIndex))
            {
                EntitlementService.Instance.RouteLockedContentAttempt();
                return;
            }

            if (App.CurrentWindow is MainWindow window)
            {
                window.NavigateToLessonContent(ViewModel.CurrentTrack, selectedLesson);
            }
        }

        private async void OnReportButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from showing the sheet is caught and dropped, so it cannot escape
                // this async void handler.
                await ReportSheetPresenter.ShowSubjectAsync(ViewModel.SelectedSubjectTitle, XamlRoot);
            }
            catch
            {
            }
        }
    }
}
