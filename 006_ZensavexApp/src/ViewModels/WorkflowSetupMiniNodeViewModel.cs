using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One node in a <see cref="WorkflowSetupTemplateCardViewModel"/>'s mini shape — the trigger, then each stage in order.
/// <see cref="IsTrigger"/> distinguishes the service badge at the head from the stage chips after it, and
/// <see cref="IsAwaited"/> marks the stage the chain is waiting on.
/// </summary>
public sealed class WorkflowSetupMiniNodeViewModel
{
    /// <summary>
    /// Whether a chip is the trigger comes only from a non-null trigger, so stage chips must be
    /// passed null.
    /// </summary>
    public WorkflowSetupMiniNodeViewModel(string accentKey, LucideIconKind icon, WorkflowTriggerService? trigger, bool isAwaited, bool isFirst)
    {
        AccentKey = accentKey;
        Icon = icon;
        Trigger = trigger;
        IsAwaited = isAwaited;
        IsFirst = isFirst;
    }

    /// <summary>The resource key of the brush driving the chip's border tint and its waiting ring.</summary>
    public string AccentKey { get; }

    /// <summary>
    /// The stage's glyph, or the service's glyph on the trigger chip.
    /// </summary>
    public LucideIconKind Icon { get; }

    /// <summary>The trigger's service, set only on the trigger chip; doubles as <see cref="IsTrigger"/>'s test.</summary>
    public WorkflowTriggerService? Trigger { get; }

    /// <summary>Whether this chip is the trigger end of the chain (the service badge) rather than one of its stages.</summary>
    public bool IsTrigger => Trigger is not null;

    /// <summary>Whether this chip is a workflow stage rather than the service badge — the inverse of <see cref="IsTrigger"/>.</summary>
    public bool IsStage => Trigger is null;

    /// <summary>Whether the chip has a trigger service and that service has a glyph.</summary>
    public bool TriggerHasGlyph => Trigger is not null && Trigger.HasGlyph;

    /// <summary>Whether the chip has a trigger service and that service has an icon.</summary>
    public bool TriggerHasIcon => Trigger is not null && Trigger.HasIcon;

    /// <summary>
    /// Marks the stage the chain is waiting on; the accent brush also draws its waiting ring.
    /// </summary>
    public bool IsAwaited { get; }

    /// <summary>
    /// Whether this chip is the first one in the chain.
    /// </summary>
    public bool IsFirst { get; }

    /// <summary>The inverse of <see cref="IsFirst"/>: whether a connector line leads into this chip.</summary>
    public bool HasLine => !IsFirst;
}
