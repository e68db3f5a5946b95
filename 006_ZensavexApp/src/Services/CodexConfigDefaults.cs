namespace Zensavex.App.Services;

// Written from its callers (HarnessDefaultHints, the setup analyzers): what Codex's own config
// (config.toml's model and model_reasoning_effort) pins; null where it pins nothing.
public sealed record CodexConfigDefaults(string? Model, string? Effort)
{
    /// <summary>The <c>model_provider</c> the config names (the setup analyzer's destination line), or null.</summary>
    public string? ModelProviderName { get; init; }
}
