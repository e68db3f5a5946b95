using System.Diagnostics;
using System.Runtime.InteropServices;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Tracks the lifecycle of one agent subprocess and exposes enough hooks for
/// the runner to interrupt, kill, or wait on the process tree.
/// </summary>
/// <remarks>
/// <see cref="SystemAgentProcess"/> is the production wrapper around
/// <see cref="Process"/>; other implementations can be supplied through the
/// <see cref="AgentProcesses"/> factory hook.
/// </remarks>
internal abstract class AgentProcess : IDisposable
{
    // ____________________________________________________________________________________________
    // ** Properties

    /// <summary>
    /// Gets the operating system process identifier.
    /// </summary>
    public abstract int Id { get; }

    /// <summary>
    /// Gets the process name suitable for log lines and PID identity probes.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Gets the UTC instant the process started. Combined with <see cref="Id"/>
    /// this gives PID-reuse safety: a different start time across two captures
    /// means the PID was recycled.
    /// </summary>
    public abstract DateTimeOffset StartedAt { get; }

    /// <summary>
    /// Gets the stream of stdout lines emitted by the process.
    /// </summary>
    public abstract TextReader StandardOutput { get; }

    /// <summary>
    /// Gets the stream of stderr lines emitted by the process.
    /// </summary>
    public abstract TextReader StandardError { get; }

    /// <summary>
    /// Gets the writer attached to the process stdin.
    /// </summary>
    public abstract TextWriter StandardInput { get; }

    /// <summary>
    /// Gets the agent's exit code once <see cref="WaitForExitAsync"/> has
    /// completed.
    /// </summary>
    public abstract int ExitCode { get; }

    // ____________________________________________________________________________________________
    // ** Methods

    /// <summary>
    /// Waits for the process to exit.
    /// </summary>
    /// <param name="ct">A token whose cancellation aborts the wait without cancelling the process.</param>
    public abstract Task WaitForExitAsync(CancellationToken ct);

    /// <summary>
    /// Sends an interrupt signal to the process so the agent stops
    /// working but the process is still alive enough to flush its stdout.
    /// On Unix this is SIGINT to the process; on Windows the process is killed
    /// because GenerateConsoleCtrlEvent requires a shared console the parent
    /// did not allocate.
    /// </summary>
    public abstract void Interrupt();

    /// <summary>
    /// Forcibly kills the process tree. Does not block on exit.
    /// </summary>
    public abstract void Kill();

    /// <inheritdoc />
    public virtual void Dispose()
    {
        // Default no-op; concrete types override when they own the underlying handle.
    }
}

/// <summary>
/// Identifies a process by its OS pid plus a UTC start-time, so a recycled
/// pid is not mistaken for the original.
/// </summary>
/// <param name="Id">The OS process identifier.</param>
/// <param name="Name">The process name (for log lines and identity probes).</param>
/// <param name="StartedAt">The UTC moment the process was started.</param>
internal sealed record AgentProcessInfo(int Id, string Name, DateTimeOffset StartedAt);

/// <summary>
/// Static surface that creates and locates agent subprocesses. Exists as a
/// seam so other implementations can be substituted without spawning anything;
/// production calls land on <see cref="System"/>.
/// </summary>
internal class AgentProcesses
{
    // ____________________________________________________________________________________________
    // ** Fields

    /// <summary>
    /// Gets the production singleton.
    /// </summary>
    public static AgentProcesses System { get; } = new();

    // ____________________________________________________________________________________________
    // ** Methods

    /// <summary>
    /// Starts a new agent subprocess from the given process-start info.
    /// </summary>
    /// <param name="startInfo">The command line, working directory, and environment.</param>
    /// <returns>The wrapped process handle.</returns>
    public virtual AgentProcess Start(ProcessStartInfo startInfo) =>
        SystemAgentProcess.Start(startInfo);

