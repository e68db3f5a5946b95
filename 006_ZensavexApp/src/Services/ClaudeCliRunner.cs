namespace Zensavex.App.Services;

/// <summary>
/// One fully-specified <c>claude</c> CLI invocation (pure data, testable).
/// </summary>
/// <param name="CliPath">The resolved <c>claude</c> executable.</param>
/// <param name="AugmentedPath">The PATH the CLI runs with.</param>
/// <param name="ClaudeConfigDir">The effective <c>CLAUDE_CONFIG_DIR</c>.</param>
/// <param name="WorkingDirectory">Where the CLI runs.</param>
/// <param name="Arguments">Full argv, each entry a discrete argument.</param>
internal sealed record ClaudeCliCall(
string CliPath,
string AugmentedPath,
string ClaudeConfigDir,
string WorkingDirectory,
IReadOnlyList<string> Arguments);

/// <summary>Outcome of one CLI run.</summary>
/// <param name="ExitCode">The process exit code.</param>
/// <param name="StdOut">Captured standard output.</param>
/// <param name="StdErr">Captured standard error.</param>
internal readonly record struct ClaudeCliResult(int ExitCode, string StdOut, string StdErr);
