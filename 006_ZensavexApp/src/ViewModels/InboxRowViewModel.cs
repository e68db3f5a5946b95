using System;
using System.Collections.Generic;
using Zensavex.Application.Dto;
using Avalonia.Media;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Observable wrapper over an inbox item with stable identity across
/// refreshes, so selection and the right pane survive a poll that changes
/// only badge or status-dot state.
/// </summary>
public sealed partial class InboxRowViewModel : ObservableObject
{
    // ── Projected from the DTO, fixed for an item's lifetime ───────────────────

    public required InboxRowKind Kind { get; init; }
    /// <summary>
    /// Unspecified makes a row non-triageable. Task hides the repository prefix in the meta line,
    /// and any category other than Ai or Pr is labelled "Issue".
    /// </summary>
    public required InboxCategory Category { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so readers need no null check.
    /// </summary>
    public string Url { get; init; } = string.Empty;
    public required System.DateTime EventAt { get; init; }
    public required System.DateTime DiscoveredAt { get; init; }
    /// <summary>
    /// This is the first key for the brand glyph. HarnessKind is consulted only when this yields
    /// none.
    /// </summary>
    public required string Source { get; init; }
    public string Context { get; init; } = string.Empty;

    /// <summary>Repository name for the meta line prefix.</summary>
    public string RepositoryName { get; init; } = string.Empty;

    /// <summary>Provider-native id.</summary>
    public string ExternalId { get; init; } = string.Empty;

    // ── Action target, owned here, never read back off the bell's view-model ───

    /// <summary>
    /// The agent row's key; it stands in for <see cref="EntityId"/> in
    /// <see cref="StableKey"/> when the entity id is empty.
    /// </summary>
    public string AgentKey { get; init; } = string.Empty;

    /// <summary>Workspace-relative task path for bell Activate routing.</summary>
    public string ActivatePath { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// The entity this row's own work belongs to; <see cref="Guid.Empty"/>
    /// when the row has none.
    /// </summary>
    public System.Guid EntityId {
        // When this is Guid.Empty, StableKey falls back to AgentKey and IsRestorable is false. Two
        // entity-less rows with the same AgentKey therefore share one key.
        get; init;
    }

    /// <summary>
    /// The entity a continuation row nests under.
    /// </summary>
    public System.Guid ParentEntityId {
        get; init;
    }

    // ── Row semantics ──────────────────────────────────────────────────────────

    public bool IsPinned { get; init; }

    /// <summary>
    /// The synthetic parent of a child issue this host cannot open. Its own
    /// Context carries the named reason and there is no action to take, so the
    /// hover triage row does not apply to it.
    /// </summary>
    public bool IsPlaceholder { get; init; }

    /// <summary>
    /// Archiving changes identity for agent rows. A live agent row is keyed by AgentKey, but an
    /// archived one is keyed by its entity id when it has one. Archiving also removes the row from
    /// triage and pin, though trigger rows are likewise excluded from Archive here.
    /// </summary>
    public bool IsArchived { get; init; }

    /// <summary>
    /// A PR row whose lifecycle is already closed — <see cref="InboxRowKind.Merged"/>
    /// or <see cref="InboxRowKind.Closed"/>.
    /// </summary>
    public bool IsFinishedPr { get; init; }

    public bool IsSnoozed { get; init; }
    /// <summary>
    /// When this is null, UnsnoozeTooltip drops the wake time and reads only "Back to Inbox now".
    /// </summary>
    public System.DateTime? SnoozedUntil { get; init; }

    /// <summary>Agents only.</summary>
    public string? AgentTabKey { get; init; }

    // ── Agent-event driver data (never visual-state copy) ────────────────────────

    /// <summary>
    /// The harness implementation kind; the brand icon falls back to it when
    /// the source has no brand.
    /// </summary>
    public string? HarnessKind { get; init; }

    /// <summary>
    /// Delivery id on a webhook-trigger primary row. Null for ordinary
    /// check/agent rows.
    /// </summary>
    public string? TriggerDeliveryId { get; init; }

    /// <summary>
    /// Trigger run id on a persisted webhook-run primary row.
    /// </summary>
    public string? TriggerRunId { get; init; }

    /// <summary>Images shown in the row's carousel.</summary>
    public IReadOnlyList<TaskImageItem>? Images {
        get;
        init;
    }

    /// <summary>
    /// Non-null on a pull-request row: how the pull request is launched.
    /// </summary>
    public InboxPrLaunchKind? PrKind { get; init; }

    /// <summary>
    /// Null and empty both count as absent for HasRefLabel.
    /// </summary>
    public string? RefLabel { get; init; }

    public string? RefPrefix { get; init; }

    // ── Identity-column signal fields (design 94 §8.2) ──────────────────────────

    public string? MetaMono { get; init; }
    /// <summary>
    /// The tone below is read alongside this reason. HasMetaReason treats null and empty alike, so
    /// the reason only shows when it has text.
    /// </summary>
    public string? MetaReason { get; init; }
    public NavTone MetaReasonTone { get; init; }
    public string? AuthorInitial { get; init; }
    public string? AuthorName { get; init; }
    /// <summary>
    /// Zero and one both leave the event badge hidden.
    /// </summary>
    public int EventCount { get; init; }

    // ── Observable state ───────────────────────────────────────────────────────

    [ObservableProperty]
    private bool isUnread;

    /// <summary>Nesting depth of the row.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExpand), nameof(HiddenChildrenLabel))]
    private int depth;

    // ── Host wiring (UI concerns the factory supplies) ───────────────────────────

    public required string TimeLabel { get; init; }
    public required System.DateTime NewSince { get; init; }

    /// <summary>
    /// Builds the row's detail view-model. A factory rather than a constructed
    /// value so invoking it, not wrapping a row, is what constructs a
    /// subscribing view-model.
    /// </summary>
    public required System.Func<InboxRowViewModel, InboxDetailViewModel> DetailFactory { get; init; }

    /// <summary>
    /// The kind's tone, kind label and tile glyph, read from
    /// <see cref="InboxRowPresentation.For"/>.
    /// </summary>
    public InboxRowPresentation Presentation => _presentation ??= InboxRowPresentation.For(Kind);
    /// <summary>
    /// Caching is sound because Kind is init-only. Tone, TileIcon and KindLabel all read this one
    /// instance instead of running the switch again.
    /// </summary>
    private InboxRowPresentation? _presentation;

    /// <summary>
    /// These three are not observable. They never raise change notifications, which holds only
    /// because Kind cannot change after init.
    /// </summary>
    public NavTone Tone => Presentation.Tone;
    public LucideIconKind TileIcon => Presentation.TileIcon;
    public string KindLabel => Presentation.KindLabel;

    /// <summary>
    /// Constructed on first access and cached for the row's lifetime.
    /// </summary>
    public InboxDetailViewModel Detail => _detail ??= DetailFactory(this);
    /// <summary>
    /// Built on first access only, so wrapping a row never constructs the subscribing detail
    /// view-model. After that the same instance is returned for the row's lifetime, and
    /// DetailFactory runs at most once per row. Facts reads through this, so touching Facts also
    /// builds the detail.
    /// </summary>
    private InboxDetailViewModel? _detail;

    /// <summary>
    /// The badge needs at least two events, so a count of 1 shows no badge even though
    /// EventCountLabel still reads "1 event".
    /// </summary>
    public bool HasEventBadge => EventCount > 1;

    /// <summary>
    /// The singular form is used only at exactly one. For example, 1 gives "1 event", while 0 gives
    /// "0 events" and 3 gives "3 events".
    /// </summary>
    public string EventCountLabel =>
        $"{EventCount} {(EventCount == 1 ? "event" : "events")}";

    /// <summary>
    /// Both IsNullOrEmpty tests below use the same rule: null and empty both mean the part is
    /// hidden.
    /// </summary>
    public bool HasRefLabel => !string.IsNullOrEmpty(RefLabel);

    public bool HasMetaMono => !string.IsNullOrEmpty(MetaMono);

    /// <summary>
    /// Whether the middle dot after <see cref="MetaMono"/> shows: only on
    /// check-failure and agent-error rows that show the repository prefix.
    /// </summary>
    public bool ShowsMetaMonoSeparator => Kind is InboxRowKind.CheckFailed
        or InboxRowKind.PostMergeCheckFailed or InboxRowKind.AgentFailed && HasMetaMono && ShowsRepositoryInMeta;

    public bool HasMetaReason => !string.IsNullOrEmpty(MetaReason);

    /// <summary>
    /// The author is gated on the name alone, not on AuthorInitial.
    /// </summary>
    public bool HasAuthor => !string.IsNullOrEmpty(AuthorName);

    /// <summary>
    /// The meta line's <c>owner/repo#number</c> prefix, shared by the work status
    /// rows. A task row omits it.
    /// </summary>
    public bool ShowsRepositoryInMeta =>
        Category != InboxCategory.Task && !string.IsNullOrEmpty(RepositoryName);

    /// <summary>True when this row carries images for the carousel.</summary>
    public bool HasImages => Images is { Count: > 0 };

    /// <summary>
    /// The source's brand glyph, falling back to the harness kind's.
    /// </summary>
    public Geometry? BrandIcon =>
        ProviderIcons.BrandFor(Source) ?? HarnessIcons.BrandFor(HarnessKind);

    /// <summary>
    /// This re-runs both brand lookups on each read, because BrandIcon itself is not cached. It is
    /// true only when neither Source nor HarnessKind yields a glyph.
    /// </summary>
    public bool HasNoBrandIcon => BrandIcon is null;

    /// <summary>
    /// Webhook-trigger rows are also Ai, so they count as agent rows here. The archive tooltips
    /// test IsTriggerRow before IsAgentRow so that trigger rows get their own wording.
    /// </summary>
    public bool IsAgentRow => Category == InboxCategory.Ai;

    /// <summary>
    /// Whether the row can be snoozed or pinned: any categorised row that is
    /// neither a placeholder nor archived.
    /// </summary>
    public bool IsTriageable =>
        Category is not InboxCategory.Unspecified && !IsPlaceholder && !IsArchived;

    /// <summary>
    /// Whether the triage column shows Archive: triageable rows, trigger rows,
    /// and finished or failed agent rows.
    /// </summary>
    public bool IsDismissable =>
        !IsPlaceholder
        && !IsArchived
        && (IsTriageable || IsTriggerRow || Kind is InboxRowKind.AgentFinished
            or InboxRowKind.AgentFailed);

    /// <summary>A webhook-trigger row: first-party terminal mute and inbox-only dismiss.</summary>
    public bool IsTriggerRow => TriggerDeliveryId is not null;

    /// <summary>
    /// The hover Archive button's tooltip.
    /// </summary>
    public string ArchiveRowTooltip => IsTriggerRow
        ? "Remove from Inbox"
        : IsAgentRow ? AgentArchiveTooltip
        : "Remove from Inbox · Hides current activity. New activity will bring it back.";

    // Shared by both archive tooltips for agent rows.
    private const string AgentArchiveTooltip = "Move to Archive";

    /// <summary>
    /// <see cref="ArchiveRowTooltip"/>'s sibling for the card's Archive button.
    /// </summary>
    public string ArchiveHeaderTooltip => IsTriggerRow ? "Remove from Inbox"
        : IsAgentRow ? AgentArchiveTooltip
        : "Archive";

    /// <summary>
    /// Offers the pin triage button. A snoozed row is excluded, so only
    /// Unsnooze remains to act.
    /// </summary>
    public bool ShowPinAction => IsTriageable && !IsPinned && !IsSnoozed;

    /// <summary>
    /// Offers the unpin triage button — see <see cref="ShowPinAction"/> for the
    /// snoozed exclusion.
    /// </summary>
    public bool ShowUnpinAction => IsTriageable && IsPinned && !IsSnoozed;

    /// <summary>
    /// Offers the hover triage row's snooze button on triageable rows that are
    /// not snoozed.
    /// </summary>
    public bool ShowSnoozeRowAction => IsTriageable && !IsSnoozed;

    /// <summary>
    /// The snoozed rows' hover tooltip, naming the wake time before confirming
    /// the action.
    /// </summary>
    public string UnsnoozeTooltip => SnoozedUntil is { } until
        ? $"Snoozed until {InboxFormat.UntilLong(until)} · Back to Inbox now"
        : "Back to Inbox now";

    /// <summary>
    /// Whether an archived row can be restored: not an agent row, not a
    /// finished PR, not a closed task, and tied to an entity.
    /// </summary>
    public bool IsRestorable => IsArchived && !IsAgentRow && !IsFinishedPr
        && EntityId != Guid.Empty && Kind is not InboxRowKind.TaskClosed;

    /// <summary>
    /// The stable identity a caller holds this row by: the entity id, or the
    /// agent key for live agent rows and rows without an entity.
    /// </summary>
    public string StableKey => IsAgentRow && !IsArchived
        ? AgentKey
        : EntityId == Guid.Empty ? AgentKey : EntityId.ToString("N");

    /// <summary>
    /// The expand-and-collapse caret is present only on a nested row
    /// (depth one or more) that owns child rows.
    /// </summary>
    public bool CanExpand => ChildCount > 0 && Depth >= 1;

    /// <summary>
    /// Number of child rows under this row.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExpand), nameof(HiddenChildrenLabel))]
    private int childCount;

    /// <summary>
    /// The bare count beside the collapsed caret ("+27"), gated by the same
    /// predicate as the caret, so it can never appear bare.
    /// </summary>
    public string HiddenChildrenLabel =>
        CanExpand && !IsExpanded ? $"+{ChildCount}" : string.Empty;

    /// <summary>
    /// The caret glyph: pointing down when expanded, right when collapsed.
    /// </summary>
    public string ExpandGlyph => IsExpanded ? "▾" : "▸";

    /// <summary>
    /// Whether the row's children are shown. Collapsed by default.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandGlyph), nameof(HiddenChildrenLabel))]
    private bool isExpanded;

    /// <summary>
    /// Whether the row shows the pinned section header.
    /// </summary>
    [ObservableProperty]
    private bool showsPinnedHeader;

    /// <summary>
    /// Whether the row shows the divider between pinned and unpinned rows.
    /// </summary>
    [ObservableProperty]
    private bool showsPinnedDivider;

    /// <summary>
    /// The entity's type label, from <see cref="Category"/>.
    /// </summary>
    public string EntityTypeLabel => Category switch
    {
        InboxCategory.Ai => IsTriggerRow ? "Webhook run" : "Agent workspace",
        InboxCategory.Pr => "Pull request",
        _ => "Issue",
    };

    /// <summary>
    /// The detail pane's fact rows; empty unless the detail is a task's.
    /// </summary>
    public IReadOnlyList<InboxFact> Facts => Detail is TaskDetailViewModel task
        ? task.Facts
        : System.Array.Empty<InboxFact>();
}
