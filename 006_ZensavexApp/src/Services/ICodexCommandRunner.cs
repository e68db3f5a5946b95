namespace Zensavex.App.Services;

internal interface ICodexCommandRunner
{
    /// <summary>
    /// Both a timeout and a cancellation token are taken; either can end the run.
    /// </summary>
    Task<CodexCommandResult> RunAsync(
        string codexPath,
        string augmentedPath,
        TimeSpan timeout,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        CancellationToken cancellationToken);
}

/// <summary>
/// Represents the captured result of a codex CLI invocation.
/// </summary>
internal readonly record struct CodexCommandResult(
    int ExitCode,
    string StdOut,
    string StdErr);
