/*
 * Records for one local process invocation's inputs and timeout, and its exit code and captured
 * output.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record LocalElementInvocation(
    ImmutableArray<string> Argv,
    string WorkingDirectory,
    string? StandardInput,
    TimeSpan Timeout)
{
    /// <summary>
    /// Argv is set from the positional parameter through RunCollections.OrEmpty; a with-expression
    /// that assigns Argv skips that call.
    /// </summary>
    public ImmutableArray<string> Argv { get; init; } = RunCollections.OrEmpty(Argv);
}

public sealed record LocalElementRunResult(
    int ExitCode,
    string StandardOutput,
    string StandardError);
