namespace Zensavex.App.Services;

/// <summary>
/// One row of the model picker. Rows are equal when their ids are.
/// </summary>
public sealed record AiModelOption(string Id, string DisplayName, string Detail = "", AiModelTier Tier = AiModelTier.Headline)
{
    /// <summary>
    /// Null means no label was set, so the chip falls back to the display name.
    /// </summary>
    private readonly string? _chipLabel;

    public bool IsHeader => Tier == AiModelTier.SectionHeader;

    public bool IsAction => Tier == AiModelTier.Action;

    public bool IsRevealed => Tier is AiModelTier.More or AiModelTier.Alias;

    /// <summary>
    /// The short label shown on the chip; defaults to the display name.
    /// </summary>
    public string ChipLabel
    {
        get => _chipLabel ?? DisplayName;
        init => _chipLabel = value;
    }

    /// <summary>
    /// Only the id counts, so two rows with different names but one id are equal; hashing matches.
    /// </summary>
    public bool Equals(AiModelOption? other)
        => other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);
}
