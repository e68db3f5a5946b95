/*
 * Builds, without running anything, the CLI steps the catalog would use to install or remove an
 * entry for a chosen target. A plan is either runnable, with a list of steps and a null reason, or
 * blocked, with no steps and a reason for the user. A copy-skill entry gets neither steps nor a
 * reason. Arguments are built as separate strings, and Display turns the same list into the
 * one-line text used for confirmation, so what is shown matches what is built.
 */
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// Turns an entry + a chosen <see cref="CatalogTargetOption"/> into a
/// preview'd <see cref="CatalogInstallPlan"/>.
/// </summary>
internal static class CatalogInstallPlanner
{
    public static CatalogInstallPlan Install(
        CatalogEntry entry,
        CatalogTargetOption target,
        string? acceptCommandSha = null,
        bool marketplaceMissing = false)
    {
        // Copy-skill entries get an empty plan that is not blocked: no CLI step and no reason.
        if (entry.InstallMode == CatalogInstallMode.CopySkill)
            return new CatalogInstallPlan(entry, target, Array.Empty<CatalogCliStep>(), null);

        // A plugin whose marketplace isn't on this machine yet: the marketplace is
        // added as one step before the install.
        if (marketplaceMissing
            && entry.InstallMode == CatalogInstallMode.ClaudePluginOnly
            && entry.PluginId is not null)
        {
            var marketplaceAdd = new[] { "plugin", "marketplace", "add", "anthropics/skills" };
            // The recursive call passes marketplaceMissing as false, so it reaches the normal
            // branches exactly once. Its steps are placed after the marketplace add, which uses
            // the target's ConfigDir and no working directory.
            var install = Install(entry, target, acceptCommandSha, marketplaceMissing: false);
            return install with
            {
                Steps =
                [
                    new CatalogCliStep("claude",
                        marketplaceAdd,
                        target.ConfigDir,
                        null,
                        Display("claude", marketplaceAdd)),
                    .. install.Steps,
                ],
            };
        }

        if (entry.IsManagedByZensavex)
            return Blocked(entry, target, "Zensavex manages this plugin — use Settings › Agents.");

        // Any case that falls through ends at the generic refusal below the switch. This covers a
        // plugin mode on the wrong harness and a plugin entry with no PluginId.
        switch (entry.InstallMode)
        {
            // The when clause applies to both modes, so a Claude plugin aimed at a codex target
            // matches no case.
            case CatalogInstallMode.ClaudePluginOnly or CatalogInstallMode.ClaudePlugin when target.Harness == "claude":
                if (entry.PluginId is { } plugin)
                {
                    // Scope falls back to user. For example, plugin x with no scope gives "plugin
                    // install x --scope user --json".
                    var args = new List<string>
                        { "plugin", "install", plugin, "--scope", target.Scope ?? "user", "--json" };
                    // The accepted command hash is appended unchanged. Without it, no acceptance
                    // flag is sent at all.
                    if (acceptCommandSha is not null)
                    {
                        args.Add("--accept-command");
                        args.Add(acceptCommandSha);
                    }
                    return Plan(entry, target, new CatalogCliStep(
                        target.Harness!, args, target.ConfigDir, target.WorkingDirectory, Display(target.Harness!, args)));
                }
                break;

            // Codex steps carry no config directory and no working directory.
            case CatalogInstallMode.CodexPlugin when target.Harness == "codex":
                if (entry.PluginId is { } plugin2)
                {
                    var args = new[] { "plugin", "add", plugin2, "--json" };
                    return Plan(entry, target, new CatalogCliStep(
                        target.Harness!, args, null, null, Display(target.Harness!, args)));
                }
                break;

            // This case has no harness guard. A codex target gets codex arguments, and every other
            // target is built as a claude step.
            case CatalogInstallMode.McpServer:
                // The entry carries an install line (McpCommandLine); only what the parser accepts is run.
                {
                    var spec = McpInstallCommandParser.Parse(entry.McpCommandLine);
                    if (spec is null)
                        return Blocked(entry, target,
                            "This server's install line isn't one Zensavex runs for you — add it from a terminal.");

                    if (target.Harness == "codex")
                    {
                        var codexArgs = McpInstallCommandParser.CodexArguments(spec);
                        return codexArgs is null
                            ? Blocked(entry, target, "Codex can't use this server's transport.")
                            : Plan(entry, target, new CatalogCliStep(
                                target.Harness!, codexArgs, null, null, Display(target.Harness!, codexArgs)));
                    }

                    // Claude MCP arguments take the target's scope, defaulting to user, and keep
                    // the target's config and working directory.
                    var claudeArgs = McpInstallCommandParser.ClaudeArguments(spec, target.Scope ?? "user");
                    return Plan(entry, target, new CatalogCliStep(
                        "claude", claudeArgs, target.ConfigDir, target.WorkingDirectory, Display("claude", claudeArgs)));
                }
        }

        return Blocked(entry, target, "This item can't be installed from the catalog.");
    }

