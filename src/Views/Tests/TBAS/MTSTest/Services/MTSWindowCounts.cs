namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>
/// Per-task counts inside one aggregation window.
/// </summary>
public sealed record MTSWindowCounts(int Prompts, int Right, int Wrong, int Missed, int ExtraTaps);
