/*
 * Rejects every fatal crash request by throwing NotSupportedException instead of crashing.
 */
using System;

namespace Talrelix.Desktop.Services;

public sealed class DebugCrashService : IDebugCrashService
{
    public void TriggerFatalCrash()
    {
        throw new NotSupportedException("Fatal crash testing is only available in debug builds.");
    }
}