    /// <summary>
    /// Removal follows Install's plugin branches. Managed entries and entries without a PluginId
    /// are blocked, codex uses plugin remove, and every other harness gets a claude uninstall with
    /// the target's scope, defaulting to user.
    /// </summary>
    public static CatalogInstallPlan Uninstall(CatalogEntry entry, CatalogTargetOption target, bool keepData)
    {
        if (entry.IsManagedByZensavex)
            return Blocked(entry, target, "Zensavex manages this plugin — use Settings › Agents.");
        if (entry.PluginId is not { } plugin)
            return Blocked(entry, target, "Only plugins can be removed here.");

        if (target.Harness == "codex")
        {
            var args = new[] { "plugin", "remove", plugin, "--json" };
            return Plan(entry, target, new CatalogCliStep(
                target.Harness!, args, null, null, Display(target.Harness!, args)));
        }

        var argsList = new List<string>
            { "plugin", "uninstall", plugin, "--scope", target.Scope ?? "user", "--json" };
        // Only the claude branch honours keepData; the codex branch above ignores it.
        if (keepData) argsList.Add("--keep-data");
        return Plan(entry, target, new CatalogCliStep(
            "claude", argsList, target.ConfigDir, target.WorkingDirectory, Display("claude", argsList)));
    }

    /// <summary>
    /// Builds the removal step from what was recorded at install time, not from a target option,
    /// and returns a bare step rather than a plan.
    /// </summary>
    public static CatalogCliStep UninstallMcp(CatalogInstallRecord record)
    {
        if (record.Harness == "codex")
        {
            var args = new[] { "mcp", "remove", record.Name };
            return new CatalogCliStep(record.Harness, args, null, null, Display(record.Harness, args));
        }

        var scope = record.Scope ?? "user";
        var claudeArgs = new[] { "mcp", "remove", record.Name, "--scope", scope };
        // Only a non-user scope with a recorded path runs inside that path. For example, scope
        // project with TargetPath /repo runs in /repo, while user scope or an empty path gets no
        // working directory.
        var workingDirectory = scope == "user" || string.IsNullOrEmpty(record.TargetPath) ? null : record.TargetPath;
        return new CatalogCliStep("claude", claudeArgs, record.ConfigDir, workingDirectory, Display("claude", claudeArgs));
    }

    /// <summary>
    /// Returns a bare step that adds the marketplace under the given config directory, with no
    /// working directory.
    /// </summary>
    public static CatalogCliStep AddOfficialMarketplace(string configDir)
    {
        var args = new[] { "plugin", "marketplace", "add", "anthropics/claude-plugins-official" };
        return new CatalogCliStep("claude", args, configDir, null, Display("claude", args));
    }

    /// <summary>
    /// A plan is runnable when its reason is null. Blocked always pairs its reason with an empty
    /// step list.
    /// </summary>
    private static CatalogInstallPlan Plan(CatalogEntry entry, CatalogTargetOption target, params CatalogCliStep[] steps)
        => new(entry, target, steps, null);

    private static CatalogInstallPlan Blocked(CatalogEntry entry, CatalogTargetOption target, string why)
        => new(entry, target, Array.Empty<CatalogCliStep>(), why);

    /// <summary>
    /// The command as the user would type it, for the confirmation text.
    /// Arguments are quoted only when they'd otherwise split — and only here —
    /// so the string is for a human, never for a process.
    /// </summary>
    internal static string Display(string cli, IEnumerable<string> args)
        => cli + " " + string.Join(' ', args.Select(a =>
            a.Any(char.IsWhiteSpace) || a.Length == 0 ? "\"" + a + "\"" : a));
}
