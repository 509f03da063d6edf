/*
 * Four RCS training modes; ATT is the zero default value.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public enum RCTrainingMode
{
    ATT,
    HTT,
    Combo,
    Full
}
