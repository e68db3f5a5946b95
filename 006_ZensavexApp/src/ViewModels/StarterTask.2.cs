/*
 * A record pairing a short label with the prompt text sent as a new workspace's first task, plus a
 * fixed list of three such starters.
 */
namespace Zensavex.App.ViewModels;

/// <summary>One editable first task offered for a new workspace.</summary>
public sealed record StarterTask(string Label, string Prompt)
{
    /// <summary>
    /// Built once and shared by every read; entries are immutable records, so an edited prompt
    /// means a new copy.
    /// </summary>
    public static IReadOnlyList<StarterTask> FirstWorkspace { get; } =
    [
        new("Explain this codebase",
            "Explain this codebase: what it does, its main entry points and key modules, and what I should read first. Don't change any files."),
        new("Fix one small bug",
            "Find one small, low-risk bug or TODO in this codebase and fix it. Keep the change minimal and explain it in your final message."),
        new("Write agent instructions",
            "Create or update the instructions file for coding agents in this repository (CLAUDE.md for Claude Code, AGENTS.md for others): how to build, run and test it, the project layout and conventions. Keep it short.")
    ];
}
