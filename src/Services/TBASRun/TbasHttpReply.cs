/*
 * Holds one HTTP reply: status code, body text, optional retry-after delay.
 */
namespace AFOQTTBASPrep.Services.TBASRun;

public readonly record struct TbasHttpReply(int Status, string Body, TimeSpan? RetryAfter = null);
