/*
 * Builds and caches the syllabus tracks from the fixed catalog at the bottom of this class. Each
 * track's lessons come from the lesson loader, and the progress service then fills in progress for
 * all tracks. InitializeAsync loads once. ReloadAsync clears the cloud lesson and markup image
 * caches and rebuilds. Both run under one semaphore and refill the same tracks list in place, so
 * callers that hold the list from GetAllTracks see it emptied and repopulated.
 * RefreshProgressAsync ensures a first load has happened before it recomputes progress.
 */
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;

namespace AFOQTTBASPrep.Services
{
    public sealed class SyllabusDataService
    {
        /// <summary>
        /// Lazy singleton; the constructor is private, so this is the only instance.
        /// </summary>
        public static SyllabusDataService Instance => Singleton.Value;

        /// <summary>
        /// Single-slot semaphore that serializes InitializeAsync and ReloadAsync, so two loads
        /// never clear and fill tracks at the same time.
        /// </summary>
        private readonly SemaphoreSlim initializationLock = new(1, 1);
        private readonly LessonLoaderService lessonLoaderService = LessonLoaderService.Instance;
        private readonly DynamicSyllabusProgressService dynamicSyllabusProgressService = DynamicSyllabusProgressService.Instance;
        private readonly List<SyllabusTrack> tracks = new();
        private bool isInitialized;

        private SyllabusDataService()
        {
        }

        public async Task InitializeAsync()
        {
            // Fast path that skips the lock once a load has succeeded.
            if (isInitialized) return;

            await initializationLock.WaitAsync();

            try
            {
                // Checked again after the wait because another caller may have finished loading
                // meanwhile. If LoadSyllabusDataAsync throws, isInitialized stays false and the
                // next call retries.
                if (isInitialized) return;
                await LoadSyllabusDataAsync();
                isInitialized = true;
            }
            finally
            {
                initializationLock.Release();
            }
        }

        /// <summary>
        /// Unlike InitializeAsync, this always rebuilds, even when already loaded. The caches are
        /// cleared first so the rebuild does not reuse their previously cached content.
        /// </summary>
        public async Task ReloadAsync()
        {
            await initializationLock.WaitAsync();

            try
            {
                CloudLessonLoaderService.Instance.ClearCache();
                MarkupParser.ClearImageCache();
                await LoadSyllabusDataAsync();
                isInitialized = true;
            }
            finally
            {
                initializationLock.Release();
            }
        }

        /// <summary>
        /// Returns the live list, not a copy; every load empties and refills it.
        /// </summary>
        public List<SyllabusTrack> GetAllTracks()
        {
            return tracks;
        }

        /// <summary>
        /// A null or whitespace id gives null. Matching ignores case, so "MATH" finds the "math"
        /// track, and the first match wins.
        /// </summary>
        public SyllabusTrack? GetTrack(string trackId)
        {
            if (string.IsNullOrWhiteSpace(trackId))
                return null;

            return tracks.FirstOrDefault(track =>
                string.Equals(track.TrackId, trackId, StringComparison.OrdinalIgnoreCase));
        }

        public async Task RefreshProgressAsync()
        {
            // Ensures the list is loaded, so first use does not compute progress over an empty
            // list.
            await InitializeAsync();
            await dynamicSyllabusProgressService.RefreshProgressForAllTracksAsync(tracks);
        }

        private async Task LoadSyllabusDataAsync()
        {
            // Cleared first so a reload replaces tracks instead of appending; the list stays
            // partly filled while loading runs.
            tracks.Clear();

            // Tracks load one after another in catalog order, so the list keeps the catalog order.
            foreach (var track in TrackCatalog)
            {
                var (trackId, title, subtitle, iconPath, iconGlyph, color, sortOrder) = track;
                var lessons = await lessonLoaderService.LoadLessonsForTrackAsync(trackId);

                tracks.Add(new SyllabusTrack
                {
                    TrackId = trackId,
                    Title = title,
                    Subtitle = subtitle,
                    IconPath = iconPath,
                    IconGlyph = iconGlyph,
                    CardBackgroundBrush = new SolidColorBrush(ParseColor(color)),
                    BackgroundColorHex = color,
                    SortOrder = sortOrder,
                    Lessons = lessons.OrderBy(l => l.SortOrder).ToList()
                });
            }

            // Progress is computed once, after every catalog track has been added.
            await dynamicSyllabusProgressService.RefreshProgressForAllTracksAsync(tracks);
        }

