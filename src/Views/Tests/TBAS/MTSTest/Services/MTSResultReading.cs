using System.Collections.Generic;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>One reading: whether it is the older one, its 1-based line, and what was read off each
/// window.</summary>
public sealed record MTSResultReading(bool Older, int Line,
    IReadOnlyDictionary<string, (string Shown, bool Passed)> Windows);
