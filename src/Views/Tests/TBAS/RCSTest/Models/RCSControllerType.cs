namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public enum RCSControllerType
{
    /// <summary>
    /// Keyboard is 0, so it is the default type.
    /// </summary>
    Keyboard,
    Mouse,
    Xbox,
    PS5,
    Thrustmaster,
    X52,
    /// <summary>No input type chosen yet; reads no SDL input.</summary>
    Unknown
}
