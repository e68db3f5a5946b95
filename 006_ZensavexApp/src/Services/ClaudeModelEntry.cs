namespace Zensavex.App.Services;

/// <summary>
/// One model as listed in the bundled catalogue, with its identity, its
/// 1M context-window capabilities and the providers it is available on.
/// </summary>
public sealed record ClaudeModelEntry(
    string Id,
    string Family,
    string DisplayName,
    bool NativeOneM,
    bool SupportsOneMBeta,
    bool SupportsOneMSuffix)
{
    /// <summary>Empty set used when no provider is known to serve the 1M window natively.</summary>
    private static readonly IReadOnlySet<string> NoProviders =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The providers on which the 1M context window is native. Empty for an
    /// entry with no such providers.
    /// </summary>
    public IReadOnlySet<string> NativeOneMOn { get; init; } = NoProviders;

    /// <summary>
    /// The model's identifier on each provider, or null when the catalogue
    /// carries no per-provider identifiers.
    /// </summary>
    public IReadOnlyDictionary<string, string>? ProviderIds { get; init; }

    /// <summary>The one-line descriptor of the model.</summary>
    public string? Slogan { get; init; }

    /// <summary>
    /// The reasoning effort a fresh row opens at.
    /// </summary>
    public string? DefaultEffort { get; init; }

    /// <summary>
    /// Whether the 1M choice is offered for this model at all: the model
    /// accepts the beta header, supports the suffix, and does not already
    /// have the million window natively.
    /// </summary>
    public bool OffersOneMVariant => OffersOneMVariantOn(provider: null, catalogueCarriesThirdPartyMap: false);

    /// <summary>
    /// Whether the 1M choice is offered on <paramref name="provider"/>. When the
    /// catalogue carries the per-provider map and the provider has a 1M rule,
    /// nativeness is taken from that map; otherwise from <see cref="NativeOneM"/>.
    /// </summary>
    public bool OffersOneMVariantOn(string? provider, bool catalogueCarriesThirdPartyMap)
    {
        // The per-provider map decides nativeness only when the catalogue carries it and the
        // provider has a 1M rule. A null provider, or one without a rule, falls back to the
        // catalogue-wide NativeOneM flag. The null-forgiving access holds because a provider that
        // passes HasThirdPartyOneMRule is used as a key here.
        bool native = catalogueCarriesThirdPartyMap && ClaudeApiProvider.HasThirdPartyOneMRule(provider)
            ? NativeOneMOn.Contains(provider!)
            : NativeOneM;
        // All three conditions must hold: a model that is native on this provider gets no extra 1M
        // choice, even when it supports both the beta header and the suffix. For example,
        // NativeOneM true with both supports true yields false.
        return SupportsOneMBeta && SupportsOneMSuffix && !native;
    }

    /// <summary>
    /// Whether this model is addressable on <paramref name="provider"/>. An
    /// entry without per-provider identifiers is available everywhere.
    /// </summary>
    public bool IsAvailableOn(string? provider) =>
        provider is null
        || ProviderIds is null
        || (ProviderIds.TryGetValue(provider, out var id) && id is not null);
}
