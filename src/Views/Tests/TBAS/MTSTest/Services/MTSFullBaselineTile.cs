/*
 * Immutable record of one baseline tile: round number, window label, shown text, pass flag.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    public sealed record MTSFullBaselineTile(int RoundNumber, string WindowLabel, string Shown, bool Passed);
}
