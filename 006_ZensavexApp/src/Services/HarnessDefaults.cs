using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Creation-time defaults for the harness launch controls (PRD §6.9.4): each
/// value is derived from the harness's own readable config at the moment a
/// launch is composed. The profile record stays opinion-free — nothing here
/// is persisted onto <c>AiProfile</c>. Every function is pure (inputs in,
/// immutable default out) and never throws, mirroring the transcript
/// readers' lenient posture (§5.7): any unreadable or malformed input
/// degrades to the static defaults.
/// </summary>
/// <remarks>
/// The adoption direction is configured command line → controls, read by
/// <see cref="HarnessCommandParser"/>: a user who wants a specific model
/// writes it into the command line (the documented, tested escape hatch),
/// and the controls reflect it next to their recorded profile. The direction
/// is one-way; the command line is never rewritten to track the controls.
/// </remarks>
public static class HarnessDefaults
{
    /// <summary>
    /// The <c>claude --effort</c> level used when neither the profile's
    /// settings nor the model catalog name a known level.
    /// </summary>
    internal const string ApiDefaultEffort = "high";

    /// <summary>
    /// The 1M-context marker is matched case-insensitively when stripped, but the id built from it
    /// always uses this exact casing.
    /// </summary>
    private const string OneMSuffix = "[1m]";

    /// <summary>
    /// The opening Claude model (PRD §6.9.4): <c>env.ANTHROPIC_MODEL</c> of
    /// the profile's <c>settings.json</c>, then the process environment's
    /// <c>ANTHROPIC_MODEL</c>, then the recorded <c>model</c>, then the
    /// preferred latest family model (<c>opus</c>, or <c>sonnet</c> on a
    /// Foundry landing) that advertises a headline id, then the first
    /// headline catalog id. A configured family alias resolves to its latest
    /// concrete model, keeping the 1M context when the alias asks for it and
    /// the headline list advertises it; any other configured id passes
    /// through. <c>default</c>/<c>inherit</c> are skipped as unset.
    /// </summary>
    /// <param name="settings">The Claude root's <c>settings.json</c> read, or null.</param>
    /// <param name="processEnvModel">
    /// Value of <c>ANTHROPIC_MODEL</c> in the zensavex process environment, or
    /// null/empty. The profile root's own top-level <c>env</c> key is the
    /// launch-specific source closest to "the configured launch command
    /// line", so the process environment must not outrank it.
    /// </param>
    public static string ClaudeModel(ClaudeDefaultsInfo? settings, string? processEnvModel) =>
        ClaudeModel(settings, processEnvModel, AiModels.Catalog, AiModels.Headline);

    internal static string ClaudeModel(
        ClaudeDefaultsInfo? settings, string? processEnvModel,
        ClaudeModelCatalog catalog, IReadOnlyList<AiModelOption> headline)
    {
        // The order here is the precedence: the profile's env model, then the process environment,
        // then the recorded model. The first normalised value that is non-empty and not
        // default/inherit wins.
        foreach (string? configured in new[] { settings?.EnvModel, processEnvModel, settings?.Model })
        {
            var id = AiHarness.NormalizeModelId(configured);
            if (id.Length > 0 && !IsInherit(id))
                return ResolveFamilyAlias(id, catalog, headline);
        }
        // Profile root has no pin anywhere: the preferred family's latest
        // headline model, then the topmost headline catalog model.
        string preferred = string.Equals(catalog.Provider, "foundry", StringComparison.Ordinal)
            ? "sonnet" : "opus";
        return HeadlineIdFor(preferred, oneM: false, catalog, headline)
            ?? headline
                .Where(r => r.Id.Length > 0 && r.Tier == AiModelTier.Headline)
                .Select(r => r.Id).FirstOrDefault()
            ?? string.Empty;
    }

