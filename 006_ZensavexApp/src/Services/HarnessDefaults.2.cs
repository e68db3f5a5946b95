using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Stored settings win; headline model is only the greenfield fallback.
/// </summary>
public static class HarnessDefaults
{
    private const string OneMSuffix = "[1m]";

    internal const string ApiDefaultEffort = "high";

    public static string ClaudeModel(ClaudeDefaultsInfo? settings, string processEnvModel)
        => ClaudeModel(settings, processEnvModel, AiModels.Catalog, AiModels.Headline);

    /// <summary>
    /// Testable core: catalog provider picks the fallback tier, and bare family
    /// ids resolve to a concrete headline row when that row is catalog-backed.
    /// </summary>
    internal static string ClaudeModel(
        ClaudeDefaultsInfo? settings,
        string processEnvModel,
        ClaudeModelCatalog catalog,
        IReadOnlyList<AiModelOption> headline)
    {
        // Precedence is settings env, then the process environment, then the settings model; the
        // first usable value wins even if it is not in the catalog.
        foreach (var raw in new[] { settings?.EnvModel, processEnvModel, settings?.Model })
        {
            var id = AiHarness.NormalizeModelId(raw);
            // Empty and the "default"/"inherit" tokens fall through to the next source instead of
            // pinning a model.
            if (id.Length == 0 || IsInherit(id))
                continue;
            return ResolveFamilyAlias(id, catalog, headline);
        }
        // Only the "foundry" provider falls back to sonnet; every other provider, including an
        // unset one, gets opus.
        var fallback = string.Equals(catalog.Provider, "foundry", StringComparison.Ordinal)
            ? "sonnet"
            : "opus";
        // If the family's latest row is not in the headline list, the first non-empty
        // headline-tier row is used, and an empty string when there is none.
        return HeadlineIdFor(fallback, oneM: false, catalog, headline)
               ?? headline.FirstOrDefault(r => r.Id.Length > 0 && r.Tier == AiModelTier.Headline)?.Id
               ?? string.Empty;
    }

    public static string ClaudeEffort(string? modelId, ClaudeDefaultsInfo? settings)
        => ClaudeEffort(modelId, settings, AiModels.Catalog);

    /// <summary>
    /// Per-model stored effort wins → global CLAUDE_CODE_EFFORT_LEVEL →
    /// catalog claudeCode.effortLevel for the concrete model row → pinned high.
    /// Bare family ids and [1m] variants share the concrete row's entry.
    /// </summary>
    internal static string ClaudeEffort(string? modelId, ClaudeDefaultsInfo? settings, ClaudeModelCatalog catalog)
    {
        var id = AiHarness.NormalizeModelId(modelId);
        var family = StripOneM(id);
        // A bare family such as "opus" maps to its concrete latest id, so per-model and catalog
        // lookups hit the same entry as the full id.
        var concrete = catalog.LatestPerFamily.TryGetValue(family, out var headlineId) ? headlineId : family;

        if (settings?.ModelEffortLevels is { } perModel)
        {
            // Lookup order is the exact id (with any [1m]), then the family, then the concrete id;
            // a stored value that fails validation is skipped, not returned.
            foreach (var key in new[] { id, family, concrete })
            {
                if (perModel.TryGetValue(key, out var raw) && ClaudeEffortId(raw) is { } stored)
                    return stored;
            }
        }

        if (ClaudeEffortId(settings?.EffortLevel) is { } global)
            return global;

        var entry = catalog.Models.FirstOrDefault(
            m => string.Equals(m.Id, concrete, StringComparison.Ordinal));
        // Unknown or invalid catalog efforts end at "high".
        return ClaudeEffortId(entry?.DefaultEffort) ?? ApiDefaultEffort;
    }

    // A configured Codex model wins; otherwise the first listed model of the
    // CLI surface by priority is the pre-pick suggestion.
    public static string CodexModel(string? configModel, CodexCliSurface surface)
    {
        var configured = AiHarness.NormalizeModelId(configModel);
        if (configured.Length > 0)
            return configured;

        return (surface ?? CodexCliSurface.Fallback).Models
                   .Where(m => m.Listed)
                   .OrderBy(m => m.Priority)
                   .Select(m => m.Slug)
                   .FirstOrDefault()
               ?? string.Empty;
    }

    public static string CodexEffort(string? modelId, string? configEffort, CodexCliSurface surface)
    {
        var configured = AiHarness.CodexEffortForId(configEffort).Id;
        // A configured effort the model does not support is dropped rather than passed to the CLI.
        if (configured.Length > 0 && CodexModels.Supports(surface, modelId, configured))
            return configured;

        var cliDefault = AiHarness.CodexEffortForId(
            (surface ?? CodexCliSurface.Fallback).Find(AiHarness.NormalizeModelId(modelId))?.DefaultEffort).Id;
        // An empty result means no effort is pre-selected.
        return cliDefault.Length > 0 && CodexModels.Supports(surface, modelId, cliDefault)
            ? cliDefault
            : string.Empty;
    }

    // OpenCode runs any configured provider/model.
    public static string OpenCodeModel(string? configModel) => AiHarness.NormalizeModelId(configModel);

    // Bare Anthropic family ids (opus/sonnet/…) from settings map onto the
    // concrete headline row when the catalog is live and that row appears in
    // the picker.
    private static string ResolveFamilyAlias(string id, ClaudeModelCatalog catalog, IReadOnlyList<AiModelOption> headline)
    {
        var family = StripOneM(id);
        var lower = family.ToLowerInvariant();
        if (!catalog.LatestPerFamily.ContainsKey(lower))
            return id;
        // The [1m] suffix is carried over only when the stripped id differs from the input, and
        // only if the headline list has that [1m] row.
        return HeadlineIdFor(lower, oneM: !ReferenceEquals(family, id), catalog, headline) ?? id;
    }

    private static string? HeadlineIdFor(
        string family,
        bool oneM,
        ClaudeModelCatalog catalog,
        IReadOnlyList<AiModelOption> headline)
    {
        if (!catalog.LatestPerFamily.TryGetValue(family, out var latest))
            return null;
        // A [1m] request with no [1m] headline row degrades to the plain latest id.
        if (oneM && headline.Any(r => string.Equals(r.Id, latest + OneMSuffix, StringComparison.Ordinal)))
            return latest + OneMSuffix;
        return headline.Any(r => string.Equals(r.Id, latest, StringComparison.Ordinal))
            ? latest
            : null;
    }

    private static string StripOneM(string id)
        => id.EndsWith(OneMSuffix, StringComparison.OrdinalIgnoreCase)
            ? id[..^OneMSuffix.Length]
            : id;

    /// <summary>Non-value tokens some installs write into settings.json.</summary>
    private static bool IsInherit(string id)
        => string.Equals(id, "default", StringComparison.OrdinalIgnoreCase)
           || string.Equals(id, "inherit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validated Claude CLI <c>--effort</c> id, or null when the stored string is
    /// empty or not in the picker taxonomy. Ids are lower-case and exact, but we
    /// accept <c>MAX</c> as user input and emit lower-case on the wire.
    /// </summary>
    private static string? ClaudeEffortId(string? level)
    {
        var token = level?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(token))
            return null;
        // Empty taxonomy ids are skipped so a blank entry never validates input.
        return AiHarness.Efforts.Any(e => e.Id.Length > 0 && string.Equals(e.Id, token, StringComparison.Ordinal))
            ? token
            : null;
    }
}
