using Zensavex.Application.Services;

namespace Zensavex.App.Services;

// Written from its callers (AgentTerminalCommands, AgentSignInStatus, the settings and onboarding
// agent rows that hand it to ITerminalLauncher).

/// <summary>
/// A command to run in the platform's own terminal: either an argument list (<see cref="Run"/>,
/// never string-built into a command line) or one command line typed into a shell
/// (<see cref="Line"/>, for install hints).
/// </summary>
public sealed record ExternalTerminalCommand(
    string Title,
    IReadOnlyList<string>? Arguments,
    string? CommandLine,
    IReadOnlyDictionary<string, string>? Environment,
    ExternalTerminalShell Shell)
{
    public static ExternalTerminalCommand Run(
        string title, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string>? environment = null)
        => new(title, arguments, null, environment, ExternalTerminalShell.Default);

    public static ExternalTerminalCommand Line(
        string title, string commandLine, ExternalTerminalShell shell = ExternalTerminalShell.Default)
        => new(title, null, commandLine, null, shell);
}
