/*
 * Appends timestamped diagnostic lines to host.log, letting one writer in at a time and dropping
 * any write failure.
 */
using System;
using System.IO;

namespace PriraLia.Core;

/// Diagnostics: timestamped lines appended to host.log.
public static class DiagLog
{
    private static readonly object Lock = new();
    public static string Path => System.IO.Path.Combine(MachinePaths.Dir, "host.log");
    public static void Write(string msg)
    {
        // Sortable local timestamp, two spaces, then the message.
        try { lock (Lock) File.AppendAllText(Path, DateTime.Now.ToString("s") + "  " + msg + Environment.NewLine); }
        catch { }
    }
}
