/*
 * Immutable record of one window cell: key, label, shown text, pass flag.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    public sealed record MTSFullWindowCell(string WindowKey, string Label, string Shown, bool Passed);
}
