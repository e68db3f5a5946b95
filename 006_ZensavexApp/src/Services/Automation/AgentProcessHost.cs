using System.Text;
using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.App.Services.Automation;

/// <summary>A subscription worker's child process, run to the end of its turn.</summary>
/// <remarks>
/// <para>
/// One instance owns one process from spawn to exit. It writes the prompt once and closes the
/// pipe, pumps stdout as complete lines—including a final unterminated line—and consumes stderr
/// concurrently so neither stream backpressures the other. Once the process has exited, each
/// reader gets only a bounded grace, so a descendant that holds a pipe open cannot stall the turn.
/// When asked to stop, it interrupts the process and kills it after
/// <see cref="AgentProcessLimits.StopGrace"/>. Runtime budgets resolve from the injected clock
/// rather than worker sleeps.
/// </para>
/// <para>
/// Stderr is always read to its end, so it cannot fill and deadlock the child, but only a bounded
/// tail of it is retained and it is written to the worker's stderr log through a size cap. Stdout
/// is never buffered whole: the caller sees one bounded line at a time. An overlong line is
/// dropped as it is read, so a child that never sends a newline still cannot grow memory beyond
/// the line limit.
/// </para>
/// <para>
/// The watchdog and the delayed kill run on timer callbacks, so a child that is slow to die does
/// not block the caller.
/// </para>
/// </remarks>
internal sealed class AgentProcessHost(AgentProcess process, TimeProvider time, AgentProcessLimits limits, ILogger? logger = null)
{
    /// <summary>The largest stderr this runner writes to the worker's log; the rest is dropped.</summary>
    public const long MaxStdErrFileBytes = 256 * 1024;
    /// <summary>
    /// The tail keeps at least this many chars; the buffer is allowed to reach twice this before
    /// trimming, so the copy happens once per several reads rather than on every read.
    /// </summary>
    private const int StdErrTailChars = 4096;
    private readonly AgentProcess _process = process ?? throw new ArgumentNullException(nameof(process));
    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private readonly AgentProcessLimits _limits = limits ?? throw new ArgumentNullException(nameof(limits));
    private readonly ILogger _logger = logger ?? NullLogger.Instance;

    private DateTimeOffset _started;
    /// <summary>
    /// Stored as UTC ticks so the read loop and the watchdog timer can exchange it atomically
    /// through Interlocked without taking the stop lock.
    /// </summary>
    private long _lastActivityTicks;

    private readonly Lock _stopGate = new();
    private AgentTurnStop _stop;
    private ITimer? _killTimer;

    /// <summary>What stopped the child earlier than its own exit, or <see cref="AgentTurnStop.None"/>.</summary>
    public AgentTurnStop Stop
    {
        get
        {
            using var _ = _stopGate.EnterScope();
            return _stop;
        }
    }

