using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Lock tone intensity levels for RCS simulator
/// </summary>
public enum RCSLockToneLevel
{
    /// <summary>
    /// The levels rise in intensity from Low at 0.
    /// </summary>
    Low,
    Medium,
    High
}

/// <summary>
/// Phase tracking for Full mode (HTT phase vs ATT phase)
/// </summary>
public enum RCSFullModePhase
{
    /// <summary>
    /// Members run in the order Full mode moves through its phases, with Completed last.
    /// </summary>
    HTT,              // Horizontal Training Test
    BreakAfterHTT,    // Break after HTT
    ATT,              // Attitude Training Test
    BreakAfterATT,    // Break after ATT
    Combo,            // Combo
    Completed
}
