/*
 * Sends debug messages to the listeners attached to System.Diagnostics Trace.
 */
using System.Diagnostics;

namespace SignatureDescription;

internal static class LogDebugger
{
    public static void Log(string message)
    {
        Trace.WriteLine(message);
    }
}
