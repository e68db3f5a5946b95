/*
 * Builds terminal launch descriptors for an agent harness's sign-in or install step. SignIn
 * hard-codes the arguments for three kinds and otherwise uses the agent catalog. Install runs only
 * a command line that matches one of that kind's install hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>Terminal-launch descriptors for harness sign-in and set-up flows.</summary>
public static class AgentTerminalCommands
{
    public static ExternalTerminalCommand? SignIn(
        string kind, string? cliPath, string? claudeConfigDir)
    {
        // A supplied cliPath replaces only the program name; the sub-command words stay fixed.
        var args = kind switch
        {
            "claude" => new[] { cliPath ?? "claude", "auth", "login" },
            "codex" => new[] { cliPath ?? "codex", "login" },
            "opencode" => new[] { cliPath ?? "opencode", "auth", "login" },
            _ => null,
        };
        if (args is null)
        {
            // Other kinds fall back to the catalog entry, and claudeConfigDir is not passed on; a
            // kind found in neither place yields null.
            var catalog = AgentCatalog.Find(kind);
            return catalog is null ? null : SignIn(catalog, cliPath);
        }

        // CLAUDE_CONFIG_DIR is set only for claude, and only when a non-blank directory is given.
        var environment = kind == "claude" && !string.IsNullOrWhiteSpace(claudeConfigDir)
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["CLAUDE_CONFIG_DIR"] = claudeConfigDir,
            }
            : null;
        return ExternalTerminalCommand.Run(
            $"Sign in to {AgentInstallHints.ProductNameFor(kind)}", args, environment);
    }

    public static ExternalTerminalCommand? SignIn(CatalogAgent agent, string? cliPath)
    {
        ArgumentNullException.ThrowIfNull(agent);
        if (agent.SignIn.Count == 0)
        {
            return null;
        }
        var args = new List<string> { cliPath ?? agent.Executable };
        // The catalog's first sign-in word is skipped because position zero already holds cliPath
        // or the executable.
        args.AddRange(agent.SignIn.Skip(1));
        return ExternalTerminalCommand.Run($"Sign in to {agent.Name}", args);
    }

    public static ExternalTerminalCommand? Install(
        string kind, string? label, string? commandLine, bool isWindows)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return null;
        }
        // The text must equal a hint exactly, and so must the label when one is given; with no
        // match, no command is produced.
        var command = AgentInstallHints.CommandsFor(kind, isWindows)
            .FirstOrDefault(c => string.Equals(c.Text, commandLine, StringComparison.Ordinal)
                && (label is null || string.Equals(c.Label, label, StringComparison.Ordinal)));
        if (command is null)
        {
            return null;
        }
        // Only the CMD-labelled hint on Windows runs in cmd; every other match uses the default
        // shell.
        var useCmd = isWindows && command.Label == "CMD";
        return ExternalTerminalCommand.Line(
            $"Install {AgentInstallHints.ProductNameFor(kind)}",
            command.Text,
            useCmd ? ExternalTerminalShell.WindowsCmd : ExternalTerminalShell.Default);
    }
}
