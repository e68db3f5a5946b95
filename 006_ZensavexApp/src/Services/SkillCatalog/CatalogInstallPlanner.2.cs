/*
 * Turns a catalog entry and a chosen target into a CatalogInstallPlan: an ordered list of
 * CatalogCliStep commands for the claude or codex CLI, or an empty list with a reason when the
 * install is refused. Install picks the command from the install mode and the target's harness,
 * while Uninstall and UninstallMcp build the matching removal commands. Every step gets its
 * Display string from the same arguments it runs with, so what is shown matches what runs. Nothing
 * here executes a command; the methods only build values.
 */
using Zensavex.Application.Services.Settings;
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// The steps an install will run, before anything runs — the confirmation
/// sheet shows them and the executor runs them, so both come from here.
/// </summary>
internal static class CatalogInstallPlanner
{
	public static CatalogInstallPlan Install(CatalogEntry entry, CatalogTargetOption target, string? acceptCommandSha = null,
		bool marketplaceMissing = false)
	{
		// Bundled skills need no CLI command, so the plan has no steps and no refusal reason.
		if (entry.InstallMode == CatalogInstallMode.BundledSkill)
			return new CatalogInstallPlan(entry, target, Array.Empty<CatalogCliStep>());

		// The second pass of the two-pass run — pass one failed because the
		// anthropics/skills marketplace isn't registered, so add it and retry.
		if (marketplaceMissing && entry.InstallMode == CatalogInstallMode.ClaudePlugin && entry.PluginId is not null)
		{
			var add = new[] { "plugin", "marketplace", "add", "anthropics/skills" };
			// The retry leaves marketplaceMissing at its default of false, so this branch runs at
			// most once per call.
			var retry = Install(entry, target, acceptCommandSha);
			// The marketplace add step goes first and the retry's steps follow, for example the
			// add, then plugin install x --scope user --json; the with expression keeps the retry
			// plan's other values.
			var steps = new[] { new CatalogCliStep("claude", add, target.ConfigDir, null, Display("claude", add)) }
				.Concat(retry.Steps).ToArray();
			return retry with { Steps = steps };
		}

		// A plugin Zensavex manages is installed from Settings › Agents, not from here.
		if (entry.IsManagedByZensavex)
			return Blocked(entry, target, "Zensavex manages this plugin — use Settings › Agents.");

		switch (entry.InstallMode)
		{
			// Both Claude install modes go through the plugin command; an entry whose harness or
			// PluginId doesn't fit skips every case and reaches the refusal at the end.
			case CatalogInstallMode.ClaudeFiles when target.Harness == "claude" && entry.PluginId is not null:
			case CatalogInstallMode.ClaudePlugin when target.Harness == "claude" && entry.PluginId is not null:
			{
				var name = entry.PluginId;
				// A target without a scope installs under user, so plugin id x gives plugin
				// install x --scope user --json.
				var args = new List<string> { "plugin", "install", name!, "--scope", target.Scope ?? "user", "--json" };
				// The digest is added only when given, such as the SHA256 a ShownCommand reads
				// from an earlier --json result, so that reported command is accepted by its
				// digest.
				if (acceptCommandSha is not null) { args.Add("--accept-command"); args.Add(acceptCommandSha); }
				return Plan(entry, target, new CatalogCliStep("claude", args, target.ConfigDir, target.WorkingDirectory, Display("claude", args)));
			}

			case CatalogInstallMode.CodexPlugin when target.Harness == "codex" && entry.PluginId is { } codexName:
			{
				var args = new[] { "plugin", "add", codexName, "--json" };
				return Plan(entry, target, new CatalogCliStep("codex", args, null, null, Display("codex", args)));
			}

			case CatalogInstallMode.McpCommand:
			{
				var spec = McpInstallCommandParser.Parse(entry.McpCommandLine);
				if (spec is null)
					return Blocked(entry, target, "This server's install line isn't one Zensavex runs for you — add it from a terminal.");

				// Any harness other than codex gets Claude's arguments below, with the same user
				// default for scope.
				if (target.Harness == "codex")
				{
					var arguments = McpInstallCommandParser.CodexArguments(spec);
					if (arguments is null) return Blocked(entry, target, "Codex can't use this server's transport.");
					return Plan(entry, target, new CatalogCliStep("codex", arguments, null, null, Display("codex", arguments)));
				}

				var claude = McpInstallCommandParser.ClaudeArguments(spec, target.Scope ?? "user");
				return Plan(entry, target, new CatalogCliStep("claude", claude, target.ConfigDir, target.WorkingDirectory, Display("claude", claude)));
			}
		}

		return Blocked(entry, target, "This item can't be installed from the catalog.");
	}

