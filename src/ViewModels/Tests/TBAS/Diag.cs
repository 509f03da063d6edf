namespace AFOQTTBASPrep.ViewModels.Tests.TBAS;

/// <summary>Diagnostic log of the full-run stores, engine and sender.</summary>
public static class Diag
{
    public static void Log(string message) => System.Diagnostics.Debug.WriteLine("[TBASRun] " + message);
}