    /// <summary>
    /// A configured family alias (optionally carrying the <c>[1m]</c> suffix)
    /// resolves to its family's latest headline id, keeping the 1M context
    /// when the suffix was given and the headline list advertises it. An id
    /// that names no known family passes through untransformed.
    /// </summary>
    private static string ResolveFamilyAlias(
        string id, ClaudeModelCatalog catalog, IReadOnlyList<AiModelOption> headline)
    {
        string stripped = StripOneM(id);
        // Family keys are compared lower-case, while an id that matches no family is returned with
        // its original casing.
        string family = stripped.ToLowerInvariant();
        if (!catalog.LatestPerFamily.ContainsKey(family))
            return id;
        // The 1M flag comes from the length change; for example "opus[1m]" strips to "opus" and
        // asks for the 1M variant.
        return HeadlineIdFor(family, oneM: stripped.Length != id.Length, catalog, headline)
            ?? id;
    }

    private static string? HeadlineIdFor(
        string family, bool oneM, ClaudeModelCatalog catalog, IReadOnlyList<AiModelOption> headline)
    {
        if (!catalog.LatestPerFamily.TryGetValue(family, out var latest))
            return null;
        // The 1M variant is used only when the headline list advertises it; otherwise this falls
        // back to the plain latest id, or null when that is absent too.
        if (oneM && headline.Any(r => string.Equals(r.Id, latest + OneMSuffix, StringComparison.Ordinal)))
            return latest + OneMSuffix;
        return headline.Any(r => string.Equals(r.Id, latest, StringComparison.Ordinal)) ? latest : null;
    }

    private static string StripOneM(string id) =>
        id.EndsWith(OneMSuffix, StringComparison.OrdinalIgnoreCase)
            ? id[..^OneMSuffix.Length]
            : id;

    /// <summary>
    /// The opening Claude effort (PRD §6.9.4): the launching model's
    /// <c>effortLevel</c> in the profile root's own <c>modelOverrides</c>
    /// (read by <see cref="ClaudeSettingsReader"/>), then the top-level
    /// <c>effortLevel</c>, then the model's catalog DefaultEffort, then the
    /// <see cref="ApiDefaultEffort"/> fallback — always a known effort
    /// level; an unknown value drops to the next source. The overrides key is
    /// the exact launching model (so a configured <c>[1m]</c> model keeps its
    /// separate entry), then the model without its <c>[1m]</c> suffix, then
    /// the catalog's latest concrete id for that family from
    /// <paramref name="catalog"/>.
    /// </summary>
    public static string ClaudeEffort(string? modelId, ClaudeDefaultsInfo? settings) =>
        ClaudeEffort(modelId, settings, AiModels.Catalog);

    internal static string ClaudeEffort(string? modelId, ClaudeDefaultsInfo? settings, ClaudeModelCatalog catalog) =>
        ClaudeEffort(modelId, settings, catalog, out _);

    /// <summary>
    /// Same as <see cref="ClaudeEffort(string?, ClaudeDefaultsInfo?)"/>, and
    /// yields which source produced it — "profile" or "model default" — or
    /// <c>null</c> when the <see cref="ApiDefaultEffort"/> fallback applies.
    /// Drives the Settings inspector's per-model effort table (§6.9.4).
    /// </summary>
    internal static string ClaudeEffort(
        string? modelId, ClaudeDefaultsInfo? settings,
        ClaudeModelCatalog catalog, out string? source)
    {
        source = "profile";
        var requested = AiHarness.NormalizeModelId(modelId);
        string family = StripOneM(requested);
        // When the family has no catalog entry, the stripped id itself stands in as the concrete
        // id.
        string concrete = catalog.LatestPerFamily.TryGetValue(family, out var latest)
            ? latest : family;
        var levels = settings?.ModelEffortLevels;
        if (levels != null)
            foreach (string key in new[] { requested, family, concrete })
                if (levels.TryGetValue(key, out var configured)
                    && ClaudeEffortId(configured) is { } pinned)
                    return pinned;
        // A top-level level still counts as the profile source, because source was already set to
        // that value at the start.
        if (ClaudeEffortId(settings?.EffortLevel) is { } top)
            return top;
        var catalogEntry = catalog.Models.FirstOrDefault(m => string.Equals(m.Id, concrete, StringComparison.Ordinal));
        if (ClaudeEffortId(catalogEntry?.DefaultEffort) is { } modelDefault)
        {
            source = "model default";
            return modelDefault;
        }
        // Null marks the fixed fallback, so callers can tell it apart from a configured level or a
        // catalog default.
        source = null;
        return ApiDefaultEffort;
    }

