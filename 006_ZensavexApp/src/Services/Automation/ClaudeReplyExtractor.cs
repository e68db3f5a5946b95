using System.Diagnostics;
using System.Text;
using Zensavex.Application.Services.Automation.Triggers;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Reads a reply's verdict with a finished <c>claude</c>, constrained to a schema, which
/// is this file's answer to Copilot's. The Copilot backend has no such surface: its
/// <c>json_schema</c> response format is accepted and not honoured, so it is given prose
/// and must turn it into JSON. This backend is given a contract, and the application
/// decides only whether to believe it, from where it came from.
///
/// <para>
/// A separate process from the run's own, for the same reason the Copilot backend's is.
/// Grading a reply is not answering the question, and asking a second question in the
/// first agent's conversation would be a promise that is only kept in tests.
/// </para>
/// </summary>
internal sealed class ClaudeReplyExtractor : IReplyExtractor
{
    private const int MaxOutputChars = 1024 * 1024;

    private readonly Func<string?> _locate;
    private readonly Func<string> _path;
    private readonly bool _isWindows;
    private readonly string _tempRoot;
    private readonly ILogger _logger;

    public ClaudeReplyExtractor(ILogger<ClaudeReplyExtractor>? logger = null)
        : this(
            () => AgentCliLocator.Locate("claude"),
            CliInstaller.BuildAugmentedPath,
            OperatingSystem.IsWindows(),
            Path.GetTempPath(),
            logger)
    {
    }

    internal ClaudeReplyExtractor(Func<string?> locate, Func<string> path, bool isWindows, string tempRoot, ILogger? logger = null)
    {
        _locate   = locate ?? throw new ArgumentNullException(nameof(locate));
        _path     = path ?? throw new ArgumentNullException(nameof(path));
        _isWindows = isWindows;
        _tempRoot  = tempRoot ?? throw new ArgumentNullException(nameof(tempRoot));
        _logger    = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    public string? Unavailable()
        => Native() is not null ? null : "extractor_unavailable";

    /// <summary>The native binary, never the npm <c>.cmd</c> shim.</summary>
    private string? Native()
    {
        var binary = _locate();

        if (binary is null)
            return null;

        // A batch shim here would fail a grading anyone needs, because it is the same
        // quoting problem that finished the backend off by default.
        return _isWindows && (binary.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                              || binary.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
            ? null
            : binary;
    }

    /// <summary>
    /// Unavailable means this chain cannot check a reply at all; Failed means it tried and got no
    /// usable verdict. Cancellation by the caller is thrown, not returned.
    /// </summary>
    public async Task<ReplyExtraction> ExtractAsync(ReplyExtractionRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var binary = Native();

        if (binary is null)
            return ReplyExtraction.Unavailable;

        // A fresh folder per call, named by a new GUID, so concurrent gradings never share a
        // working directory.
        var cwd = Path.Combine(_tempRoot, "zensavex-extract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cwd);

        try
        {
            // An empty directory for a working folder, for the same reason the run runner
            // gives one: the extractor reads the message, never the files, and must not
            // inherit a project's instructions or skills into the grading.
            var psi = AgentCliProcess.CreateStartInfo(
                binary,
                _path(),
                ReplyExtractorCommand.Arguments(request.Schema),
                isWindows: _isWindows,
                workingDirectory: cwd);

            // Both streams are read asynchronously from the start, so a full stderr pipe cannot
            // block the child while stdin is still being written.
            using var process = new Process { StartInfo = psi };
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            process.OutputDataReceived += (_, e) => Append(stdout, e.Data);
            process.ErrorDataReceived += (_, e) => Append(stderr, e.Data);

            try
            {
                // Directory removal still happens on every early return, because the finally below
                // covers the start.
                if (!process.Start())
                    return ReplyExtraction.Unavailable;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                _logger.LogWarning("The reply extractor could not start Claude ({Error})", ex.GetType().Name);
                return ReplyExtraction.Unavailable;
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The linked source ends on either the caller's token or the request timeout, and the
            // catch tells them apart by checking the caller's token after the kill.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(request.Timeout);

            try
            {
                await process.StandardInput.BaseStream.WriteAsync(request.Input, deadline.Token).ConfigureAwait(false);
                await process.StandardInput.BaseStream.FlushAsync(deadline.Token).ConfigureAwait(false);
                // Closing stdin signals end of input; without it the process would wait for more
                // and only the deadline would end it.
                process.StandardInput.Close();
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
                // The whole tree is killed, so a child the CLI spawned does not outlive the
                // grading.
                Kill(process);
                ct.ThrowIfCancellationRequested();
                _logger.LogWarning("The reply extractor did not answer in time ({Error})", ex.GetType().Name);
                return ReplyExtraction.Failed;
            }

            // The parameterless wait lets the asynchronous output handlers finish, so the buffers
            // hold every line before they are parsed.
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                // A process this Claude does not recognise the option of is UNCHECKABLE,
                // not failed: the honest statement is that this chain is degraded, and the
                // daily Settings verification says so on its next pass.
                var unknownOption =
                    ReplyExtractorCommand.IsUnknownOption(stderr.ToString())
                    || ReplyExtractorCommand.IsUnknownOption(stdout.ToString());

                _logger.LogWarning(
                    "The reply extractor exited {Code}{Why}",
                    process.ExitCode,
                    unknownOption ? " (an option this Claude does not know)" : "");

                return unknownOption ? ReplyExtraction.Unavailable : ReplyExtraction.Failed;
            }

            // A zero exit with no structured output is still Failed, not a verdict.
            var output = ReplyExtractorCommand.StructuredOutputOf(stdout.ToString());

            return output is null ? ReplyExtraction.Failed : new ReplyExtraction(output, null);
        }
        finally
        {
            try
            {
                Directory.Delete(cwd, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Nothing in it is needed past the process.
                _logger.LogInformation("The reply extractor's working folder could not be removed");
            }
        }
    }

    private static void Append(StringBuilder buffer, string? line)
    {
        if (line is null)
            return;

        // The handlers for stdout and stderr run on other threads, so each buffer is locked while
        // appended.
        lock (buffer)
        {
            // The grading is one line; anything past the cap is not ours to store.
            if (buffer.Length < MaxOutputChars)
                buffer.Append(line).Append('\n');
        }
    }

    private static void Kill(Process process)
    {
        // Kill throws when the process has already exited; that case and a denied kill are
        // ignored, since the result is the same.
        try { process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
}