    /// <summary>Runs the child to the end of its pipes, reading lines into <paramref name="onLine"/>.</summary>
    /// <param name="standardInput">What to write to stdin before closing it. May be empty.</param>
    /// <param name="onLine">
    /// Called once per non-blank line, with the line and whether it was dropped as over-long.
    /// Awaited, so a slow caller slows the read loop.
    /// </param>
    /// <param name="stdErrPath">Where to copy the child's stderr, capped at <see cref="MaxStdErrFileBytes"/>; <c>null</c> keeps only the tail.</param>
    /// <param name="appLifetime">Cancelling this stops the child because the host or window is going away.</param>
    public async Task<AgentProcessOutcome> RunAsync(
        string standardInput,
        Func<string, bool, Task> onLine,
        string? stdErrPath,
        CancellationToken appLifetime)
    {
        ArgumentNullException.ThrowIfNull(standardInput);
        ArgumentNullException.ThrowIfNull(onLine);

        _started = _time.GetUtcNow();
        Touch();

        // One coarse timer covers the wall-clock ceiling and the idle limit alike.
        var watchdog = _limits.Timeout > TimeSpan.Zero || _limits.IdleTimeout > TimeSpan.Zero
            ? _time.CreateTimer(_ => Check(), null, _limits.WatchdogPeriod, _limits.WatchdogPeriod)
            : null;

        try
        {
            // A token that is already cancelled runs the callback right here, so the child is
            // interrupted before any pipe is touched.
            var registration = appLifetime.Register(() => RequestStop(AgentTurnStop.Interrupted));

            try
            {
                var writeInput = WriteAndCloseAsync(standardInput);
                var drainStdErr = ReadStdErrAsync(stdErrPath);
                var readOut = ReadLinesAsync(onLine);
                var waitForExit = _process.WaitForExitAsync(CancellationToken.None);

                // The child normally closes its pipes before it exits, but one that keeps a
                // descendant's inherited pipe end alive does not. Once it exits, give the reader
                // only the bounded grace, so a normal exit never turns into a wait for
                // grandchildren to close their inherited handles.
                var firstFinished = await Task.WhenAny(readOut, waitForExit).ConfigureAwait(false);
                // When stdout ended first there is nothing to bound; the grace applies only when
                // exit won the race.
                if (ReferenceEquals(firstFinished, waitForExit) && !readOut.IsCompleted)
                {
                    // Whichever finishes, the reader task is left running; a late line can still
                    // reach onLine after the outcome is returned.
                    _ = await Task.WhenAny(readOut, Task.Delay(_limits.ExitDrain, _time)).ConfigureAwait(false);
                }

                // The reader can also finish first, in which case this waits for the real exit,
                // still bounded only by the stop or watchdog kill.
                await waitForExit.ConfigureAwait(false);

                // Stderr gets the same bounded grace; its tail is reported only if it finished.
                _ = await Task.WhenAny(drainStdErr, Task.Delay(_limits.ExitDrain, _time)).ConfigureAwait(false);

                // Stdin is closed in its finally and its pipe failures are swallowed, so this does
                // not hang or throw once the child has exited.
                await writeInput.ConfigureAwait(false);

                // A failed launch can leave the child with no exit code to read.
                int? exitCode;
                try { exitCode = _process.ExitCode; }
                catch (InvalidOperationException) { exitCode = null; }

                // An unfinished or faulted stderr drain reports an empty tail rather than a
                // partial one.
                return new AgentProcessOutcome(exitCode, Stop, drainStdErr.IsCompletedSuccessfully ? drainStdErr.Result : "");
            }
            finally
            {
                // Disposing under the gate keeps a concurrent RequestStop from leaving a fresh
                // kill timer behind after the run ends.
                using (_stopGate.EnterScope())
                {
                    _killTimer?.Dispose();
                    _killTimer = null;
                }

                registration.Dispose();
            }
        }
        finally
        {
            watchdog?.Dispose();
        }
    }

    /// <summary>
    /// Makes the child stop, recording <paramref name="reason"/> as the first one given.
    /// </summary>
    /// <remarks>
    /// Sends the platform's cooperative interrupt where it has one, and kills the child if it has
    /// not exited within <see cref="AgentProcessLimits.StopGrace"/>.
    /// </remarks>
    public void RequestStop(AgentTurnStop reason)
    {
        // None would read as "not stopped", so recording it would let a later real reason be
        // accepted as the first.
        if (reason == AgentTurnStop.None) return;

        using (_stopGate.EnterScope())
        {
            // Only the first reason is kept and only one kill timer is ever armed; a timeout
            // arriving after Shutdown stays Shutdown.
            if (_stop != AgentTurnStop.None) return;
            _stop = reason;
            _killTimer = _time.CreateTimer(_ => KillNow(), null, _limits.StopGrace, Timeout.InfiniteTimeSpan);
        }

        // Runs outside the lock so a slow interrupt cannot block readers of Stop or the watchdog.
        try { _process.Interrupt(); }
        catch (Exception ex) { _logger.LogWarning(ex, "The agent process {Pid} could not be interrupted", _process.Id); }
    }

    private void KillNow()
    {
        try { _process.Kill(); }
        catch (Exception ex) { _logger.LogWarning(ex, "The agent process {Pid} could not be killed", _process.Id); }
    }

    private void Check()
    {
        var now = _time.GetUtcNow();

        // The ceiling is checked first, so when both limits are exceeded the reason is TimedOut.
        if (_limits.Timeout > TimeSpan.Zero && now - _started >= _limits.Timeout)
        {
            RequestStop(AgentTurnStop.Timeout);
        }
        else if (_limits.IdleTimeout > TimeSpan.Zero && now - LastActivity >= _limits.IdleTimeout)
        {
            RequestStop(AgentTurnStop.IdleTimeout);
        }
    }

    /// <summary>
    /// Offset zero matches the UtcTicks written by Touch.
    /// </summary>
    private DateTimeOffset LastActivity => new(Interlocked.Read(ref _lastActivityTicks), TimeSpan.Zero);

    private void Touch() => Interlocked.Exchange(ref _lastActivityTicks, _time.GetUtcNow().UtcTicks);