    /// <summary>
    /// The menu selection for new Codex chats (PRD §6.9.4): the
    /// user-level <c>~/.codex/config.toml</c> <c>model</c> key when it names a
    /// model, otherwise the first listed model of <paramref name="surface"/>
    /// by priority.
    /// </summary>
    public static string CodexModel(string? configModel, CodexCliSurface surface)
    {
        var configured = AiHarness.NormalizeModelId(configModel);
        // A null surface falls back to the bundled surface; among listed models the lowest
        // priority value wins.
        return configured.Length > 0
            ? configured
            : (surface ?? CodexCliSurface.Fallback).Models
                .Where(m => m.Listed)
                .OrderBy(m => m.Priority)
                .Select(m => m.Slug)
                .FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// The effort for new Codex chats (PRD §6.9.4): a supported configured
    /// <c>model_reasoning_effort</c> wins, otherwise the selected model's
    /// bundled catalog default effort when the picked model supports it,
    /// otherwise Codex's own unset behaviour.
    /// </summary>
    public static string CodexEffort(string? modelId, string? configEffort, CodexCliSurface surface)
    {
        string configured = AiHarness.CodexEffortForId(configEffort).Id;
        // A configured effort the model does not support is ignored, not passed on to the launch.
        if (configured.Length > 0 && CodexModels.Supports(surface, modelId, configured))
            return configured;
        string catalogDefault = AiHarness.CodexEffortForId(
            (surface ?? CodexCliSurface.Fallback).Find(AiHarness.NormalizeModelId(modelId))?.DefaultEffort).Id;
        // Empty means no effort is chosen, so Codex's own behaviour applies.
        return catalogDefault.Length > 0 && CodexModels.Supports(surface, modelId, catalogDefault)
            ? catalogDefault : "";
    }

    /// <summary>
    /// The Settings inspector's OpenCode model readout: the configured
    /// <c>model</c> key, or empty when none is configured. OpenCode owns all
    /// built-in authentication and defaults; this mirrors, without copying or
    /// rewriting, merely what the user's own opencode config already names.
    /// </summary>
    public static string OpenCodeModel(string? configModel) =>
        AiHarness.NormalizeModelId(configModel);

    /// <summary>
    /// The menu selection for new Antigravity chats (PRD §6.10.1): the model
    /// name in its preferences, resolved through the exact DisplayName
    /// contract to menu values; unconfigured (or unreadable) preferences and
    /// any name missing from the catalog yield empty, deferring to the CLI's
    /// own default.
    /// </summary>
    public static (string Model, string Effort) AntigravityModel(
        string? settingsModel, AntigravityCatalog? catalog)
    {
        var name = settingsModel?.Trim();
        if (name is not { Length: > 0 } || catalog == null)
            return (string.Empty, string.Empty);
        // The display name must match exactly and with case; only surrounding whitespace on the
        // setting is trimmed first.
        var entry = catalog.Entries.FirstOrDefault(e =>
            string.Equals(e.DisplayName, name, StringComparison.Ordinal));
        return entry == null ? (string.Empty, string.Empty) : (entry.FamilyId, entry.Level);
    }

    private static bool IsInherit(string id) =>
        string.Equals(id, "default", StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, "inherit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A known catalog level (whose id is non-empty — the picker's default
    /// marker and any unknown token are not), or null.
    /// </summary>
    private static string? ClaudeEffortId(string? level)
    {
        string token = level?.Trim().ToLowerInvariant() ?? string.Empty;
        // An empty id marks the picker's default entry, so it never counts as a known level.
        return token.Length == 0 || !AiHarness.Efforts.Any(e => e.Id.Length > 0
            && string.Equals(e.Id, token, StringComparison.Ordinal))
            ? null : token;
    }
}
