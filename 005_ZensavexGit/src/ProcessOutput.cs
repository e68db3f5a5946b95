namespace Zensavex.Git;

/// <summary>
/// What one git run gave back: its exit code (negative when git never answered: it could not be
/// started, or it was stopped for taking too long), its standard output and its standard error.
/// </summary>
public sealed record ProcessOutput(int ExitCode, string StdOut, string StdErr);
