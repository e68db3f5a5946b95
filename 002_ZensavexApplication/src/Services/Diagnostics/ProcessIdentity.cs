using System.Diagnostics;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// Who a process id names right now: its start time and name, either null when it can't be read. Leases and the
/// session ledger compare these with what they recorded, to tell a live holder from a reused pid.
/// </summary>
public sealed record ProcessIdentity(DateTimeOffset? StartUtc, string? Name)
{
    /// <summary>The process behind <paramref name="pid"/>, or null when no process has that id.</summary>
    public static ProcessIdentity? Probe(int pid)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return null;
        }

        using (process)
        {
            if (process.HasExited) return null;
            DateTimeOffset? start = null;
            string? name = null;
            try { start = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            try { name = process.ProcessName; }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException) { }
            return new ProcessIdentity(start, name);
        }
    }
}
