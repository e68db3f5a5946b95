using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Runs a local element for real: the theme's command, in its own working directory, through the shared
/// bounded process runner. This adapter owns only the mechanism; the timeout, cancellation, and the
/// phase/status mapping belong to the run service above it.
/// </summary>
internal sealed class LocalElementProcessRunner : ILocalElementRunner
{
    /// <summary>
    /// Argv[0] is the program and the rest are its arguments, passed as a list rather than one
    /// joined string. Output is capped at 1 &lt;&lt; 20 (1,048,576) characters, and containment is
    /// turned off for local elements.
    /// </summary>
    public async Task<LocalElementRunResult> RunAsync(LocalElementInvocation invocation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // An empty argv has no command to run, so it is rejected before any process is started.
        if (invocation.Argv.IsEmpty)
        {
            throw new ArgumentException("A local element needs the command it runs.", nameof(invocation));
        }
        var command = invocation.Argv[0];
        var args = new List<string>();
        args.AddRange(invocation.Argv.Skip(1));

        var run = await AgentCliRunner.RunAsync(
            new AgentCliInvocation(command, args, WorkingDirectory: invocation.WorkingDirectory, DisableContainment: true, StandardInput: invocation.StandardInput),
            invocation.Timeout,
            1 << 20,
            ct).ConfigureAwait(false);
        // Only the exit code and the two streams are passed up. What a nonzero code or a timeout
        // means is decided by the caller.
        return new LocalElementRunResult(run.ExitCode, run.StdOut, run.StdErr);
    }
}
