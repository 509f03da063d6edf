/*
 * Selects a product test: AFOQT, TBAS, or ALL as a third value.
 */
namespace AFOQTTBASPrep.Models;

public enum ProductTests
{
    AFOQT,
    TBAS,
    ALL
}