	public static CatalogInstallPlan Uninstall(CatalogEntry entry, CatalogTargetOption target, bool keepData)
	{
		if (entry.IsManagedByZensavex)
			return Blocked(entry, target, "Zensavex manages this plugin — use Settings › Agents.");
		if (entry.PluginId is not { } name)
			return Blocked(entry, target, "Only plugins can be removed here.");

		if (target.Harness == "codex")
		{
			var args = new[] { "plugin", "remove", name, "--json" };
			return Plan(entry, target, new CatalogCliStep("codex", args, null, null, Display("codex", args)));
		}

		var removeArgs = new List<string> { "plugin", "uninstall", name, "--scope", target.Scope ?? "user", "--json" };
		// keepData only changes the Claude command; the codex removal above has no such flag.
		if (keepData)
			removeArgs.Add("--keep-data");
		return Plan(entry, target, new CatalogCliStep("claude", removeArgs, target.ConfigDir, target.WorkingDirectory, Display("claude", removeArgs)));
	}

	/// <summary>Remove one MCP server, from the harness that has it.</summary>
	public static CatalogCliStep UninstallMcp(CatalogInstallRecord record)
	{
		if (record.Harness == "codex")
		{
			var args = new[] { "mcp", "remove", record.Name };
			return new CatalogCliStep("codex", args, null, null, Display("codex", args));
		}

		// The scope the server was added under is given back, and a non-user
		// one runs in its directory.
		var scope = record.Scope ?? "user";
		var claudeArgs = new[] { "mcp", "remove", record.Name, "--scope", scope };
		// For example, scope project with TargetPath C:\repo runs inside C:\repo, while user scope
		// or an empty path runs with no working directory.
		var cwd = scope == "user" || string.IsNullOrEmpty(record.TargetPath) ? null : record.TargetPath;
		return new CatalogCliStep("claude", claudeArgs, record.ConfigDir, cwd, Display("claude", claudeArgs));
	}

	/// <summary>Add the official plugin marketplace.</summary>
	public static CatalogCliStep AddOfficialMarketplace(string? configDir)
	{
		var args = new[] { "plugin", "marketplace", "add", "anthropics/claude-plugins-official" };
		return new CatalogCliStep("claude", args, configDir, null, Display("claude", args));
	}

	private static CatalogInstallPlan Plan(CatalogEntry entry, CatalogTargetOption target, params CatalogCliStep[] steps)
		=> new(entry, target, steps);

	/// <summary>
	/// A refused plan has no steps, so there is nothing to run, and it carries the reason to show.
	/// </summary>
	private static CatalogInstallPlan Blocked(CatalogEntry entry, CatalogTargetOption target, string why)
		=> new(entry, target, Array.Empty<CatalogCliStep>(), why);

	/// <summary>
	/// Arguments containing whitespace, and empty ones, are wrapped in double quotes so each still
	/// reads as one argument: mcp, add, my server shows as claude mcp add "my server".
	/// </summary>
	internal static string Display(string cli, IEnumerable<string> args)
		=> cli + " " + string.Join(' ', args.Select(a => a.Any(char.IsWhiteSpace) || a.Length == 0 ? "\"" + a + "\"" : a));
}
