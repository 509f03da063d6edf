/*
 * The three UAV test scenes: Menu, Game and Result, with Menu as default.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace AFOQTTBASPrep.Views.Tests.SpecialTests.UAVTest.ViewModels;

public enum UAVScene
{
    Menu,
    Game,
    Result
}
