/*
 * A static layer over the native SDL3 joystick API, used to list controllers, open them, read axes
 * and buttons, and poll events. Initialize either reuses an SDL that already has joystick or
 * gamepad support, or starts SDL itself after setting hints. It records in _ownsSdl whether Quit
 * may later shut SDL down. Handles come from OpenJoystick and stay with the caller until passed to
 * CloseJoystick. The read methods treat a zero handle as no device, and several calls turn native
 * failures into false, zero, empty lists or placeholder strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services
{
    internal static class SDL3Wrapper
    {
        /// <summary>
        /// Tested against SDL_WasInit to detect an SDL that is already running; the second mask is
        /// what Initialize passes to SDL_Init.
        /// </summary>
        private const uint InitJoystickAndGamepad = 0x2200u;
        private const uint InitEventsJoystickAndGamepad = 0x6200u;

        /// <summary>
        /// _initialized marks the wrapper as ready. _ownsSdl is set only when Initialize itself
        /// called SDL_Init, and Quit checks it before shutting SDL down.
        /// </summary>
        private static bool _initialized;
        private static bool _ownsSdl;

        static SDL3Wrapper()
        {
            // The imports name the Windows file. Elsewhere that name is not found, and the packaged
            // native library is loaded by its plain name instead.
            System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
                name == "SDL3.dll" && NativeLibrary.TryLoad("SDL3", assembly, null, out IntPtr handle) ? handle : IntPtr.Zero;
        }

        public static bool Initialize()
        {
            // If joystick or gamepad is already running, SDL is reused and no hints are reapplied.
            // Without the native library there is no controller support, and keyboard and mouse
            // carry on.
            bool joystickSubsystemInitialized;
            try
            {
                // This is the first native call, so a missing or unloadable library shows up here
                // as one of the three caught exceptions.
                joystickSubsystemInitialized = (SDL3Native.SDL_WasInit(0u) & InitJoystickAndGamepad) != 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                return false;
            }
            if (joystickSubsystemInitialized)
            {
                _initialized = true;
                return true;
            }

            // Reached only when the subsystems are not running, so a ready flag left from an
            // earlier start is cleared before trying again.
            if (_initialized && !joystickSubsystemInitialized)
            {
                _initialized = false;
            }

            try
            {
                // Hints are set before SDL_Init. On failure or any exception, both flags keep
                // their cleared state and false is returned.
                ConfigureForWindows();
                bool initResult = SDL3Native.SDL_Init(InitEventsJoystickAndGamepad);
                if (!initResult)
                {
                    return false;
                }

                SDL3Native.SDL_SetJoystickEventsEnabled(true);
                _initialized = true;
                _ownsSdl = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Quit()
        {
            // Does nothing unless Initialize last succeeded.
            if (!_initialized)
            {
                return;
            }

            // Shuts down all of SDL, not only the joystick subsystems, and only when this wrapper
            // started SDL itself.
            if (_ownsSdl)
            {
                SDL3Native.SDL_Quit();
                _ownsSdl = false;
            }
            // The ready flag is cleared on both paths, so the next Initialize checks SDL's state
            // again.
            _initialized = false;
        }

        public static string GetError()
        {
            IntPtr ptr = SDL3Native.SDL_GetError();
            // Falls back to "Unknown error" when SDL returns no string.
            return Marshal.PtrToStringUTF8(ptr) ?? "Unknown error";
        }

        public static List<int> GetJoystickIDs()
        {
            List<int> joystickIDs = new List<int>();
            
            try
            {
                SDL3Native.SDL_PumpEvents();
                int count = 0;
                IntPtr joystickArrayPtr = SDL3Native.SDL_GetJoysticks(ref count);
                
                // No devices, or a null array, gives an empty list and nothing to free.
                if (joystickArrayPtr == IntPtr.Zero || count <= 0)
                {
                    return joystickIDs;
                }

                for (int i = 0; i < count; i++)
                {
                    // The array holds count 32-bit IDs, read at byte offsets 0, 4, 8 and so on.
                    int joystickID = Marshal.ReadInt32(joystickArrayPtr, i * sizeof(int));
                    joystickIDs.Add(joystickID);
                }

                // Exceptions are swallowed, and the IDs read so far are returned.
                SDL3Native.SDL_free(joystickArrayPtr);
            }
            catch (Exception)
            {
            }

            return joystickIDs;
        }

        public static IntPtr OpenJoystick(int joystickID)
        {
            return SDL3Native.SDL_OpenJoystick(joystickID);
        }

        public static void CloseJoystick(IntPtr joystick)
        {
            if (joystick != IntPtr.Zero)
            {
                SDL3Native.SDL_CloseJoystick(joystick);
            }
        }

        public static bool IsConnected(IntPtr joystick)
        {
            // A zero handle counts as disconnected without calling SDL.
            if (joystick == IntPtr.Zero)
            {
                return false;
            }
            return SDL3Native.SDL_JoystickConnected(joystick);
        }

        public static string GetJoystickName(IntPtr joystick)
        {
            if (joystick == IntPtr.Zero)
            {
                return "Unknown";
            }

            IntPtr namePtr = SDL3Native.SDL_GetJoystickName(joystick);
            return Marshal.PtrToStringUTF8(namePtr) ?? "Unknown";
        }

        public static string GetJoystickGUIDString(IntPtr joystick)
        {
            if (joystick == IntPtr.Zero)
                return string.Empty;
            try
            {
                SDL_GUID guid = SDL3Native.SDL_GetJoystickGUID(joystick);
                // The GUID is written as text into a 33-byte unmanaged buffer, which is freed on
                // every path; any failure gives an empty string.
                IntPtr buffer = Marshal.AllocHGlobal(33);
                try
                {
                    SDL3Native.SDL_GUIDToString(guid, buffer, 33);
                    return Marshal.PtrToStringAnsi(buffer) ?? string.Empty;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static int GetNumAxes(IntPtr joystick)
        {
            return joystick == IntPtr.Zero ? 0 : SDL3Native.SDL_GetNumJoystickAxes(joystick);
        }

        public static int GetNumButtons(IntPtr joystick)
        {
            return joystick == IntPtr.Zero ? 0 : SDL3Native.SDL_GetNumJoystickButtons(joystick);
        }

        public static double GetAxis(IntPtr joystick, int axis)
        {
            if (joystick == IntPtr.Zero)
            {
                return 0.0;
            }

            short rawValue = SDL3Native.SDL_GetJoystickAxis(joystick, axis);
            // Raw values span −32768 to 32767, so negatives divide by 32768 and positives by 32767
            // to land exactly on −1.0 and 1.0. Example: 16384 gives about 0.5.
            return rawValue < 0 ? rawValue / 32768.0 : rawValue / 32767.0;
        }

        public static bool GetButton(IntPtr joystick, int button)
        {
            // A zero handle reads as not pressed without a native call.
            return joystick != IntPtr.Zero && SDL3Native.SDL_GetJoystickButton(joystick, button);
        }

        public static bool PollEvent(out SDL_Event evt)
        {
            // The struct starts zeroed, and SDL fills it only when the call returns true.
            evt = new SDL_Event();
            return SDL3Native.SDL_PollEvent(ref evt);
        }

        /// <summary>
        /// Every hint is set to "1". They are applied only on the path where this wrapper starts
        /// SDL, never when reusing one that is already running.
        /// </summary>
        private static void ConfigureForWindows()
        {
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_XINPUT", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_DINPUT", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_PS4", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_PS5", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_XBOX", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_HIDAPI_SWITCH", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_GAMEINPUT", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_WGI", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_RAWINPUT", "1");
            SDL3Native.SDL_SetHint("SDL_JOYSTICK_THREAD", "1");
            SDL3Native.SDL_SetHint("SDL_HINT_TIMER_RESOLUTION", "1");
        }
    }
}
