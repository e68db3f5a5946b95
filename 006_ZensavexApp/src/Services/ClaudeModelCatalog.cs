namespace Zensavex.App.Services;

/// <summary>
/// The bundled model catalogue: the launcher's directory of Claude models.
/// </summary>
/// <param name="Models">Every text-generation model in the catalogue.</param>
/// <param name="LatestPerFamily">The newest model of each family.</param>
public sealed record ClaudeModelCatalog(
    IReadOnlyList<ClaudeModelEntry> Models,
    IReadOnlyDictionary<string, string> LatestPerFamily)
{
    /// <summary>
    /// Whether the loaded catalogue carries per-provider native 1M entries.
    /// </summary>
    public bool CarriesThirdPartyNativeOneM { get; init; }

    /// <summary>
    /// The third-party provider the rules were resolved for, or null for a
    /// first-party endpoint.
    /// </summary>
    public string? Provider { get; init; }
}
