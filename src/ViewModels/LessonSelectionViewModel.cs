using System.Collections.ObjectModel;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;

namespace AFOQTTBASPrep.ViewModels
{
    /// <summary>
    /// ViewModel for displaying the list of lessons within a selected syllabus track.
    /// </summary>
    public sealed partial class LessonSelectionViewModel : ObservableObject
    {
        [ObservableProperty]
        private SyllabusTrack? currentTrack;

        [ObservableProperty]
        private ObservableCollection<SyllabusLesson> lessons = new();

        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// Gets the current track title for display.
        /// </summary>
        public string CurrentTrackTitle => CurrentTrack?.Title ?? string.Empty;

        /// <summary>
        /// Gets the selected track/subject title for the dedicated subject hub header.
        /// </summary>
        public string SelectedSubjectTitle => CurrentTrackTitle;

        /// <summary>
        /// Gets the progress text for display.
        /// </summary>
        public string CurrentTrackProgressText => CurrentTrack?.ProgressText ?? string.Empty;

        /// <summary>
        /// Gets whether there are lessons to display.
        /// </summary>
        public bool HasLessons => Lessons.Count > 0;

        /// <summary>
        /// Gets the visibility of the lesson list.
        /// </summary>
        public Visibility LessonListVisibility => HasLessons ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Gets the visibility of the empty state.
        /// </summary>
        public Visibility EmptyStateVisibility => HasLessons ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Sets the track and populates the lessons list.
        /// </summary>
        public void SetTrack(SyllabusTrack track)
        {
            IsLoading = true;
            try
            {
                CurrentTrack = track;
                // Lock states are written onto the track's lesson objects before they are copied
                // into the new collection, so the view binds to updated values.
                RefreshLessonLocks(track);
                // Assigning a new collection fires OnLessonsChanged, and that refreshes the
                // empty-state properties.
                Lessons = new ObservableCollection<SyllabusLesson>(track.Lessons);
            }
            finally
            {
                // IsLoading is cleared even when the lock refresh throws.
                IsLoading = false;
            }

            // These properties derive from CurrentTrack but are computed, so they are raised by
            // hand.
            OnPropertyChanged(nameof(CurrentTrackTitle));
            OnPropertyChanged(nameof(SelectedSubjectTitle));
            OnPropertyChanged(nameof(CurrentTrackProgressText));
            OnPropertyChanged(nameof(HasLessons));
            OnPropertyChanged(nameof(LessonListVisibility));
            OnPropertyChanged(nameof(EmptyStateVisibility));
        }

        /// <summary>
        /// This rebuilds the collection so that bound items pick up the changed IsLocked values. It
        /// does nothing when no track has been set.
        /// </summary>
        public void RefreshLessonLocks()
        {
            if (CurrentTrack is null)
            {
                return;
            }

            RefreshLessonLocks(CurrentTrack);
            Lessons = new ObservableCollection<SyllabusLesson>(CurrentTrack.Lessons);
        }

        private static void RefreshLessonLocks(SyllabusTrack track)
        {
            // The lesson's position in the track goes to the entitlement check along with its ids,
            // so the list order affects lock state.
            for (var i = 0; i < track.Lessons.Count; i++)
            {
                var lesson = track.Lessons[i];
                lesson.IsLocked = EntitlementService.Instance.IsLessonLocked(
                    track.TrackId,
                    lesson.LessonId,
                    i);
            }
        }

        /// <summary>
        /// HasLessons only reads Count once, so any later Add or Remove on this same collection
        /// does not notify these properties.
        /// </summary>
        partial void OnLessonsChanged(ObservableCollection<SyllabusLesson> value)
        {
            OnPropertyChanged(nameof(HasLessons));
            OnPropertyChanged(nameof(LessonListVisibility));
            OnPropertyChanged(nameof(EmptyStateVisibility));
        }
    }
}