        /// <summary>
        /// Accepts "#RRGGBB" or "#AARRGGBB". Six digits get an opaque "FF" alpha, so "#192BC2"
        /// becomes "FF192BC2", which gives (255, 25, 43, 194). Blank input, a wrong length or
        /// non-hex digits return opaque (68, 157, 209), the same color as "#449DD1".
        /// </summary>
        private static Color ParseColor(string hexColor)
        {
            if (string.IsNullOrWhiteSpace(hexColor))
                return Color.FromArgb(255, 68, 157, 209);

            // TrimStart removes every leading '#', so "##449DD1" also parses.
            var cleanedHex = hexColor.TrimStart('#');

            if (cleanedHex.Length == 6)
                cleanedHex = "FF" + cleanedHex;

            // Any length other than 8 after padding, such as the shorthand "#FFF", falls back to
            // the default color.
            if (cleanedHex.Length != 8)
                return Color.FromArgb(255, 68, 157, 209);

            if (!byte.TryParse(cleanedHex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out var alpha) ||
                !byte.TryParse(cleanedHex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var red) ||
                !byte.TryParse(cleanedHex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var green) ||
                !byte.TryParse(cleanedHex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber, null, out var blue))
            {
                return Color.FromArgb(255, 68, 157, 209);
            }

            return Color.FromArgb(alpha, red, green, blue);
        }

        private static readonly Lazy<SyllabusDataService> Singleton = new(() => new SyllabusDataService());

        /// <summary>
        /// TrackId is the key passed to the lesson loader and matched by GetTrack. Color is parsed
        /// into the card brush and also stored as the hex string.
        /// </summary>
        private static readonly IReadOnlyList<(string TrackId, string Title, string Subtitle, string IconPath, string IconGlyph, string Color, int SortOrder)> TrackCatalog =
        [
            ("overview", "Overview", "Mission and study-plan orientation.", "ms-appx:///Assets/SyllabusIcons/overview_icon_white.png", "\uE946", "#449DD1", 0),
            ("math", "Math", "Math Knowledge and Arithmetic Reasoning.", "ms-appx:///Assets/SyllabusIcons/math_icon_white.png", "\uE8EF", "#192BC2", 1),
            ("reading", "Reading", "Word Knowledge, Verbal Analogies, and RCT.", "ms-appx:///Assets/SyllabusIcons/reading_icon_white.png", "\uE8D2", "#150578", 2),
            ("science", "Physical Science", "Physics fundamentals and problem-solving.", "ms-appx:///Assets/SyllabusIcons/science_icon_white.png", "\uE9CA", "#0E0E52", 3),
            ("aviation", "Aviation", "Aviation and Instrument Comprehension.", "ms-appx:///Assets/SyllabusIcons/aviation_icon_white.png", "\uE709", "#449DD1", 4),
            ("puzzle", "Puzzle Solving", "Spatial and pattern recognition drills.", "ms-appx:///Assets/SyllabusIcons/puzzle_solving_icon_white.png", "\uE7F8", "#192BC2", 5),
            ("sdi", "Self-Description Inventory", "Personality inventory preparation.", "ms-appx:///Assets/SyllabusIcons/self_description_inventory_icon_white.png", "\uE77B", "#150578", 6),
            ("tbas", "TBAS - Test of Basic Aviation Skills", "Cockpit and psychomotor training content.", "ms-appx:///Assets/SyllabusIcons/tbas_icon_white.png", "\uE81E", "#0E0E52", 7)
        ];
    }
}
