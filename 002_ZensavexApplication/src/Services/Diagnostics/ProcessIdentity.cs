using System.Diagnostics;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// What the system says about a process id: when it started and its name. Both are null when the
/// process is gone or can't be read, which the session ledger treats as not running.
/// </summary>
public sealed record ProcessIdentity(DateTimeOffset? StartUtc, string? Name)
{
    /// <summary>The live lookup the ledger uses outside tests.</summary>
    public static ProcessIdentity Probe(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return new ProcessIdentity(new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero), process.ProcessName);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return new ProcessIdentity(null, null);
        }
    }
}
