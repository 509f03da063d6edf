/*
 * Sealed InvalidOperationException subtype; its one constructor passes the message to the base.
 */
using System;

namespace AFOQTTBASPrep.Services;

public sealed class ContentLevelAccessDeniedException : InvalidOperationException
{
    public ContentLevelAccessDeniedException(string message) : base(message)
    {
    }
}