    /// <summary>
    /// Looks up a process by id and returns its identity, or null if the pid
    /// is not live or cannot be inspected.
    /// </summary>
    /// <param name="pid">The OS process identifier.</param>
    /// <returns>The process identity, or <c>null</c>.</returns>
    public virtual AgentProcessInfo? Find(int pid)
    {
        // The start time captured here lets callers tell a recycled pid
        // apart from the original process.
        try
        {
            // Disposed on return; only the copied values in AgentProcessInfo outlive this handle.
            using var process = Process.GetProcessById(pid);
            // GetProcessById can still return a handle for a process that has exited but not been
            // reaped, so exited processes are reported as not found.
            if (process.HasExited)
            {
                return null;
            }
            // Converted to UTC the same way as SystemAgentProcess, so two captures of one live
            // process give equal StartedAt values.
            return new AgentProcessInfo(
                Id: pid,
                Name: process.ProcessName,
                StartedAt: new DateTimeOffset(process.StartTime).ToUniversalTime());
        }
        catch (Exception ex) when (ex is ArgumentException
                                   || ex is InvalidOperationException
                                   || ex is System.ComponentModel.Win32Exception
                                   || ex is NotSupportedException)
        {
            // Each of these covers a pid that is gone, a process that exited mid-read, or one the
            // current user may not inspect; all are reported as "no live process".
            return null;
        }
    }

    /// <summary>
    /// Kills the process tree rooted at <paramref name="pid"/> if one is still
    /// running. No-op if the pid has already exited.
    /// </summary>
    /// <param name="pid">The OS process identifier.</param>
    /// <returns><c>true</c> if a live process was killed; otherwise <c>false</c>.</returns>
    public virtual bool Kill(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Kills the whole tree so child tools spawned by the agent do not outlive it. This
            // looks up the pid only, with no start-time check, so callers should confirm identity
            // with Find first.
            process.Kill(true);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException
                                  || ex is InvalidOperationException
                                  || ex is System.ComponentModel.Win32Exception
                                  || ex is NotSupportedException)
        {
            // Covers a pid that no longer exists, a process that exited before the kill, and a
            // denied kill; none of these count as a live process being killed.
            return false;
        }
    }
}

/// <summary>
/// Production <see cref="AgentProcess"/> wrapping <see cref="Process"/>. The
/// only place real OS resources are touched; everything else in
/// <see cref="AgentRunner"/> works against the abstract surface.
/// </summary>
internal sealed partial class SystemAgentProcess : AgentProcess
{
    // ____________________________________________________________________________________________
    // ** Constants

    /// <summary>SIGINT signal number on Unix.</summary>
    private const int SigInt = 2;

    // ____________________________________________________________________________________________
    // ** Fields

    /// <summary>The wrapped OS process handle.</summary>
    private readonly Process _process;

    // ____________________________________________________________________________________________
    // ** P/Invoke

