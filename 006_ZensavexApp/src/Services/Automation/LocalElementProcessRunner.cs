using System.Linq;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Runs a local element: the command and its arguments, in the user's environment, with the engine's
/// working directory -- unprompted, since the user chose this exact command. Output and exit code are
/// the whole contract; the engine reads the command's answer from them.
/// </summary>
internal sealed class LocalElementProcessRunner : ILocalElementRunner
{
    /// <inheritdoc />
    public async Task<LocalElementRunResult> RunAsync(LocalElementInvocation invocation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // Without a program there is nothing to run, so an empty command is refused before any
        // process starts.
        if (invocation.Argv.IsEmpty)
            throw new ArgumentException("A local element needs the command it runs.", nameof(invocation));

        // The first element is the program, the rest are passed to it unchanged as its arguments.
        var file = invocation.Argv[0];
        var args = new List<string>();
        args.AddRange(invocation.Argv.Skip(1));

        var cliInvocation = new AgentCliInvocation(
            File: file,
            Arguments: args,
            WorkingDirectory: invocation.WorkingDirectory,
            RedirectIo: true,
            StandardInput: invocation.StandardInput);

        // Output is capped at 1024 * 1024 characters, the same cap the whisper transcriber uses.
        var result = await AgentCliRunner.RunAsync(cliInvocation, invocation.Timeout, 1024 * 1024, ct)
            .ConfigureAwait(false);
        // Only exit code and the two streams go back; the engine reads the command's answer from
        // these alone.
        return new LocalElementRunResult(result.ExitCode, result.StdOut, result.StdErr);
    }
}
