using System.Diagnostics;
using Serilog;

namespace Zensavex.App.Services;

/// <summary>
/// Represents the captured result of a codex CLI invocation.
/// </summary>
internal readonly record struct CodexCommandResult(
    int ExitCode,
    string StdOut,
    string StdErr);

/// <summary>
/// Executes the codex CLI.
/// </summary>
internal sealed class CodexCommandRunner : ICodexCommandRunner
{
    /// <summary>
    /// Runs codex with the given arguments and captures stdout/stderr.
    /// </summary>
    /// <param name="codexPath">Resolved path to the codex executable.</param>
    /// <param name="augmentedPath">Augmented PATH for process environment.</param>
    /// <param name="timeout">Maximum duration to wait for the process.</param>
    /// <param name="arguments">Arguments to pass directly to codex.</param>
    /// <param name="workingDirectory">Working directory for the process.</param>
    /// <param name="cancellationToken">Cancellation token to abort.</param>
    /// <returns>Captured result including exit code, stdout, and stderr.</returns>
    public async Task<CodexCommandResult> RunAsync(
        string codexPath,
        string augmentedPath,
        TimeSpan timeout,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        CancellationToken cancellationToken)
    {
        var startInfo = CreateStartInfo(codexPath, augmentedPath, arguments, workingDirectory: workingDirectory);

        using var process = new Process { StartInfo = startInfo };

        process.Start();

        // Read stdout/stderr concurrently to prevent pipe deadlocks.
        var stdOutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stdErrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        using var timeoutCts = new CancellationTokenSource(timeout);
        // Linking lets a single wait respond to either the caller's token or the time limit; the
        // catch below checks the caller's token to tell which one fired.
        using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            await process.WaitForExitAsync(waitCts.Token);

            // ExitCode is only valid once the process has exited, so it is read after the wait
            // completes.
            var exitCode = process.ExitCode;
            var stdOut = await stdOutTask;
            var stdErr = await stdErrTask;

            return new CodexCommandResult(exitCode, stdOut, stdErr);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Killing the whole tree also stops any child processes codex started, which could
                // otherwise keep the output pipes open and leave the reads waiting.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best-effort cleanup.
            }

            // If the outer cancellation token fired, rethrow it.
            if (cancellationToken.IsCancellationRequested)
                throw;

            // Timeout case: capture completed output and return an error result.
            var partialStdOut = await ReadCompletedOrEmptyAsync(stdOutTask);

            // A timeout returns -1 rather than throwing, so callers can tell it apart from
            // cancellation by the caller, which is rethrown above.
            return new CodexCommandResult(
                ExitCode: -1,
                StdOut: partialStdOut,
                StdErr: "The codex command timed out.");
        }
    }

    /// <summary>
    /// Creates the ProcessStartInfo for codex execution.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(
        string codexPath,
        string augmentedPath,
        IReadOnlyList<string> arguments,
        bool? isWindows = null,
        string? workingDirectory = null)
        => AgentCliProcess.CreateStartInfo(
            codexPath,
            augmentedPath,
            arguments,
            isWindows: isWindows,
            workingDirectory: workingDirectory);

    /// <summary>
    /// Returns the finished output of a read task, or empty if it fails or takes longer than one
    /// second.
    /// </summary>
    private static async Task<string> ReadCompletedOrEmptyAsync(Task<string> readTask)
    {
        try
        {
            // After the kill the pipe should close, so the read normally finishes; the one-second
            // cap stops a stuck reader from holding up the timeout result, and any failure yields
            // empty output instead.
            return await readTask.WaitAsync(TimeSpan.FromSeconds(1));
        }
        catch
        {
            return string.Empty;
        }
    }
}
