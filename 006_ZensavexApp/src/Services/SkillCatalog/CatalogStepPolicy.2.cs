using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// What a catalog step is allowed to be before Zensavex runs it. The shared executor
/// owns the moving parts; these checks belong to the catalog, which decided which
/// commands there are to run in the first place.
/// </summary>
internal static class CatalogStepPolicy
{
	// Characters cmd.exe treats as syntax rather than argument content.
	private static readonly char[] ShimHazards = { '%', '^', '&', '|', '<', '>', '!', '"' };

	/// <summary>Why a step isn't allowed, or null.</summary>
	public static string? Refusal(CatalogCliStep step, bool throughWindowsShim)
	{
		var args = step.Arguments;
		// Both the verb and its sub-verb are needed before the allow-list can be checked.
		if (args.Count < 2) return "Incomplete command.";

		var verb = args[0] + " " + args[1];
		var allowed = step.Harness switch
		{
			"claude" => verb is "plugin install" or "plugin uninstall" or "plugin marketplace" or "mcp add" or "mcp remove",
			"codex" => verb is "plugin add" or "plugin remove" or "plugin marketplace" or "mcp add" or "mcp remove",
			_ => false,
		};
		if (!allowed) return $"Zensavex doesn't run '{verb}' from the catalog.";

		// Marketplace steps are narrowed to "add"; any other sub-command is refused.
		if (verb == "plugin marketplace" && (args.Count < 3 || args[2] != "add"))
			return "Only adding a marketplace is allowed.";

		// Checked by value anywhere in the arguments, so a flag in any position is caught.
		if (step.Harness == "claude" && args[0] == "plugin" && args.Any(a => a == "-y" || a == "--yes"))
			return "Zensavex never auto-accepts a plugin's command.";

		// Stops one short of the end so args[i + 1] stays in range; a trailing --scope with no
		// value is not checked here.
		for (var i = 0; i < args.Count - 1; i++)
		{
			// A project or local scope with no working directory would resolve against whatever
			// directory the process happens to be in.
			if ((args[i] == "--scope" || args[i] == "-s") && args[i + 1] is "project" or "local"
				&& string.IsNullOrWhiteSpace(step.WorkingDirectory))
			{
				return "A project or local install must run inside the workspace.";
			}
		}

		// The claude/codex launcher may be a .cmd shim. Cmd interprets
		// metacharacters even inside arguments; these come from the public
		// registry and cannot be made to survive that without mangling them.
		if (throughWindowsShim && args.Any(a => a.IndexOfAny(ShimHazards) >= 0))
			return "This command can't be passed safely through the CLI's Windows launcher — run it in a terminal instead.";

		return null;
	}
}
