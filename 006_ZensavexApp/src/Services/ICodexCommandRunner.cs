/*
 * Abstracts running codex with its path, an augmented path, timeout, arguments, working directory
 * and cancellation.
 */
namespace Zensavex.App.Services;

internal interface ICodexCommandRunner
{
    Task<CodexCommandResult> RunAsync(
        string codexPath,
        string augmentedPath,
        TimeSpan timeout,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        CancellationToken cancellationToken);
}
