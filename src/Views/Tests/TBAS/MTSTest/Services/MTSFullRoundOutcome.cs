namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    /// <summary>What HandleRoundCompletion did with a finished round.</summary>
    public enum MTSFullRoundOutcome
    {
        /// <summary>The run was abandoned (another account); nothing was recorded.</summary>
        Discarded,
        /// <summary>Recorded; a break comes before the next round.</summary>
        Break,
        /// <summary>The run ended without an aggregate; nothing was saved.</summary>
        Failed,
        /// <summary>The last round came back; the aggregate was completed and saved.</summary>
        Finished,
    }
}
