/*
 * Declares the SDL3 native calls, structs and flags used to read joysticks and gamepads, all bound
 * to SDL3.dll with the C calling convention. Typical order: SDL_Init with OR'ed flags, pump or
 * poll events, list instance IDs with SDL_GetJoysticks and release that array with SDL_free, open
 * a device, read its axes and buttons, then close it. Returned strings are SDL-owned UTF-8
 * pointers the caller copies.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using Microsoft.Xna.Framework;
using System;
using System.Runtime.InteropServices;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

// ---------------------------------------------------------------------------
// SDL3 minimal P/Invoke declarations.
// ---------------------------------------------------------------------------

internal enum SDL_EventType : uint
{
    SDL_EVENT_JOYSTICK_ADDED   = 0x605,   // 1541
    SDL_EVENT_JOYSTICK_REMOVED = 0x606,   // 1542
    SDL_EVENT_GAMEPAD_ADDED    = 0x653,   // 1619
    SDL_EVENT_GAMEPAD_REMOVED  = 0x654    // 1620
}

/// <summary>
/// Sequential layout with an inline 16-byte buffer matches the native GUID passed by value; the fixed
/// buffer keeps the struct blittable, which a by-value return requires.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SDL_GUID
{
    /// <summary>
    /// Sixteen raw bytes; reading the fixed buffer needs an unsafe context.
    /// </summary>
    public fixed byte data[16];
}

/// <summary>
/// Starts with the same type field as SDL_Event, so a polled event can be reread as this struct
/// once its type is a device add or remove.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SDL_JoyDeviceEvent
{
    public SDL_EventType type;
    public uint reserved;
    public ulong timestamp;
    public int which; // joystick instance ID
}


/// <summary>
/// The 128-byte size matches the native event union, which SDL_PollEvent writes in full; only the
/// leading type field is named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 128)]
internal struct SDL_Event { public SDL_EventType type; }

internal static class SDL3Native
{
    /// <summary>
    /// Loaded lazily on the first call; a missing DLL then surfaces as DllNotFoundException.
    /// </summary>
    private const string SDL_LIBRARY = "SDL3.dll";  // Windows

    // SDL_Init flags
    public const uint SDL_INIT_JOYSTICK = 0x200;
    public const uint SDL_INIT_GAMEPAD  = 0x2000;
    /// <summary>
    /// Example: SDL_INIT_JOYSTICK | SDL_INIT_EVENTS gives 0x4200.
    /// </summary>
    public const uint SDL_INIT_EVENTS   = 0x4000;

    // Lifecycle
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SDL_Init(uint flags);

    /// <summary>
    /// Returns which of the given flags are already initialized.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_WasInit(uint flags);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_Quit();

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetError();

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_PumpEvents();

    /// <summary>
    /// Returns false once the queue is empty; loop to drain it.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SDL_PollEvent(ref SDL_Event evt);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_SetJoystickEventsEnabled(
        [MarshalAs(UnmanagedType.I1)] bool enabled);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SDL_SetHint(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    // Memory
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_free(IntPtr mem);

    // Enumeration
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetJoysticks(ref int count);

    // Per-device
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_OpenJoystick(int instance_id);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_CloseJoystick(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SDL_JoystickConnected(IntPtr joystick);

    /// <summary>
    /// Matches the which field of device events, so a removal can be tied to an open handle.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetJoystickID(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetJoystickName(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern SDL_GUID SDL_GetJoystickGUID(IntPtr joystick);

    /// <summary>
    /// The buffer needs 33 bytes: 32 hex digits and a terminating null.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GUIDToString(SDL_GUID guid, IntPtr pszGUID, int cbGUID);

    /// <summary>
    /// Valid axis indices for SDL_GetJoystickAxis run from zero up to this count, exclusive;
    /// buttons work alike.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetNumJoystickAxes(IntPtr joystick);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetNumJoystickButtons(IntPtr joystick);

    /// <summary>
    /// Signed 16-bit reading from -32768 to 32767.
    /// </summary>
    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    public static extern short SDL_GetJoystickAxis(IntPtr joystick, int axis);

    [DllImport(SDL_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SDL_GetJoystickButton(IntPtr joystick, int button);
}
