/*
 * Holds one shared lesson text size, always between 50 and 150, and broadcasts changes so several
 * sliders stay in step. UpdateTextSize saves each change and raises TextSizeChanged, while
 * RefreshFromPersistedSettings resyncs silently.
 */
namespace AFOQTTBASPrep.Services
{
    public sealed class TextSizeSliderSyncService
    {
        public static TextSizeSliderSyncService Instance => Singleton.Value;

        public event EventHandler<double>? TextSizeChanged;

        public double ConnectedTextSize => _connectedTextSize;

        private double _connectedTextSize;

        private TextSizeSliderSyncService()
        {
            // Starts from the value read from disk, clamped.
            _connectedTextSize = Math.Clamp(
                UserSettingsService.Instance.TryReadLessonTextSizeFromDisk(),
                50,
                150);
        }

        public void RefreshFromPersistedSettings()
        {
            // Raises no event, so listeners keep their old value until the next update.
            _connectedTextSize = Math.Clamp(UserSettingsService.Instance.LessonTextSize, 50, 150);
        }

        public void UpdateTextSize(double newSize, object? source)
        {
            var clamped = Math.Clamp(newSize, 50, 150);

            // Changes under half a unit are ignored, so 100 to 100.3 does nothing, and a listener
            // echoing the same value back is ignored too.
            if (Math.Abs(_connectedTextSize - clamped) < 0.5)
                return;

            _connectedTextSize = clamped;

            // Memory keeps the clamped double and the settings keep a rounded int, so 99.6 stays
            // 99.6 here but is saved as 100. SaveAsync is not awaited, so the event fires without
            // waiting for the write.
            UserSettingsService.Instance.LessonTextSize = (int)Math.Round(clamped);
            UserSettingsService.Instance.SaveAsync();

            // The caller's source becomes the sender, so a handler can recognize a change it made
            // itself.
            TextSizeChanged?.Invoke(source, clamped);
        }

        private static readonly Lazy<TextSizeSliderSyncService> Singleton = new(() => new TextSizeSliderSyncService());
    }
}
