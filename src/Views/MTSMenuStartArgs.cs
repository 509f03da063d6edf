/*
 * Carries the MTS menu's choices to the host once the countdown ends: the game settings, the
 * player's callsign with its display text and colour, and the session mode.
 */
using System;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

/// <summary>What the MTS menu hands the host when the countdown ends.</summary>
public sealed class MTSMenuStartArgs : EventArgs
{
    /// <summary>
    /// Stores every value as given, with no checks, so a null callsign or an unexpected mode string
    /// reaches the host unchanged.
    /// </summary>
    public MTSMenuStartArgs(MTSGameSettings settings, string userCallsign, string callsignDisplay,
        Color callsignColor, string sessionMode)
    {
        Settings = settings;
        UserCallsign = userCallsign;
        CallsignDisplay = callsignDisplay;
        CallsignColor = callsignColor;
        SessionMode = sessionMode;
    }

    public MTSGameSettings Settings { get; }
    public string UserCallsign { get; }
    public string CallsignDisplay { get; }
    public Color CallsignColor { get; }
    /// <summary>"practice" or "full".</summary>
    public string SessionMode { get; }
}
