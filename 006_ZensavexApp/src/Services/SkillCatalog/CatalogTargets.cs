/*
 * Lists the install destinations offered for a catalog entry, chosen by its kind and then by its
 * install mode or harnesses. Claude machine options are repeated once per Claude profile passed
 * in. Workspace options appear only when a workspace path is given; they run in that path and use
 * the workspace's config directory. The install planner turns the chosen option into CLI steps,
 * and the step policy refuses project or local scope without a working directory, which is why
 * those options always carry the workspace path.
 */
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.SkillCatalog;

internal static class CatalogTargets
{
    /// <summary>
    /// Returns options in display order: machine options first, then workspace options. A null
    /// entry gives an empty list, and so does an entry kind or mode not handled below.
    /// </summary>
    public static IReadOnlyList<CatalogTargetOption> For(
        CatalogEntry entry,
        IReadOnlyList<CatalogClaudeTarget> claudeTargets,
        string? workspacePath,
        string? workspaceConfigDir = null)
    {
        if (entry is null)
            return Array.Empty<CatalogTargetOption>();

        var options = new List<CatalogTargetOption>();
        // With one profile the machine option reads "every project"; with two or more, each option
        // is labelled with its profile's Label.
        var hasManyClaudeTargets = claudeTargets.Count > 1;

        switch (entry.Kind)
        {
            // ---- Skills -------------------------------------------------
            case CatalogItemKind.Skill:
                // Copied skills need no profile, so they get two fixed machine folders under the
                // user profile, plus two workspace folders when a workspace is open.
                if (entry.InstallMode == CatalogInstallMode.CopySkill)
                {
                    options.Add(new CatalogTargetOption(
                        "skill:claude", "Claude — machine (~/.claude/skills)",
                        "claude", null, null, null, "Claude Code and OpenCode", null, ClaudePaths.SkillsRoot));
                    // The .agents folder is tied to the codex harness, and the Claude option above
                    // uses ClaudePaths.SkillsRoot rather than a path built here.
                    options.Add(new CatalogTargetOption(
                        "skill:agents", "Codex and OpenCode — machine (~/.agents/skills)",
                        "codex", null, null, null, "Codex and OpenCode", null, Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".agents", "skills")));

                    if (workspacePath is not null)
                    {
                        options.Add(new CatalogTargetOption(
                            "skill:ws-claude", "This workspace — Claude (.claude/skills)",
                            "claude", null, null, workspacePath,
                            "Claude Code and OpenCode in this workspace",
                            "Lands in the workspace's files — commit it to share it.",
                            Path.Combine(workspacePath, ".claude", "skills")));
                        options.Add(new CatalogTargetOption(
                            "skill:ws-agents", "This workspace — Codex (.agents/skills)",
                            "codex", null, null, workspacePath,
                            "Codex and OpenCode in this workspace",
                            "Lands in the workspace's files — commit it to share it.",
                            Path.Combine(workspacePath, ".agents", "skills")));
                    }
                    break;
                }
                // Skills that are neither copied nor Claude plugins get no options.
                if (entry.InstallMode != CatalogInstallMode.ClaudePlugin)
                    break;

                // The id embeds the config directory, so each profile gets a distinct id. An empty
                // claudeTargets list yields no machine option at all.
                foreach (var ct in claudeTargets)
                    options.Add(new CatalogTargetOption(
                        $"claude:user:{ct.ConfigDir}",
                        hasManyClaudeTargets ? $"Machine — Claude profile {ct.Label}" : "Machine — every project",
                        "claude", ConfigDir: ct.ConfigDir, Scope: "user", Description: "Claude Code"));

                // Project scope writes shared repository files, while local scope below stays
                // private to the user. Both run in the workspace.
                if (workspacePath is not null)
                    options.Add(new CatalogTargetOption(
                        "claude:project",
                        "This workspace — shared with the repository (committed)",
                        "claude", ConfigDir: workspaceConfigDir, Scope: "project", WorkingDirectory: workspacePath,
                        Description: "Claude Code, for everyone working on the repository",
                        Footnote: entry.Kind == CatalogItemKind.McpServer
                            ? "Adds the server to .mcp.json — commit it to share it."
                            : "Changes .claude/settings.json — commit it to share it."));

                if (workspacePath is not null)
                    options.Add(new CatalogTargetOption(
                        "claude:local", "This repository — only me",
                        "claude", ConfigDir: workspaceConfigDir, Scope: "local", WorkingDirectory: workspacePath,
                        Description: "Claude Code, for you, in this repository's workspaces"));
                break;

            // ---- Plugins ------------------------------------------------
            case CatalogItemKind.Plugin:
                // Claude takes precedence for plugins: the codex option is offered only when the
                // entry does not list claude.
                if (entry.Harnesses.Contains("claude"))
                {
                    foreach (var ct in claudeTargets)
                        options.Add(new CatalogTargetOption(
                            $"claude:user:{ct.ConfigDir}",
                            hasManyClaudeTargets ? $"Machine — Claude profile {ct.Label}" : "Machine — every project",
                            "claude", ConfigDir: ct.ConfigDir, Scope: "user", Description: "Claude Code"));
                    if (workspacePath is not null)
                        options.Add(new CatalogTargetOption(
                            "claude:project", "This workspace — shared with the repository (committed)",
                            "claude", ConfigDir: workspaceConfigDir, Scope: "project", WorkingDirectory: workspacePath,
                            Description: "Claude Code, for everyone working on the repository",
                            Footnote: "Changes .claude/settings.json — commit it to share it."));
                    if (workspacePath is not null)
                        options.Add(new CatalogTargetOption(
                            "claude:local", "This repository — only me",
                            "claude", ConfigDir: workspaceConfigDir, Scope: "local", WorkingDirectory: workspacePath,
                            Description: "Claude Code, for you, in this repository's workspaces"));
                }
                else if (entry.Harnesses.Contains("codex"))
                {
                    // Codex gets one machine-wide option with no scope, config directory or
                    // working directory.
                    options.Add(new CatalogTargetOption("codex:user", "Codex — every project", "codex", Description: "Codex"));
                }
                break;

            // ---- MCP servers -------------------------------------------
            case CatalogItemKind.McpServer:
                // Unlike plugins, MCP servers can be offered for both harnesses at once.
                if (entry.Harnesses.Contains("claude"))
                {
                    foreach (var ct in claudeTargets)
                        options.Add(new CatalogTargetOption(
                            $"claude:user:{ct.ConfigDir}",
                            hasManyClaudeTargets ? $"Machine — Claude profile {ct.Label}" : "Machine — every project",
                            "claude", ConfigDir: ct.ConfigDir, Scope: "user", Description: "Claude Code"));
                    if (workspacePath is not null)
                        options.Add(new CatalogTargetOption(
                            "claude:project", "This workspace — shared with the repository (committed)",
                            "claude", ConfigDir: workspaceConfigDir, Scope: "project", WorkingDirectory: workspacePath,
                            Description: "Claude Code, for everyone working on the repository",
                            Footnote: "Adds the server to .mcp.json — commit it to share it."));
                    if (workspacePath is not null)
                        options.Add(new CatalogTargetOption(
                            "claude:local", "This repository — only me",
                            "claude", ConfigDir: workspaceConfigDir, Scope: "local", WorkingDirectory: workspacePath,
                            Description: "Claude Code, for you, in this repository's workspaces"));
                }
                // Independent of the Claude branch above, so an entry listing both harnesses gets
                // Claude options followed by the codex option.
                if (entry.Kind == CatalogItemKind.McpServer && entry.Harnesses.Contains("codex"))
                {
                    options.Add(new CatalogTargetOption("codex:user", "Codex — every project", "codex", Description: "Codex"));
                }
                break;
        }
        return options;
    }
}
