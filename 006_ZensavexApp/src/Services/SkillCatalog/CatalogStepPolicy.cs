using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// What <see cref="CatalogInstallExecutor"/> is allowed to run, checked
/// again at execution time. The planner and the MCP parser build every step;
/// everything they produce passes through here once more.
/// </summary>
internal static class CatalogStepPolicy
{
    /// <summary>
    /// Returns why a step is refused, or null when it may run. Only the first two arguments pick
    /// the subcommand, so any other pair is refused.
    /// </summary>
    public static string? Refusal(CatalogCliStep step, bool throughWindowsShim)
    {
        var args = step.Arguments;
        if (args.Count < 2)
            return "Incomplete command.";
        var sub = args[0] + " " + args[1];

        var permitted = step.Harness switch
        {
            "claude" => sub is "plugin install" or "plugin uninstall" or "plugin marketplace"
                              or "mcp add" or "mcp remove",
            "codex" => sub is "plugin add" or "plugin remove" or "plugin marketplace"
                              or "mcp add" or "mcp remove",
            _ => false,
        };
        if (!permitted)
            return $"Zensavex doesn't run '{sub}' from the catalog.";

        // Stops a marketplace subcommand such as remove from getting past the "plugin marketplace"
        // prefix.
        if (sub == "plugin marketplace" && (args.Count < 3 || args[2] != "add"))
            return "Only adding a marketplace is allowed.";

        // A plugin's own commands are how a "plugin" turns into running code, so the
        // CLI's confirmation of them is never skipped.
        if (step.Harness == "claude" && args[0] == "plugin" && args.Any(a => a is "-y" or "--yes"))
            return "Zensavex never auto-accepts a plugin's command.";

        // Stops at Count - 1 so that i + 1 stays in range, and checks every scope flag, not only
        // the first.
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (args[i] is "--scope" or "-s" && args[i + 1] is "project" or "local"
                && string.IsNullOrWhiteSpace(step.WorkingDirectory))
                return "A project or local install must run inside the workspace.";
        }

        // On Windows the bare CLI is a .cmd shim and goes through cmd.exe: arguments
        // that cmd treats specially would execute text we never typed. Refuse those
        // here rather than hand the shim a quoting job it can't be trusted to do.
        if (throughWindowsShim && args.Any(a => a.IndexOfAny(ShimHazards) >= 0))
            return "This command can't be passed safely through the CLI's Windows launcher — run it in a terminal instead.";

        return null;
    }

    /// <summary>The characters cmd would interpret when reparsing a .cmd command line.</summary>
    private static readonly char[] ShimHazards = { '%', '^', '&', '|', '<', '>', '!', '"' };
}
