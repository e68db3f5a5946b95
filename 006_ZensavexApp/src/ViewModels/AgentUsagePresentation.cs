namespace Zensavex.App.ViewModels;

/// <summary>
/// Pre-formatted display values for the agent-pill usage segments (the context-window meter,
/// the token line, the cost line, and the nested sub-session line). The segments are separate
/// pills the status bar composes, rather than one aggregate label. Pure data; no Avalonia
/// dependency. Each segment's fields are null and its visibility flag false when the provider
/// reported nothing, so the segment stays hidden.
/// </summary>
public sealed record AgentUsagePresentation(
    string? ContextText, string? ContextTooltip, double? ContextFraction, NavTone ContextTone,
    string? TokensText, string? TokensTooltip,
    string? CostText, string? CostTooltip,
    string? NestedLabel = null, string? NestedText = null, string? NestedTooltip = null)
{
    public bool HasContext => ContextText is not null;
    /// <summary>
    /// The meter shows only when a fraction exists, so context text can appear without a meter when
    /// the window size is unknown.
    /// </summary>
    public bool HasMeter => ContextFraction is not null;
    public bool HasTokens => TokensText is not null;
    public bool HasCost => CostText is not null;
    public bool HasTokensOrCost => HasTokens || HasCost;
    public bool HasNested => NestedText is not null;
    /// <summary>
    /// Drives whether the whole usage area renders; the meter alone never counts, since it implies
    /// nothing without context text.
    /// </summary>
    public bool HasAny => HasContext || HasTokensOrCost || HasNested;

    /// <summary>
    /// Shared all-hidden instance; every flag is false here.
    /// </summary>
    public static readonly AgentUsagePresentation Empty = new(
        null, null, null, NavTone.Muted, null, null, null, null);
}
