using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Enums;

namespace Zensavex.App.Services;

/// <summary>
/// Resolved prompt delivery for a launch: the delivery path, why it was chosen,
/// the prompt kind, the staged prompt files keyed by absolute path, and whether
/// the typed prompt is submitted after the agent launches.
/// </summary>
internal sealed record PromptArgumentPlan(
    PromptDelivery Delivery,
    string? Reason,
    string? Kind,
    IReadOnlyDictionary<string, string>? Files)
{
    /// <summary>
    /// Defaults to false, so a typed prompt is not submitted unless the plan sets it.
    /// </summary>
    public bool SubmitTypedPrompt { get; init; }
}

public sealed record HarnessDefaultHints(
    IReadOnlyDictionary<Guid, ClaudeDefaultsInfo> ClaudeSettingsByProfile,
    string ProcessEnvModel,
    CodexConfigDefaults? Codex,
    bool ClaudeModelAuto,
    bool ClaudeEffortAuto,
    bool CodexModelAuto,
    bool CodexEffortAuto)
{
    public ClaudeDefaultsInfo? ClaudeSettingsFor(Guid? profileId)
        => ClaudeSettingsByProfile.TryGetValue(profileId ?? ClaudeProfile.DefaultId, out var settings)
            ? settings
            : null;

    public string ClaudeModelFor(Guid? profileId)
        => HarnessDefaults.ClaudeModel(ClaudeSettingsFor(profileId), ProcessEnvModel);

    public string ClaudeEffortFor(string modelId, Guid? profileId)
        => HarnessDefaults.ClaudeEffort(modelId, ClaudeSettingsFor(profileId));

    public string CodexModelFor(CodexCliSurface surface)
        => HarnessDefaults.CodexModel(Codex?.Model, surface);

    /// <summary>True when no Antigravity model is configured, so agy picks its own (set by the loader when it knows).</summary>
    public bool AntigravityModelAuto { get; init; }

    /// <summary>True when no Antigravity effort is configured.</summary>
    public bool AntigravityEffortAuto { get; init; }

    /// <summary>
    /// The automatic Antigravity model and effort: empty ids, which leave both to agy's own settings
    /// (<see cref="AntigravityModels.AutoRow"/>); the form normalises them against the catalog.
    /// </summary>
    public (string Model, string Effort) AntigravityModelFor(AntigravityCatalog? catalog)
        => (AntigravityModels.AutoRow.Id, string.Empty);

    /// <summary>
    /// The Codex config effort is checked against this model, so changing the model can clear a
    /// configured effort.
    /// </summary>
    public string CodexEffortFor(string modelId, CodexCliSurface surface)
        => HarnessDefaults.CodexEffort(modelId, Codex?.Effort, surface);
}
