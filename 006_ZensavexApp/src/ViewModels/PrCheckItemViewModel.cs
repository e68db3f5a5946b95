using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View-ready projection of one <see cref="PrCheck"/> for the expanded checks list under the list-row
/// CI badge. Exposes single-level paths for <c>PrListRow.axaml</c> to bind —
/// never the <see cref="PrCheck"/> item itself (styling-standard F-005-01, mirroring the row VMs).
/// Forge state→visual mapping is the issue's §5 table (ci-status.css equivalent; deviation D-1).
/// </summary>
public sealed class PrCheckItemViewModel
{
    /// <summary>Wraps a check.</summary>
    public PrCheckItemViewModel(PrCheck check) => Check = check;

    /// <summary>The underlying check item.</summary>
    public PrCheck Check { get; }

    /// <summary>Check name shown in the row.</summary>
    public string Name => Check.Name;

    /// <summary>Details link (null on runners without a details URL — the check renders without one).</summary>
    public string? Url => Check.Url;

    /// <summary>True when the check has a details link.</summary>
    public bool HasUrl => !string.IsNullOrWhiteSpace(Check.Url);

    /// <summary>The short per-check state word (§5 vocabulary) — what <c>PrListRow.axaml</c> binds, single level.</summary>
    public string StateBadge => PrChecksPresentation.StateWord(Check.State);

    /// <summary>Resource key for the state word's foreground brush:
    /// pass green, fail/error red, pending amber, anything else neutral.</summary>
    public string ColorKey => Check.State switch
    {
        PrCheckState.Success => "BadgeAddedBrush",
        PrCheckState.Failure or PrCheckState.Error => "BadgeRemovedBrush",
        PrCheckState.Pending => "BadgeModifiedBrush",
        _ => "BadgeNeutralBrush",
    };

    /// <summary>Free-text detail line of the check, passed through as is; HasDescription decides display.</summary>
    public string? Description => Check.Description;

    /// <summary>True when a non-blank description exists — the detail line renders only then.</summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Check.Description);
}
