using System;

namespace Zensavex.App.Services;

// The AI-launch model picker's row shape, shared by both menu builders: the tabs-strip +
// menu and the terminal status-bar harness pod.

/// <summary>
/// One dropdown row — the headline models per harness plus one reveal-the-rest row
/// each (AIJ.4: the full per-harness model "Library" now lives in the catalogue
/// <b>models panel</b>, see <see cref="ClaudeModelCatalog"/> /
/// <see cref="CodexModelCatalog"/> / <see cref="OpenCodeModelCatalog"/> and the
/// curated <see cref="AiModels.AntigravityModels"/>; <see cref="AiModels.Rows"/>
/// un-collapses or filters those in place); plus the always-available "Default"
/// row and the model-less footer's "More…" modal picker.
///
/// Reveal rows are rows that un-collapse more of the same list — their handler returns
/// <see langword="false"/> so the menu stays open, and one CLICK per row (option in, menu out)
/// instead of two dropdowns per pick.
///
/// <para><see cref="Tier"/> drives the menu's section headers. When it is
/// <see cref="AiModelTier.SectionHeader"/> the row is a non-interactive guide with empty
/// <see cref="Id"/>/<see cref="DisplayName"/>; <see cref="IsHeader"/> is the renderer's switch.
/// <see cref="IsAction"/> marks cascade-opening rows: they activate and
/// close the menu like Custom rows, and <see cref="IsRevealed"/> is true for every
/// <see cref="AiModelTier.Action"/> and for the (hand-entry-only) <see cref="AiModelTier.More"/> rows.</para>
/// </summary>
public sealed record AiModelOption(
    string Id,
    string DisplayName,
    string Detail = "",
    AiModelTier Tier = AiModelTier.Headline)
{
    private readonly string? _chipLabel;

    /// <summary>True for a non-selectable section-label row.</summary>
    public bool IsHeader => Tier is AiModelTier.SectionHeader;

    /// <summary>True for a <see cref="AiModelTier.Action"/> row — the "See model" entry that opens
    /// its per-harness model cascade. It launches and closes the menu (it is not a persisted
    /// selection); <see cref="IsRevealed"/> is <see langword="true"/> for every action because no
    /// launch profile needs a "more" flag — the cascade is browse-and-pick, and the pick persists.</summary>
    public bool IsAction => Tier is AiModelTier.Action;

    /// <summary>Whether this row's option is "revealed" — it un-collapses more of the same
    /// list (launch dialog: the expand rows; cascade panel: browse-and-pick) rather than
    /// picking a row. <see cref="AiModelTier.Action"/>/<see cref="AiModelTier.More"/> rows
    /// always are.</summary>
    public bool IsRevealed => Tier is AiModelTier.Action or AiModelTier.More;

    /// <summary>
    /// The trigger-CHIP caption — a shorter caption when one is set (e.g. <c>opus (alias)</c>),
    /// otherwise the row's <see cref="DisplayName"/>.
    /// </summary>
    public string ChipLabel
    {
        // An explicitly set null caption also falls back to DisplayName.
        get => _chipLabel ?? DisplayName;
        init => _chipLabel = value;
    }

    // Record equality is id-based, which the menus rely on for selection-highlight comparisons.
    public bool Equals(AiModelOption? other) =>
        other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal);

    /// <summary>
    /// Hashing uses the same ordinal Id as Equals, so rows that are equal always land in the same
    /// hash bucket.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);
}
