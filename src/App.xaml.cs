/*
 * Starts the application: it initializes the services, restores the signed-in session before any
 * window exists, then creates the main window, publishes it through CurrentWindow and starts
 * onboarding, session analytics and the TBAS run host. CurrentWindow is the shared state that
 * NotifyUserProgressDataChanged uses to reach the UI thread, so a notification raised before
 * OnLaunched sets it runs on the caller's thread. Gaining window focus resets update-session
 * tracking and brings the run host to the foreground, and closing waits a bounded time for the
 * session-end report.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep
{
    public partial class App : Application
    {
        public static Window? CurrentWindow { get; private set; }

        /// <summary>Raised when saved progress changed (a sync merged rows, a test was saved).</summary>
        public static event Action? UserProgressDataChanged;

        /// <summary>Debug switch: the content-update prompt stays hidden while set (env AFOQT_SUPPRESS_CONTENT_UPDATE_PROMPT=1).</summary>
        public static bool ShouldSuppressContentUpdatePromptForDebug =>
            Environment.GetEnvironmentVariable("AFOQT_SUPPRESS_CONTENT_UPDATE_PROMPT") == "1";

        public static void NotifyUserProgressDataChanged()
        {
            // The delegate is copied first, so a subscriber removed on another thread between the
            // null check and the call cannot leave a null invocation.
            var handler = UserProgressDataChanged;
            if (handler is null) return;
            var queue = CurrentWindow?.DispatcherQueue;
            // With no window yet, or when already on the UI thread, handlers run synchronously;
            // otherwise they are queued and this method returns before they run.
            if (queue is null || queue.HasThreadAccess) handler();
            else queue.TryEnqueue(() => handler());
        }

        public App()
        {
            InitializeComponent();
        }

        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            FirebaseInitializer.Initialize();
            ErrorReportingService.Instance.Initialize();

            // Awaited so that sign-in finishes before MainWindow is constructed.
            // RestoreSessionAsync catches its own failures, so launch continues either way.
            await RestoreSessionAsync();

            var window = new MainWindow();
            CurrentWindow = window;
            window.Activated += (_, e) =>
            {
                // Activated fires for both gaining and losing focus; only gaining focus counts as
                // returning to the foreground.
                if (e.WindowActivationState == WindowActivationState.Deactivated) return;
                AppUpdateManager.Instance.ResetSessionTracking();
                TbasRunHost.OnForeground();
            };
            window.Closed += (_, _) =>
            {
                // Blocks the closing thread for at most three seconds while waiting on the report;
                // a timeout or exception is ignored, so closing always completes.
                try { UserSessionAnalyticsReporter.Instance.ReportSessionEndedAsync().Wait(TimeSpan.FromSeconds(3)); }
                catch (Exception) { }
            };
            window.Activate();

            // These tasks are not awaited, so their exceptions are not observed here.
            _ = OnboardingManager.Instance.StartOnboardingAsync();
            _ = UserSessionAnalyticsReporter.Instance.ReportSessionStartAsync();
            TbasRunHost.OnLaunch();
        }

        private static async Task RestoreSessionAsync()
        {
            try
            {
                var auth = AuthService.Instance;
                await auth.SignInAnonymouslyIfNeededAsync();
                // The sync, entitlement and device services start only for an email account, and
                // their tasks are not awaited, so restore returns without waiting for them.
                if (auth.IsSignedInWithEmail)
                {
                    _ = auth.StartProgressSyncForRestoredSessionAsync();
                    _ = EntitlementService.Instance.RefreshEntitlementAsync();
                    _ = DeviceManagementService.Instance.StartDeactivationListenerAsync();
                }
            }
            catch (Exception ex)
            {
                _ = ErrorReportingService.Instance.LogExceptionAsync(ex);
            }
        }
    }
}
