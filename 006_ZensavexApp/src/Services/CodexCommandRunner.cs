
namespace Zensavex.App.Services;

/// <summary>
/// Default codex launcher. It keeps both stream reads active while waiting for exit and stops
/// the process when the timeout or the caller-supplied CancellationToken fires.
/// </summary>
internal sealed class CodexCommandRunner : ICodexCommandRunner
{
    /// <inheritdoc />
    public async Task<CodexCommandResult> RunAsync(
        string codexPath,
        string augmentedPath,
        TimeSpan timeout,
        IReadOnlyList<string> arguments,
        string? workingDirectory,
        CancellationToken cancellationToken)
    {
        var startInfo = CreateStartInfo(codexPath, augmentedPath, arguments, workingDirectory: workingDirectory);
        using var process = new System.Diagnostics.Process { StartInfo = startInfo };
        process.Start();

        // Both streams are drained concurrently from the start; waiting for exit first could stall
        // once a full pipe blocks the child's writes.
        var stdOutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stdErrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeoutCts.Token);

        try
        {
            // The linked token ends the wait on either timeout or caller cancellation, and the
            // catch below tells them apart.
            await process.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
            var exitCode = process.ExitCode;
            // Output is awaited only after exit, so a normal run returns everything the process
            // wrote.
            var stdOut = await stdOutTask.ConfigureAwait(false);
            var stdErr = await stdErrTask.ConfigureAwait(false);
            return new CodexCommandResult(exitCode, stdOut, stdErr);
        }
        catch (OperationCanceledException)
        {
            // Stop codex before exposing cancellation so no unowned process can update settings.
            // Preserve caller cancellation; use a bounded final read for a distinct timeout result.
            try { process.Kill(entireProcessTree: true); } catch { }
            // Caller cancellation rethrows the original exception; only a timeout becomes a result
            // object.
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            // The process is already killed, so the read should finish soon; a stalled read yields
            // empty text instead of hanging.
            var stdOut = await ReadCompletedOrEmptyAsync(stdOutTask).ConfigureAwait(false);
            // Exit code -1 together with this message marks a timeout for callers.
            return new CodexCommandResult(-1, stdOut, "The codex command timed out.");
        }
    }

    /// <summary>
    /// Builds the start info for the codex process.
    /// </summary>
    internal static System.Diagnostics.ProcessStartInfo CreateStartInfo(
        string codexPath,
        string augmentedPath,
        IReadOnlyList<string> arguments,
        bool? isWindows = null,
        string? workingDirectory = null)
        => AgentCliProcess.CreateStartInfo(
            codexPath, augmentedPath, arguments, isWindows, workingDirectory: workingDirectory);

    private static async Task<string> ReadCompletedOrEmptyAsync(Task<string> readTask)
    {
        // The one-second cap bounds how long a timeout result can take; any read failure also
        // gives empty text.
        try { return await readTask.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
        catch { return string.Empty; }
    }

}
