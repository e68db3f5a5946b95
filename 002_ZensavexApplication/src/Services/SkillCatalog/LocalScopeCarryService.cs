using System.Text.Json;

namespace Zensavex.Application.Services.SkillCatalog;

/// <inheritdoc />
/// <remarks>
/// Local scope lives in <c>.claude/settings.local.json</c> of each checkout. What carries it into
/// a new workspace is the main checkout's <c>.worktreeinclude</c> listing that file; this service
/// reads and writes that listing, never the settings file itself.
/// </remarks>
public sealed class LocalScopeCarryService(IMainCheckoutResolver mainCheckout) : ILocalScopeCarryService
{
    /// <summary>The local settings file, as a <c>.worktreeinclude</c> pattern.</summary>
    internal const string LocalSettingsPattern = ".claude/settings.local.json";

    public async Task<LocalCarryStatus> GetStatusAsync(
        Guid repositoryId,
        string worktreePath,
        bool sharedByClaude,
        CancellationToken cancellationToken = default)
    {
        var main = await mainCheckout.ResolveAsync(repositoryId, cancellationToken);
        // Certain only when the resolver says so and also gives a path.
        var certain = main is { Confidence: MainCheckoutConfidence.Certain, Path: not null };
        var carried = main.Path is { } root && IsListed(root);
        // Plugins are only looked at when the file is carried; carried being true means main.Path
        // is not null.
        var enabledPlugins = carried && HasEnabledPlugins(Path.Combine(main.Path!, ".claude", "settings.local.json"));
        // When Claude already shares local scope, it reaches the workspace whatever the listing
        // says, and the enabled-plugins warning does not apply.
        return new LocalCarryStatus(
            LocalReaches: sharedByClaude || carried,
            CarriedByEnabledPlugins: !sharedByClaude && enabledPlugins,
            MainCheckoutPath: main.Path,
            MainCheckoutCertain: certain);
    }

    public async Task<string?> CarryLocalSettingsAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var root = await mainCheckout.ResolveMainCheckoutPathAsync(repositoryId, cancellationToken);
        if (root is null || !Directory.Exists(root))
        {
            return "Zensavex couldn't find this repository's main checkout.";
        }

        var include = Path.Combine(root, WorktreeCarryoverService.IncludeFileName);
        try
        {
            var existing = File.Exists(include) ? await File.ReadAllTextAsync(include, cancellationToken) : null;
            var edit = WorktreeIncludeEditor.Plan(existing, LocalSettingsPattern);
            // Written only when the plan changes the content, so an include file that already
            // lists the pattern is left untouched.
            if (!string.Equals(edit.NewContent, existing, StringComparison.Ordinal))
            {
                await File.WriteAllTextAsync(include, edit.NewContent, cancellationToken);
            }

            // Null means success; otherwise the returned text is the message to show.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    private static bool IsListed(string root)
    {
        var include = Path.Combine(root, WorktreeCarryoverService.IncludeFileName);
        try
        {
            return File.Exists(include)
                && WorktreeIncludeEditor.Plan(File.ReadAllText(include), LocalSettingsPattern).AlreadyCovered;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An include file that cannot be read counts as not listing the pattern.
            return false;
        }
    }

    private static bool HasEnabledPlugins(string settingsFile)
    {
        try
        {
            if (!File.Exists(settingsFile)) return false;
            using var document = JsonDocument.Parse(File.ReadAllBytes(settingsFile));
            // True only for a non-empty enabledPlugins object; malformed JSON counts as none.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("enabledPlugins", out var plugins)
                && plugins.ValueKind == JsonValueKind.Object
                && plugins.EnumerateObject().Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }
}
