/*
 * Lists where a catalog entry can be installed, given the current Claude profiles and an optional
 * workspace, as CatalogTargetOption values whose id, harness, config directory, scope and working
 * directory feed the install planner. The entry's kind, install mode and harnesses select a single
 * case, since a switch runs only its first match, and an entry that matches none gets an empty
 * list.
 */
using Zensavex.Application.Services.Settings;
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// What is possible for a catalog entry on one machine and workspace.
/// Not persisted — Zensavex re-derives it every time.
/// </summary>
internal static class CatalogTargets
{
	public static IReadOnlyList<CatalogTargetOption> For(CatalogEntry entry,
		IReadOnlyList<CatalogClaudeTarget> claudeTargets, string? workspacePath, string? workspaceConfigDir = null)
	{
		// A null entry yields no options rather than an exception.
		if (entry is null) return Array.Empty<CatalogTargetOption>();
		var options = new List<CatalogTargetOption>();
		// With more than one Claude profile each machine option is labelled by its profile; with
		// one, the label is generic.
		var multipleProfiles = claudeTargets.Count > 1;

		switch (entry.Kind)
		{
			case CatalogItemKind.Skill when entry.InstallMode == CatalogInstallMode.BundledSkill:
				options.Add(new CatalogTargetOption("skill:claude", "Claude — machine (~/.claude/skills)", "claude", null, null, null,
					"Claude Code and OpenCode", null, ClaudePaths.SkillsRoot));
				options.Add(new CatalogTargetOption("skill:agents", "Codex and OpenCode — machine (~/.agents/skills)", "codex", null, null, null,
					"Codex and OpenCode",
					null, System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".agents", "skills")));
				// Workspace folders are offered only when a workspace is open, so a bundled skill
				// gets two options without one and four with one.
				if (workspacePath is not null)
				{
					options.Add(new CatalogTargetOption("skill:ws-claude", "This workspace — Claude (.claude/skills)", "claude", null, null, workspacePath,
						"Claude Code and OpenCode in this workspace", "Lands in the workspace's files — commit it to share it.",
						System.IO.Path.Combine(workspacePath, ".claude", "skills")));
					options.Add(new CatalogTargetOption("skill:ws-agents", "This workspace — Codex (.agents/skills)", "codex", null, null, workspacePath,
						"Codex and OpenCode in this workspace", "Lands in the workspace's files — commit it to share it.",
						System.IO.Path.Combine(workspacePath, ".agents", "skills")));
				}
				break;

			case CatalogItemKind.Skill when entry.InstallMode == CatalogInstallMode.ClaudePlugin:
			case CatalogItemKind.Plugin when entry.Harnesses.Contains("claude"):
			case CatalogItemKind.McpServer when entry.Harnesses.Contains("claude"):
				// One user-scoped option per Claude profile, its id kept distinct by the config
				// directory; with no profiles, none is added.
				foreach (var target in claudeTargets)
				{
					options.Add(new CatalogTargetOption(
						"claude:user:" + target.ConfigDir,
						multipleProfiles ? $"Machine — Claude profile {target.Label}" : "Machine — every project",
						"claude", target.ConfigDir, "user", null,
						"Claude Code"));
				}
				if (workspacePath is not null)
				{
					// Project and local options run in workspacePath, the working directory that a
					// project or local scope install needs before it is allowed.
					options.Add(new CatalogTargetOption("claude:project", "This workspace — shared with the repository (committed)",
						"claude", workspaceConfigDir, "project", workspacePath, "Claude Code, for everyone working on the repository",
						entry.Kind == CatalogItemKind.McpServer
							? "Adds the server to .mcp.json — commit it to share it."
							: "Changes .claude/settings.json — commit it to share it."));
					options.Add(new CatalogTargetOption("claude:local", "This repository — only me",
						"claude", workspaceConfigDir, "local", workspacePath, "Claude Code, for you, in this repository's workspaces"));
				}
				// The codex-only case below is never reached by an entry that also lists claude,
				// so an MCP server for both harnesses gets its codex option here; a plugin for
				// both gets none.
				if (entry.Kind == CatalogItemKind.McpServer && entry.Harnesses.Contains("codex"))
					options.Add(new CatalogTargetOption("codex:user", "Codex — every project", "codex", null, null, null, "Codex"));
				break;

			// Only entries without claude among their harnesses arrive here, each getting the
			// single codex option.
			case CatalogItemKind.Plugin when entry.Harnesses.Contains("codex"):
			case CatalogItemKind.McpServer when entry.Harnesses.Contains("codex"):
				options.Add(new CatalogTargetOption("codex:user", "Codex — every project", "codex", null, null, null, "Codex"));
				break;
		}

		return options;
	}
}
