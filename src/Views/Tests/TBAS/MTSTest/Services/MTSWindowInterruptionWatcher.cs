/*
 * Tracks why the game window is unusable as a set of pause-reason flags, and raises PauseChanged
 * only when that set goes from empty to non-empty or back. On Windows, Attach subclasses the
 * native window to catch size, session-change and power messages, and also listens to AppWindow,
 * XAML visibility and activation events; on other platforms only visibility, activation and
 * account events are used. Every window, session and power signal goes through SetReason or
 * SetReasons. A separate Interrupted event fires when the signed-in account is cleared or changes.
 * Dispose removes each registration, and no event is raised after it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    // Pauses an in progress MTS subtest when the game window stops being usable: minimized,
    // hidden, the Windows session locked, an RDP disconnect, or the computer suspending. The
    // watcher only reports the state.
    public sealed class MTSWindowInterruptionWatcher : System.IDisposable
    {
        /// <summary>
        /// Matches the comctl32 subclass callback signature. Attach keeps the delegate both in a
        /// field and in a GCHandle so it stays alive while native code holds a pointer to it.
        /// </summary>
        private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nint uId, nint dwRefData);

        /// <summary>
        /// Each reason is its own bit, so several can hold at once. For example, Minimized|Locked
        /// is 5, and the watcher counts as paused while any bit is set.
        /// </summary>
        [Flags]
        private enum PauseReason
        {
            None = 0,
            Minimized = 1,
            Hidden = 2,
            Locked = 4,
            Disconnected = 8,
            Suspended = 16,
        }

        /// <summary>
        /// Identifies this subclass on the window, so the RemoveWindowSubclass call in Dispose
        /// removes only this one.
        /// </summary>
        private const uint SubclassId = 0x4D5453;

        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private const int NOTIFY_FOR_THIS_SESSION = 0;
        /// <summary>
        /// Win32 message numbers and their wParam codes, matched in SubclassWndProc.
        /// </summary>
        private const uint WM_SIZE = 5u;
        private const int SIZE_RESTORED = 0;
        private const int SIZE_MINIMIZED = 1;
        private const int SIZE_MAXIMIZED = 2;
        private const uint WM_WTSSESSION_CHANGE = 689u;
        private const int WTS_CONSOLE_CONNECT = 1;
        private const int WTS_CONSOLE_DISCONNECT = 2;
        private const int WTS_REMOTE_CONNECT = 3;
        private const int WTS_REMOTE_DISCONNECT = 4;
        private const int WTS_SESSION_LOGON = 5;
        private const int WTS_SESSION_LOGOFF = 6;
        private const int WTS_SESSION_LOCK = 7;
        private const int WTS_SESSION_UNLOCK = 8;
        private const uint WM_POWERBROADCAST = 536u;
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMRESUMEAUTOMATIC = 18;

        private nint hwnd;
        private SubclassProc proc;
        private GCHandle procHandle;
        private Microsoft.UI.Windowing.AppWindow appWindow;
        private Window attachedWindow;
        private Microsoft.UI.Dispatching.DispatcherQueue dispatcherQueue;
        private string lastUid;
        private nint suspendResumeHandle;
        private bool disposed;
        /// <summary>
        /// Attach seeds this value directly; after that it changes only through SetReasons.
        /// </summary>
        private PauseReason reasons;

        public event System.EventHandler Interrupted;
        /// <summary>
        /// The bool argument is the new paused state: true when the first reason appears, false
        /// when the last one clears.
        /// </summary>
        public event System.EventHandler<bool> PauseChanged;

        public bool IsPaused => reasons != PauseReason.None;

        public void Attach(Window window)
        {
            // Attaching to null, or attaching a second time, does nothing. The hwnd check covers
            // the Windows path and the attachedWindow check covers the other path.
            if (window is null || hwnd != IntPtr.Zero || attachedWindow is not null)
            {
                return;
            }

            // Keeps the calling thread's queue, or the window's queue if there is none, so account
            // callbacks from other threads can be posted back to it.
            dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread() ?? window.DispatcherQueue;

            // Off Windows there is no window subclass, session or power message: the window's own
            // visibility and activation events, and the account check, are the whole watch.
            if (!OperatingSystem.IsWindows())
            {
                attachedWindow = window;
                attachedWindow.VisibilityChanged += OnVisibilityChanged;
                attachedWindow.Activated += OnWindowActivated;
                lastUid = AFOQTTBASPrep.Services.AuthService.Instance.CurrentUid ?? "";
                AFOQTTBASPrep.Services.AuthService.Instance.AuthStateChanged += OnAuthStateChanged;
                // Seeds the only reason this path can observe.
                reasons = window.Visible ? PauseReason.None : PauseReason.Hidden;
                return;
            }
            hwnd = WindowNative.GetWindowHandle(window);

            // The notification registrations come first: if seeding already sees a locked
            // session, a lock that lands between the seed read and the registration arriving
            // must still be observed rather than lost in the gap.
            proc = SubclassWndProc;
            // A normal GCHandle roots the delegate until Dispose frees it, and that happens only
            // after the subclass has been removed.
            procHandle = GCHandle.Alloc(proc);
            SetWindowSubclass(hwnd, proc, SubclassId, IntPtr.Zero);
            WTSRegisterSessionNotification(hwnd, NOTIFY_FOR_THIS_SESSION);
            try
            {
                // Keeps the handle so Dispose can unregister it. The handle stays zero if the call
                // throws.
                suspendResumeHandle = RegisterSuspendResumeNotification(hwnd, DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            catch (System.Exception)
            {
                // Sleep pausing is informational; the game keeps running without it if refused
            }

            // AppWindow change events give a second way to detect minimizing, alongside WM_SIZE.
            appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
            appWindow.Changed += OnAppWindowChanged;

            attachedWindow = window;
            attachedWindow.VisibilityChanged += OnVisibilityChanged;
            attachedWindow.Activated += OnWindowActivated;
            lastUid = AFOQTTBASPrep.Services.AuthService.Instance.CurrentUid ?? "";
            AFOQTTBASPrep.Services.AuthService.Instance.AuthStateChanged += OnAuthStateChanged;

            // Seeds the set from the current state without raising PauseChanged. A window attached
            // while minimized in a locked session starts at Minimized|Locked, which is 5, so
            // IsPaused is already true. Disconnected and Suspended always start clear.
            var initial = PauseReason.None;
            if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter
                && presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Minimized)
            {
                initial |= PauseReason.Minimized;
            }
            if (!appWindow.IsVisible)
            {
                initial |= PauseReason.Hidden;
            }
            if (IsSessionLocked())
            {
                initial |= PauseReason.Locked;
            }
            reasons = initial;
        }

        /// <summary>
        /// Queries WTSSessionInfoEx for the current session and reads two 32-bit values: the level
        /// at offset 0 and the session flags at offset 16. Only level 1 with flags equal to the
        /// lock state counts as locked.
        /// </summary>
        private static bool IsSessionLocked()
        {
            const int WTS_CURRENT_SESSION = -1;
            const int WTSSessionInfoEx = 25;
            const int WTS_SESSIONSTATE_LOCK = 0;
            nint buffer = IntPtr.Zero;
            try
            {
                if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSSessionInfoEx, out buffer, out int bytes)
                    || buffer == IntPtr.Zero || bytes < 20)
                {
                    // The read at offset 16 needs bytes 16 to 19, so any buffer shorter than 20
                    // bytes, or a failed query, counts as unlocked.
                    return false;
                }
                int level = Marshal.ReadInt32(buffer, 0);
                int sessionFlags = Marshal.ReadInt32(buffer, 16);
                return level == 1 && sessionFlags == WTS_SESSIONSTATE_LOCK;
            }
            catch (System.Exception)
            {
                return false; // Fail open rather than pausing forever on an unreadable session
            }
            finally
            {
                // Runs whether the method returned or threw, so the buffer the query allocated is
                // always released.
                if (buffer != IntPtr.Zero)
                {
                    WTSFreeMemory(buffer);
                }
            }
        }

        public void Dispose()
        {
            // Repeat calls return at once. The flag is set before any unhooking, so a handler that
            // runs during teardown raises nothing.
            if (disposed)
            {
                return;
            }
            disposed = true;
            AFOQTTBASPrep.Services.AuthService.Instance.AuthStateChanged -= OnAuthStateChanged;
            if (attachedWindow is not null)
            {
                attachedWindow.VisibilityChanged -= OnVisibilityChanged;
                attachedWindow.Activated -= OnWindowActivated;
                attachedWindow = null;
            }
            if (appWindow is not null)
            {
                appWindow.Changed -= OnAppWindowChanged;
            }
            if (suspendResumeHandle != IntPtr.Zero)
            {
                UnregisterSuspendResumeNotification(suspendResumeHandle);
                suspendResumeHandle = IntPtr.Zero;
            }
            if (hwnd != IntPtr.Zero)
            {
                WTSUnRegisterSessionNotification(hwnd);
                // The subclass is removed before the GCHandle is freed, so native code no longer
                // holds the delegate when it becomes collectible.
                RemoveWindowSubclass(hwnd, proc, SubclassId);
                hwnd = IntPtr.Zero;
            }
            if (procHandle.IsAllocated)
            {
                procHandle.Free();
            }
        }

        // An account change (sign out, switch user) ends this window's test.
        private void OnAuthStateChanged()
        {
            var queue = dispatcherQueue;
            // With no captured queue, or when already on that queue's thread, the check runs right
            // away; otherwise it is posted to the queue.
            if (queue is null || queue.HasThreadAccess)
            {
                HandleAuthStateChanged();
            }
            else
            {
                queue.TryEnqueue(HandleAuthStateChanged);
            }
        }

        // Marshalled to the UI thread above.
        private void HandleAuthStateChanged()
        {
            // A posted call can run after Dispose, so it checks again here.
            if (disposed)
            {
                return;
            }
            string uid = AFOQTTBASPrep.Services.AuthService.Instance.CurrentUid ?? "";
            // An empty uid, meaning signed out, or any uid different from the last one raises
            // Interrupted. Going from "a" to "b" interrupts, a repeat of "a" does not, and ""
            // followed by "" interrupts each time. lastUid is updated in every case.
            if (uid.Length == 0 || !string.Equals(uid, lastUid, System.StringComparison.Ordinal))
            {
                RaiseInterrupted();
            }
            lastUid = uid;
        }

        private void OnVisibilityChanged(object sender, WindowVisibilityChangedEventArgs e)
        {
            // Sets Hidden when the window becomes invisible and clears it when the window becomes
            // visible.
            SetReason(PauseReason.Hidden, !e.Visible);
        }

        private void OnWindowActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs args)
        {
            // Any activation state other than Deactivated replaces the whole set with None, not
            // just Hidden. A Locked or Suspended bit with no matching end message is therefore
            // dropped when the window is activated again.
            if (args.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated)
            {
                SetReasons(PauseReason.None);
            }
        }

        private void OnAppWindowChanged(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
        {
            // Only presenter or size changes re-check the minimized state; other changes are
            // ignored.
            if (args.DidPresenterChange || args.DidSizeChange)
            {
                bool minimized = sender.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter
                    && presenter.State == Microsoft.UI.Windowing.OverlappedPresenterState.Minimized;
                SetReason(PauseReason.Minimized, minimized);
            }
        }

        /// <summary>
        /// Passes every message to DefSubclassProc afterwards, so the window's normal handling
        /// still runs; the switch here only updates flags.
        /// </summary>
        private nint SubclassWndProc(nint hWnd, uint msg, nint wParam, nint lParam, nint uId, nint data)
        {
            switch (msg)
            {
                case WM_SIZE:
                    // Size types other than minimized, restored or maximized leave the Minimized
                    // bit as it is.
                    int sizeType = (int)wParam;
                    if (sizeType == SIZE_MINIMIZED)
                    {
                        SetReason(PauseReason.Minimized, true);
                    }
                    else if (sizeType == SIZE_RESTORED || sizeType == SIZE_MAXIMIZED)
                    {
                        SetReason(PauseReason.Minimized, false);
                    }
                    break;
                case WM_WTSSESSION_CHANGE:
                    switch ((int)wParam)
                    {
                        // Logoff counts as Locked and logon clears it, the same as lock and
                        // unlock.
                        case WTS_SESSION_LOGOFF or WTS_SESSION_LOCK:
                            SetReason(PauseReason.Locked, true);
                            break;
                        case WTS_SESSION_LOGON or WTS_SESSION_UNLOCK:
                            SetReason(PauseReason.Locked, false);
                            break;
                        case WTS_REMOTE_DISCONNECT or WTS_CONSOLE_DISCONNECT:
                            SetReason(PauseReason.Disconnected, true);
                            break;
                        case WTS_REMOTE_CONNECT or WTS_CONSOLE_CONNECT:
                            SetReason(PauseReason.Disconnected, false);
                            break;
                    }
                    break;
                case WM_POWERBROADCAST:
                    switch ((int)wParam)
                    {
                        case PBT_APMSUSPEND:
                            SetReason(PauseReason.Suspended, true);
                            break;
                        // Either resume notification clears Suspended.
                        case PBT_APMRESUMESUSPEND or PBT_APMRESUMEAUTOMATIC:
                            SetReason(PauseReason.Suspended, false);
                            break;
                    }
                    break;
            }
            return DefSubclassProc(hWnd, msg, wParam, lParam);
        }

        private void SetReason(PauseReason reason, bool on)
        {
            // For example, with reasons at 5 (Minimized|Locked), clearing Locked gives 5 & ~4 = 1.
            // The window is still paused, so no event fires.
            SetReasons(on ? reasons | reason : reasons & ~reason);
        }

        private void SetReasons(PauseReason next)
        {
            if (disposed)
            {
                return;
            }
            // Compares the paused state before and after the change, so adding a second reason to
            // an existing one raises nothing.
            bool was = reasons != PauseReason.None;
            reasons = next;
            bool now = reasons != PauseReason.None;
            if (was != now)
            {
                PauseChanged?.Invoke(this, now);
            }
        }

        private void RaiseInterrupted()
        {
            // Once disposed, no Interrupted event is raised.
            if (disposed)
            {
                return;
            }
            Interrupted?.Invoke(this, System.EventArgs.Empty);
        }

        #region Native interop

        [DllImport("comctl32.dll", SetLastError = true)]
        private static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, uint uIdSubclass, nint dwRefData);

        [DllImport("comctl32.dll", SetLastError = true)]
        private static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc pfnSubclass, uint uIdSubclass);

        [DllImport("comctl32.dll", SetLastError = true)]
        private static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSRegisterSessionNotification(nint hWnd, int dwFlags);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(nint hWnd);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(nint hServer, int sessionId, int infoClass, out nint buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(nint memory);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint RegisterSuspendResumeNotification(nint hRecipient, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterSuspendResumeNotification(nint handle);
        #endregion
    }
}