    private async Task WriteAndCloseAsync(string input)
    {
        var stdin = _process.StandardInput;
        try
        {
            await stdin.WriteAsync(input.AsMemory(), CancellationToken.None).ConfigureAwait(false);
            await stdin.FlushAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The child stopped reading. The exit outcome is still the result.
        }
        finally
        {
            try { stdin.Close(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    private async Task ReadLinesAsync(Func<string, bool, Task> onLine)
    {
        var line = new StringBuilder();
        var overlong = false;

        void AppendBounded(ReadOnlySpan<char> chunk)
        {
            if (overlong) return;

            // The cap counts chars, about 4 Mi per line. Once exceeded, the rest of the line is
            // skipped until the next newline, and the line is reported once as dropped with empty
            // text.
            if (line.Length + chunk.Length > 4 * 1024 * 1024)
            {
                overlong = true;
                line.Clear();
                return;
            }

            line.Append(chunk);
        }

        async Task Emit()
        {
            // Only a trailing carriage return is trimmed, so CRLF output yields the same text as
            // LF.
            var text = overlong ? "" : line.ToString().TrimEnd('\r');
            var dropped = overlong;
            line.Clear();
            overlong = false;

            // A blank line carries nothing to report.
            if (text.Length == 0 && !dropped) return;

            try
            {
                await onLine(text, dropped).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The consumer failed to handle one line. Losing that line is acceptable; losing
                // the whole process observation is not, so the loop continues.
                _logger.LogWarning(ex, "A line of the agent process {Pid} could not be handled", _process.Id);
            }
        }

        var reader = _process.StandardOutput;
        var buffer = new char[16 * 1024];

        try
        {
            while (true)
            {
                var read = await reader.ReadAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false);
                if (read == 0) break;

                // Any stdout bytes count as activity, even a partial line with no newline yet.
                Touch();

                var start = 0;
                for (var i = 0; i < read; i++)
                {
                    if (buffer[i] != '\n') continue;

                    // Splitting on the newline within the buffer means a line spanning several
                    // reads is joined through the builder before it is emitted.
                    AppendBounded(buffer.AsSpan(start, i - start));
                    await Emit().ConfigureAwait(false);
                    start = i + 1;
                }

                AppendBounded(buffer.AsSpan(start, read - start));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The pipe closed mid-read. Whatever was buffered is still emitted below.
        }

        // Emits a final unterminated line, or reports an overlong one that never got its newline.
        if (line.Length > 0 || overlong) await Emit().ConfigureAwait(false);
    }

    private async Task<string> ReadStdErrAsync(string? path)
    {
        var reader = _process.StandardError;
        var tail = new StringBuilder();
        var buffer = new char[8 * 1024];

        FileStream? file = null;
        if (path is not null)
        {
            try
            {
                // Append lets several turns share one log; the share flags let other processes
                // read, rotate or delete it while it is open.
                file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "The agent's stderr log could not be opened");
            }
        }

        try
        {
            while (true)
            {
                int read;
                try
                {
                    read = await reader.ReadAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                {
                    break;
                }

                if (read == 0) break;

                tail.Append(buffer, 0, read);
                // Example: at 8,193 chars the first 4,097 are removed, leaving the last 4,096.
                if (tail.Length > StdErrTailChars * 2) tail.Remove(0, tail.Length - StdErrTailChars);

                // The cap is on file length, so a file already at 256 KiB from earlier turns gets
                // nothing more.
                if (file is not null && file.Length < MaxStdErrFileBytes)
                {
                    // Always reads to the end; only what is written is bounded.
                    var bytes = Encoding.UTF8.GetBytes(buffer, 0, read);
                    // A chunk crossing the cap is cut at a byte offset, which can split a
                    // multi-byte UTF-8 character at the end of the file.
                    var writable = (int)Math.Min(bytes.Length, MaxStdErrFileBytes - file.Length);
                    try
                    {
                        await file.WriteAsync(bytes.AsMemory(0, writable), CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (IOException ex)
                    {
                        // A full disk must not stop the drain. Close only the file: the pipe keeps
                        // draining below, or the child could block on a full stderr pipe.
                        _logger.LogWarning(ex, "The agent's stderr log could not be written");
                        await file.DisposeAsync().ConfigureAwait(false);
                        file = null;
                    }
                }
            }
        }
        finally
        {
            if (file is not null) await file.DisposeAsync().ConfigureAwait(false);
        }

        // The builder can hold up to twice the tail, so only the last StdErrTailChars are
        // returned.
        return tail.Length > StdErrTailChars ? tail.ToString(tail.Length - StdErrTailChars, StdErrTailChars) : tail.ToString();
    }
}