    /// <summary>
    /// Sends a signal to a process (Unix only). On Windows we
    /// fall back to <see cref="Process.Kill(bool)"/> instead.
    /// </summary>
    /// <param name="pid">The OS process identifier.</param>
    /// <param name="signal">The signal number.</param>
    /// <returns><c>0</c> on success, <c>-1</c> on failure.</returns>
    [System.Runtime.InteropServices.LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static partial int SysKill(int pid, int signal);

    // ____________________________________________________________________________________________
    // ** Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="SystemAgentProcess"/> class.
    /// Captures pid, process name, and the UTC start time on construction; falls
    /// back to <see cref="DateTimeOffset.UtcNow"/> if the start time isn't
    /// readable (e.g. the process exits before the constructor runs).
    /// </summary>
    /// <param name="process">The wrapped OS handle.</param>
    /// <param name="fallbackName">A name to surface when the process's real name is unavailable.</param>
    private SystemAgentProcess(Process process, string fallbackName)
    {
        _process = process;
        Id = process.Id;
        try
        {
            // ProcessName can throw if the process has already exited or is not accessible, which
            // is why a fallback name exists.
            Name = process.ProcessName;
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                   || ex is System.ComponentModel.Win32Exception
                                   || ex is NotSupportedException)
        {
            Name = fallbackName;
        }

        try
        {
            // Process.StartTime is local time; wrapping then converting to UTC keeps StartedAt
            // comparable with Find, which does the same conversion, so a recycled pid shows up as
            // a differing start time.
            StartedAt = new DateTimeOffset(process.StartTime).ToUniversalTime();
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                  || ex is System.ComponentModel.Win32Exception
                                  || ex is NotSupportedException)
        {
            // The fallback is later than the real start, so an identity check built on this value
            // will not match a later Find of the same pid; callers comparing start times should
            // treat a mismatch as possibly stale rather than proof of reuse.
            StartedAt = DateTimeOffset.UtcNow;
        }
    }

    // ____________________________________________________________________________________________
    // ** APIs

    /// <summary>
    /// Starts a new OS process from the given <see cref="ProcessStartInfo"/>.
    /// </summary>
    /// <param name="startInfo">The command line, working directory, and environment.</param>
    /// <returns>The wrapped process handle.</returns>
    /// <exception cref="InvalidOperationException">The OS rejected the launch.</exception>
    public static SystemAgentProcess Start(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // EnableRaisingEvents must be set before Start so the exit notification that
        // WaitForExitAsync relies on is wired up.
        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true,
        };
        try
        {
            process.Start();
        }
        catch
        {
            // Dispose the half-built Process before rethrowing so a failed launch does not leak
            // its handle; no wrapper exists yet to own it.
            process.Dispose();
            throw;
        }
        // The file name without extension is the fallback name, e.g. "/usr/bin/agent.sh" becomes
        // "agent.sh"'s stem "agent", used only when ProcessName cannot be read.
        return new SystemAgentProcess(process, Path.GetFileNameWithoutExtension(startInfo.FileName));
    }

    /// <inheritdoc />
    public override int Id { get; }

    /// <inheritdoc />
    public override string Name { get; }

    /// <inheritdoc />
    public override DateTimeOffset StartedAt { get; }

    /// <inheritdoc />
    public override TextReader StandardOutput => _process.StandardOutput;

    /// <inheritdoc />
    public override TextReader StandardError => _process.StandardError;

    /// <inheritdoc />
    public override TextWriter StandardInput => _process.StandardInput;

    /// <inheritdoc />
    public override int ExitCode => _process.ExitCode;

    /// <inheritdoc />
    public override Task WaitForExitAsync(CancellationToken ct) =>
        _process.WaitForExitAsync(ct);

    /// <inheritdoc />
    public override void Interrupt()
    {
        // Windows has no SIGINT equivalent available here, so interrupt escalates straight to a
        // tree kill and the agent gets no chance to flush stdout.
        if (OperatingSystem.IsWindows())
        {
            Kill();
            return;
        }
        try
        {
            // HasExited throws InvalidOperationException if the handle is no longer associated
            // with a process, which the catch below absorbs.
            if (!_process.HasExited)
            {
                // The return value is discarded: a failed signal, for example because the process
                // exited after the HasExited check, is treated like a successful interrupt. Only
                // the root pid is signalled, not its children.
                _ = SysKill(Id, SigInt);
            }
        }
        catch (InvalidOperationException)
        {
            // Already exited between the check and the signal; nothing to interrupt.
        }
    }

    /// <inheritdoc />
    public override void Kill()
    {
        try
        {
            // Does not wait for exit; callers that need the exit code must still call
            // WaitForExitAsync afterwards.
            _process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                  || ex is System.ComponentModel.Win32Exception
                                  || ex is NotSupportedException)
        {
            // Already exited, or the platform can't grab the process.
        }
    }

    /// <inheritdoc />
    public override void Dispose() => _process.Dispose();
}
