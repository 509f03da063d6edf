/*
 * The four TBAS UAV test scenes: Menu, Game, Result and Loading.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest;

public enum UAVSceneType
{
    Menu,
    Game,
    Result,
    Loading
}
