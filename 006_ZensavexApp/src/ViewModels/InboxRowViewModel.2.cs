using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One feed row: an agent workspace, a task, an issue, or a pull request. The rail discriminator chip identifies the
/// polymorphic kind, while repository identity lives on the right-side eyebrow and monospace context.
/// </summary>
/// <remarks>
/// The display strings are carried directly rather than projected from one backing type, because a feed row
/// is a composed summary of several signals rather than a mirror of any one DTO.
///
/// The detail is a view model with actions, while this remains a DTO-style row record. The detail is created from
/// <see cref="DetailFactory"/> the first time it is asked for and kept for the row's lifetime.
/// </remarks>
public sealed partial class InboxRowViewModel : ObservableObject
{
    private const string AgentArchiveTooltip = "Move to Archive";

    private InboxRowPresentation? _presentation;

    public required InboxRowKind Kind { get; init; }
    public required InboxCategory Category { get; init; }
    public required string Title { get; init; }

    /// <summary>The event's own timestamp, for ordering. Never the poll time.</summary>
    public required DateTime EventAt { get; init; }

    /// <summary>When Zensavex first discovered this row, for bounding unseen "NEW" work without confusing it with GitHub activity time.</summary>
    public required DateTime DiscoveredAt { get; init; }
    public required string Source { get; init; }
    /// <summary>The Zensavex entity the row acts on, or <see cref="Guid.Empty"/> when the source has none.</summary>
    public Guid EntityId { get; init; }

    /// <summary>The parent task when this row is a child placeholder, otherwise <see cref="Guid.Empty"/>.</summary>
    public Guid ParentEntityId { get; init; }
    public string Url { get; init; } = string.Empty;
    public required string TimeLabel { get; init; }
    public required DateTime NewSince { get; init; }
    public bool IsPinned { get; init; }
    public bool IsPlaceholder { get; init; }
    public bool IsArchived { get; init; }

    /// <summary>True for closed/merged PR rows, which cannot be restored from the archive.</summary>
    public bool IsFinishedPr { get; init; }
    public bool IsSnoozed { get; init; }

    /// <summary>When an active snooze for this row expires, otherwise null.</summary>
    public DateTime? SnoozedUntil { get; init; }
    public string? HarnessKind { get; init; }

    /// <summary>Pasted screenshots for task and child rows.</summary>
    public IReadOnlyList<TaskImageItem>? Images { get; init; }

    /// <summary>Distinguishes a closed PR from a merged PR for banner copy. Null for other row kinds.</summary>
    public InboxPrLaunchKind? PrKind { get; init; }

    /// <summary>Reference label before the number (`#193`, `ENG-1023`).</summary>
    public string? RefPrefix { get; init; }
    public string? RefLabel { get; init; }

    /// <summary>Mono-styled line under the title: branches, counts, changed paths.</summary>
    public string? MetaMono { get; init; }

    /// <summary>Lowercase signal-tinted line: moved-since summaries, comment-preview attribution.</summary>
    public string? MetaReason { get; init; }
    public NavTone MetaReasonTone { get; init; }
    public string? AuthorInitial { get; init; }

    /// <summary>Author login, or empty when unknown.</summary>
    public string? AuthorName { get; init; }

    /// <summary>How many events this row stands for: >1 renders a warm badge.</summary>
    public int EventCount { get; init; }
    public bool HasEventBadge => EventCount > 1;
    /// <summary>
    /// Pluralised only for exactly one, so zero reads "0 events" and one reads "1 event".
    /// </summary>
    public string EventCountLabel => $"{EventCount} event{(EventCount == 1 ? "" : "s")}";
    public string RepositoryName { get; init; } = string.Empty;
    public bool HasRefLabel => !string.IsNullOrEmpty(RefLabel);
    public bool HasMetaMono => !string.IsNullOrEmpty(MetaMono);

    /// <summary>The repo-name middot only appears for agent and failed-agent rows. TASK and ISSUE mono lines can
    /// be "metric only" or an upstream ref, so prefixing the repo would read as a stray separator.</summary>
    public bool ShowsMetaMonoSeparator =>
        Kind is InboxRowKind.AgentWaiting or InboxRowKind.AgentFinished or InboxRowKind.AgentFailed
        && HasMetaMono
        && ShowsRepositoryInMeta;

    public bool HasMetaReason => !string.IsNullOrEmpty(MetaReason);
    public bool HasAuthor => !string.IsNullOrEmpty(AuthorName);

    /// <summary>
    /// Whether to render the repo-name prefix in the mono meta line. Task rows lead their meta line with the chip,
    /// the harness or workflow, and live metrics, so they never get a repo prefix.
    /// </summary>
    public bool ShowsRepositoryInMeta => Category != InboxCategory.Task && !string.IsNullOrEmpty(RepositoryName);

    public bool HasImages => Images is { Count: > 0 };

    /// <summary>Vector provider/harness mark; null when the source and harness are unknown.</summary>
    public Geometry? BrandIcon =>
        ProviderIcons.BrandFor(Source) ?? HarnessIcons.BrandFor(HarnessKind);

    /// <summary>No brand in the row's corner; the template hides the plate instead of showing a dark empty disk.</summary>
    public bool HasNoBrandIcon => BrandIcon is null;

    /// <summary>
    /// True when triage verbs apply: the row belongs to a category, is not archived, and is not a child placeholder,
    /// which exists only to frame its subtree, so sorting it would mean dragging the whole tree along.
    /// </summary>
    public bool IsTriageable => Category != InboxCategory.None && !IsPlaceholder && !IsArchived;

    /// <summary>Whether GitHub activity is handled for PRs and issues or an agent is handled for workspace rows.</summary>
    public bool IsDismissable => !IsPlaceholder && !IsArchived
        && (Category != InboxCategory.None || Kind is InboxRowKind.AgentFinished or InboxRowKind.AgentFailed);

    public string ArchiveRowTooltip => IsAgentRow
        ? AgentArchiveTooltip
        : "Remove from Inbox · Hides current activity. New activity will bring it back.";

    /// <summary>
    /// Agent rows use the same archive wording in both the row and header tooltips; other rows
    /// differ between the two.
    /// </summary>
    public string ArchiveHeaderTooltip => IsAgentRow
        ? AgentArchiveTooltip
        : "Archive";

    /// <summary>Whether the persisted Task Inbox archive can restore this row.</summary>
    public bool IsRestorable => IsArchived && !IsAgentRow && EntityId != Guid.Empty
        && Kind != InboxRowKind.TaskClosed
        && !IsFinishedPr;

    /// <summary>
    /// Pin and unpin are hidden while snoozed, so a snoozed row only offers the unsnooze path.
    /// </summary>
    public bool ShowPinAction => IsTriageable && !IsPinned && !IsSnoozed;

    public bool ShowUnpinAction => IsTriageable && IsPinned && !IsSnoozed;

    public bool ShowSnoozeRowAction => IsTriageable && !IsSnoozed;

    /// <summary>
    /// Uses the expiry in the tooltip only when a snooze end is known; otherwise it offers the
    /// plain return action.
    /// </summary>
    public string UnsnoozeTooltip => SnoozedUntil is { } until
        ? $"Snoozed until {InboxFormat.UntilLong(until)} · Back to Inbox now"
        : "Back to Inbox now";

    /// <summary>
    /// The key a client retains this row by across refreshes: the agent key for live agent rows, otherwise the
    /// entity id, falling back to the agent key where there is none.
    /// </summary>
    public string StableKey => IsAgentRow && !IsArchived
        ? AgentKey
        : EntityId != Guid.Empty ? EntityId.ToString("N") : AgentKey;

    [ObservableProperty]
    private bool isUnread;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExpand), nameof(HiddenChildrenLabel))]
    private int depth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExpand), nameof(HiddenChildrenLabel))]
    private int childCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandGlyph), nameof(HiddenChildrenLabel))]
    private bool isExpanded;

    /// <summary>Whether the Shortlisted-section label renders directly above this row. Set by the list, not given:
    /// it is a property of the *neighbour* pair, and storing it here is what lets the row template render it
    /// declaratively instead of each row's code-behind poking a sibling row's <c>Margin</c>.</summary>
    [ObservableProperty]
    private bool showsPinnedHeader;

    /// <summary>Whether a light seam renders between this shortlisted row and the one after it. Set alongside
    /// <see cref="ShowsPinnedHeader"/> by the same neighbour-pair pass; see that property.</summary>
    [ObservableProperty]
    private bool showsPinnedDivider;

    /// <summary>
    /// Top-level rows at depth zero never expand, even with children; only nested rows with at
    /// least one child show the toggle.
    /// </summary>
    public bool CanExpand => ChildCount > 0 && Depth >= 1;
    public string ExpandGlyph => IsExpanded ? "▾" : "▸";
    /// <summary>
    /// Empty when the row cannot expand or is already open; a collapsed row with 3 children reads
    /// "+3".
    /// </summary>
    public string HiddenChildrenLabel => CanExpand && !IsExpanded ? $"+{ChildCount}" : string.Empty;

    /// <summary>The detail is a view model, not a DTO, and is created only when first asked for.</summary>
    public required Func<InboxRowViewModel, InboxDetailViewModel> DetailFactory { get; init; }
    /// <summary>
    /// Cached on first read because Kind is init-only and never changes, so the mapping need only
    /// run once per row.
    /// </summary>
    public InboxRowPresentation Presentation => _presentation ??= InboxRowPresentation.For(Kind);
    public NavTone Tone => Presentation.Tone;
    public LucideIconKind TileIcon => Presentation.TileIcon;
    public string KindLabel => Presentation.KindLabel;
    /// <summary>
    /// Built lazily through the factory and then kept, so every read returns the same detail
    /// instance and its state survives for the row's lifetime.
    /// </summary>
    public InboxDetailViewModel Detail => _detail ??= DetailFactory(this);
    private InboxDetailViewModel? _detail;
    public string Context { get; init; } = string.Empty;
    public string ExternalId { get; init; } = string.Empty;
    public string AgentKey { get; init; } = string.Empty;
    /// <summary>When present the host prefers this path over opening <see cref="Url"/> externally.</summary>
    public string ActivatePath { get; init; } = string.Empty;
    /// <summary>
    /// Any category other than Ai or Pr, including Task and None, is labelled as an issue.
    /// </summary>
    public string EntityTypeLabel => Category switch
    {
        InboxCategory.Ai => "Agent workspace",
        InboxCategory.Pr => "Pull request",
        _ => "Issue",
    };
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Only task details carry facts; every other detail yields an empty list. Reading this forces
    /// the detail to be created.
    /// </summary>
    public IReadOnlyList<InboxFact> Facts => Detail is TaskDetailViewModel t ? t.Facts : Array.Empty<InboxFact>();

    /// <summary> Whether this row is an agent session rather than a branch pull request. </summary>
    public bool IsAgentRow => Category == InboxCategory.Ai;
}
