using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A row in the sidebar's single workspace list. The two concrete subtypes are the
/// two ways Zensavex workspaces a project: an in-place worktree
/// (<see cref="WorktreeRowViewModel"/>) and an isolated backing clone
/// (<see cref="ClonedWorkspaceViewModel"/>).
/// <para/>
/// Everything the rows share — their unified agent status (set by the
/// <see cref="Services.AgentStatusTracker"/>, changed via
/// <see cref="ApplyAgentStatus"/>/<see cref="ClearAgentStatus"/> so the derived
/// properties stay in step), hypothetical-merge review stats (written only via
/// <see cref="Services.MergeConflictCoordinator"/>), display name, and the
/// <see cref="WorkspaceTooltip"/> composed from those two axes — lives here once
/// rather than duplicated per subtype.
/// </summary>
public abstract partial class WorkspaceRowViewModel : ViewModelBase
{
    /// <summary>
    /// Raises only itself; nothing derived here reads it.
    /// </summary>
    [ObservableProperty]
    private DateTime lastActivityAt;

    /// <summary>
    /// Raises only itself; selection does not feed any of the derived status properties.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// The latest known unified agent status, or <see langword="null"/> when no tracker
    /// has observed an agent event in this worktree this run.
    /// Changed via <see cref="ApplyAgentStatus"/>/<see cref="ClearAgentStatus"/> so the
    /// derived properties below stay in step.
    /// </summary>
    [ObservableProperty]
    private AgentEventKind? agentStatus;

    // Which of the collapsed Done/Failed states this row is in.
    //
    // Ordering hazard: ApplyAgentStatus SETS this BEFORE writing AgentStatus, so the
    // AgentStatus write's PropertyChanged cascade reads the already-updated _agentFailed.
    private bool _agentFailed;

    /// <summary>
    /// Count of paths in the hypothetical-merge review set, or <see langword="null"/> until
    /// the first review read lands. Written only by <see cref="Services.MergeConflictCoordinator"/>.
    /// Read by the Changes tab's count badge.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReviewChanges))]
    private int? reviewChangeCount;

    /// <summary>
    /// Whether this row's review badge should appear. <see langword="false"/> while the count
    /// is unread (<see langword="null"/>), a genuine zero, or a probe failure (which stores 0),
    /// so the badge is only ever shown when there is something to surface.
    /// </summary>
    public bool HasReviewChanges => ReviewChangeCount is > 0;

    /// <summary>
    /// Parsed <c>gh pr view</c> facts for this row's branch, when <c>gh</c> is installed and authed and the branch has
    /// a pull request; <see langword="null"/> otherwise (including every cloud and rootless clone row, and every local row
    /// until the optional read lands). Written only by <see cref="Services.MergeConflictCoordinator"/>.
    /// </summary>
    [ObservableProperty] private ReviewPrFacts? reviewFacts;

    /// <summary>
    /// Caller-side freshness marker for <see cref="Services.MergeConflictCoordinator"/>'s publish path — not bindable
    /// UI state and not part of any view model's public surface. One counter per row object: local and cloud rows both
    /// publish through the same guard because an in-process cloud Review-to-Local transition can land a cloud row's read
    /// after its local successor has already published a newer result.
    /// </summary>
    private long _reviewReadTicket;
    /// <summary>
    /// This holds the highest ticket accepted so far. It starts at 0, and BeginReviewRead hands out
    /// 1 or more, so the first result always applies.
    /// </summary>
    private long _appliedReviewTicket;

    /// <summary>
    /// The question text when waiting, or a failure summary when the session ended with
    /// an error, from the tracker's last observed event — so the sidebar's rich tooltip
    /// can show it; <see langword="null"/> otherwise (and cleared when the tracker swaps
    /// in a new session record, e.g. after Clear).
    /// </summary>
    [ObservableProperty]
    private string? agentMessage;

    /// <summary>
    /// The chat harness kind this row runs — <c>"claude"</c>, <c>"codex"</c>, or the
    /// shell kind. Drives the agent state mark's brand color/icon and the tooltip's agent
    /// label. Writes carry the full harness-dependent set: the two brand icon properties,
    /// the display name, and the two tooltip strings they feed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AgentBrandIcon), nameof(AgentBrandGlyph),
        nameof(HarnessDisplayName), nameof(WorkspaceTooltip), nameof(WorkspaceAccessibleName))]
    private string? harnessKind;

    /// <summary>
    /// <see cref="AgentEventKind.Ready"/>, <see cref="AgentEventKind.Working"/> or
    /// <see cref="AgentEventKind.Prompted"/> — the agent is open. False whenever the status
    /// is none of those (nothing running, or a session end). Recomputed by every
    /// <see cref="AgentStatus"/> write alongside the per-kind flags below, via
    /// <see cref="RaiseAgentStatusDerived"/>.
    /// </summary>
    public bool IsAgentActive => AgentStatus is AgentEventKind.Ready or AgentEventKind.Working or AgentEventKind.Prompted;

    /// <summary>
    /// <see cref="AgentEventKind.Prompted"/> — waiting for the human. Drives the amber mark
    /// and its static "..." ellipsis glyph. Always paired with a
    /// non-<see langword="null"/> <see cref="AgentMessage"/> carrying the question text.
    /// </summary>
    public bool IsAgentWaiting => AgentStatus == AgentEventKind.Prompted;

    /// <summary>
    /// <see cref="AgentEventKind.Working"/> — a turn is in flight. Drives the blue mark and
    /// its spinning loader glyph.
    /// </summary>
    public bool IsAgentWorking => AgentStatus == AgentEventKind.Working;

    /// <summary>
    /// <see cref="AgentEventKind.Done"/> or <see cref="AgentEventKind.Failed"/> without a
    /// failure — the session ended cleanly. A failed close is <see cref="IsAgentFailed"/>
    /// instead.
    /// </summary>
    public bool IsAgentDone
    {
        // The "is Done or Failed" pattern binds tighter than &&, so Failed without the failure
        // flag counts as a clean end.
        get => AgentStatus is AgentEventKind.Done or AgentEventKind.Failed && !_agentFailed;
    }

    /// <summary>
    /// The resolved close was a failure, carrying the session's exit summary. Drives the
    /// warning mark. Always paired with a non-<see langword="null"/> <see cref="AgentMessage"/>.
    /// </summary>
    public bool IsAgentFailed
    {
        // Mirrors IsAgentDone: for the two end kinds, exactly one of the two properties is true,
        // depending on _agentFailed.
        get => AgentStatus is AgentEventKind.Done or AgentEventKind.Failed && _agentFailed;
    }

    /// <summary>
    /// <see cref="AgentEventKind.Ready"/> alone — the agent is open and untouched, waiting for
    /// a first prompt. Exposed mainly so tests can assert the bootstrap state is distinct from
    /// (not just a subset of) <see cref="IsAgentActive"/>.
    /// </summary>
    public bool IsAgentReady => AgentStatus == AgentEventKind.Ready;

    /// <summary>
    /// True for the cloud subtype. Local rows are false via the base no-op, and this virtual
    /// lets access/copy/accessible-name code distinguish a cloud row without adding settings
    /// access or a sidebar parameter to the descriptor.
    /// </summary>
    public virtual bool IsCloudWorkspace => false;

    /// <summary>
    /// Which chat harness caused this agent's status, as opaque "which brand icon to draw" content — see
    /// <c>HarnessIcons</c>. NOT a row/session type check.
    /// </summary>
    public Avalonia.Media.Geometry? AgentBrandIcon => Services.HarnessIcons.BrandFor(HarnessKind);

    /// <summary>
    /// The agent-brand icon for workspace rows only. See HarnessIcons.
    /// </summary>
    public Lucide.Avalonia.LucideIconKind AgentBrandGlyph =>
        Services.HarnessIcons.WorkspaceGlyphFor(HarnessKind);

    /// <summary>The harness's display name for tooltip text; <c>"Agent"</c> before the kind is known.</summary>
    public string HarnessDisplayName => HarnessKind switch
    {
        null => "Agent",
        "shell" => "Shell",
        // Explicit case: a custom chat program row saying just "Agent" would make
        // the tooltip ambiguous with the real harnesses.
        "custom" => "Custom agent",
        _ => Services.AiHarness.ForKind(HarnessKind).DisplayName,
    };

    /// <summary>
    /// A one-line summary of this worktree's unified agent-status axis for the rich
    /// tooltip. The axis does NOT include the review stats —
    /// that's the separate hypothetical-merge axis (see the type doc comment).
    /// </summary>
    public string AgentStatusText =>
        AgentStatus switch
        {
            AgentEventKind.Prompted => "Waiting for your input",
            AgentEventKind.Working => "Working…",
            AgentEventKind.Ready => "Ready for your input",
            AgentEventKind.Done or AgentEventKind.Failed => _agentFailed ? "Stopped with an error" : "Done",
            _ => "No active session",
        };

    /// <summary>
    /// The glyph mirroring the sidebar's own mark (same <c>LucideIconKind</c> values), so
    /// the tooltip's first line carries the same at-a-glance cue as the row itself.
    /// </summary>
    public Lucide.Avalonia.LucideIconKind AgentGlyph =>
        AgentStatus switch
        {
            AgentEventKind.Prompted => Lucide.Avalonia.LucideIconKind.Ellipsis,
            AgentEventKind.Working => Lucide.Avalonia.LucideIconKind.LoaderCircle,
            AgentEventKind.Done or AgentEventKind.Failed => _agentFailed
                ? Lucide.Avalonia.LucideIconKind.TriangleAlert
                : Lucide.Avalonia.LucideIconKind.CircleCheck,
            _ => Lucide.Avalonia.LucideIconKind.Check,
        };

    /// <summary>
    /// The one-line identity string for this row in the Inbox, the agent-click-selects
    /// toast, and the tooltip's top line. Defaults to the workspace display name; a cloned
    /// workspace may override it.
    /// </summary>
    public virtual string InboxContext => WorkspaceDisplayName;

    /// <summary>
    /// This feeds InboxContext, WorkspaceAccessibleName and tooltip text, so each subtype must
    /// return it without depending on agent state.
    /// </summary>
    public abstract string WorkspaceDisplayName { get; }

    /// <summary>
    /// The rich hover tooltip: one-line reminder identity, a separator, the unified
    /// agent-status axis, then the hypothetical-merge review stats. Error text is kept to at
    /// most <see cref="MaxTooltipErrorLength"/> chars.
    /// </summary>
    public abstract string WorkspaceTooltip { get; }

    /// <summary>
    /// This caps the error line passed to FirstLine when subtypes build the tooltip. It must stay
    /// at 1 or more.
    /// </summary>
    protected const int MaxTooltipErrorLength = 120;

    /// <summary>
    /// Applies an agent status to this row and notifies the derived properties — the only
    /// writer of <see cref="AgentStatus"/>/<see cref="AgentMessage"/> besides
    /// <see cref="ClearAgentStatus"/> (the tracker's live path, and tests).
    /// <paramref name="failed"/> distinguishes a failure end from a clean one.
    /// </summary>
    public void ApplyAgentStatus(AgentEventKind kind, string message, bool failed = false)
    {
        // Before AgentStatus (not after): the write notifies its cascade synchronously,
        // and derived bindings recompute IsAgentDone/IsAgentFailed/glyph/tooltips from
        // _agentFailed right then.
        _agentFailed = failed && kind is AgentEventKind.Done or AgentEventKind.Failed;
        // This write raises AgentStatus and nothing else, because it declares no
        // NotifyPropertyChangedFor. Derived properties are only raised by RaiseAgentStatusDerived
        // at the end.
        AgentStatus = kind;
        // Only the Prompted and end-with-Error states get a message; other states
        // drop any stale question.
        AgentMessage = kind == AgentEventKind.Prompted || _agentFailed ? message : null;
        // This runs after AgentMessage is set, so tooltip and accessible-name bindings recompute
        // with the new message and not the previous one.
        RaiseAgentStatusDerived();
    }

    /// <summary>
    /// Clears the status axis back to "no active session" (Clear reset, or the tracker
    /// swapping in a fresh session record), notifying the derived properties.
    /// </summary>
    public void ClearAgentStatus()
    {
        // This is a thin public entry over the private reset, so both paths reset the flag, status
        // and message together.
        ResetAgentStatus();
    }

    /// <summary>
    /// Clears the unified agent axis back to no active status and notifies the derived
    /// properties.
    /// </summary>
    private void ResetAgentStatus()
    {
        // _agentFailed is cleared first, so any handler on the AgentStatus write never sees a
        // leftover failure flag.
        _agentFailed = false;
        AgentStatus = null;
        AgentMessage = null;
        // Nothing here checks for an existing status, so clearing a row with no status still
        // raises every derived notification.
        RaiseAgentStatusDerived();
    }

    /// <summary>
    /// Raises property-changed for every property derived from the agent-status axis.
    /// </summary>
    private void RaiseAgentStatusDerived()
    {
        // Every property computed from AgentStatus or _agentFailed must be listed here. A derived
        // property left out would show stale values in bindings, because the observable fields
        // raise only themselves.
        OnPropertyChanged(nameof(IsAgentActive));
        OnPropertyChanged(nameof(IsAgentWaiting));
        OnPropertyChanged(nameof(IsAgentWorking));
        OnPropertyChanged(nameof(IsAgentReady));
        OnPropertyChanged(nameof(IsAgentDone));
        OnPropertyChanged(nameof(IsAgentFailed));
        OnPropertyChanged(nameof(HasAgentStatus));
        OnPropertyChanged(nameof(AgentGlyph));
        OnPropertyChanged(nameof(AgentStatusText));
        // WorkspaceTooltip and WorkspaceAccessibleName are raised here as well as by HarnessKind
        // writes, because they depend on both axes.
        OnPropertyChanged(nameof(WorkspaceTooltip));
        OnPropertyChanged(nameof(WorkspaceAccessibleName));
    }

    /// <summary>
    /// First non-blank line of <paramref name="text"/>, truncated to <paramref name="max"/>
    /// characters with an ellipsis, or <see langword="null"/> when the text is blank —
    /// keeps tooltips compact for free-form prompts and multi-line error summaries.
    /// Shared by every row subtype's tooltip composition.
    /// </summary>
    protected static string? FirstLine(string? text, int max)
    {
        // Blank or whitespace-only text yields null rather than an empty string, so callers can
        // leave the line out of the tooltip altogether.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The whole text is trimmed first, so leading blank lines are skipped and the first line
        // with content is the one kept.
        var span = text.AsSpan().Trim();
        var newline = span.IndexOfAny('\r', '\n');
        if (newline >= 0)
        {
            // Only the end is trimmed here, because the start was already trimmed above. A "\r\n"
            // ending leaves no stray carriage return, since the cut is at the first of either
            // character.
            span = span[..newline].TrimEnd();
        }

        // The result never exceeds max characters: max - 1 characters plus the ellipsis. Example:
        // with max 120, a 200-character line becomes 119 characters followed by "…". max must be
        // at least 1, or the slice bound goes negative.
        return span.Length <= max ? span.ToString() : string.Concat(span[..(max - 1)], "…");
    }

    /// <summary>
    /// The status part is included only when HasAgentStatus is true. Otherwise the name reads as
    /// the workspace plus the agent label, with no "No active session" suffix.
    /// </summary>
    public virtual string WorkspaceAccessibleName =>
        HasAgentStatus
            ? $"{WorkspaceDisplayName}, {AccessibleAgentLabel}, {AgentStatusText}"
            : $"{WorkspaceDisplayName}, {AccessibleAgentLabel}";

    /// <summary>
    /// Cloud rows get a " cloud" suffix, e.g. "Shell cloud", so screen readers can tell them apart
    /// from local rows with the same harness.
    /// </summary>
    private string AccessibleAgentLabel => IsCloudWorkspace ? HarnessDisplayName + " cloud" : HarnessDisplayName;

    /// <summary>
    /// Defaults to an empty string rather than null, so readers of Path need no null check.
    /// </summary>
    [ObservableProperty]
    private string path = string.Empty;

    /// <summary>
    /// How long a review-change count stays fresh before it is treated as stale.
    /// </summary>
    internal static readonly TimeSpan ReviewMaxAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// When the review-change count behind this row was last written, or <see langword="null"/>
    /// if never.
    /// </summary>
    internal DateTime? ReviewObservedAtUtc { get; private set; }

    /// <summary>Reserves the next coordinator-owned read result for this row; used by both
    /// Coordinator local and cloud review recomputes, including coalesced latest-only loops.</summary>
    internal long BeginReviewRead() => ++_reviewReadTicket;

    /// <summary>Applies only if <paramref name="ticket"/> is not older than the last
    /// applied result. Equal tickets are allowed: a coordinator notification may write the
    /// same result again, and the later PublishTipAggregate still needs to run.</summary>
    protected bool ApplyReviewCountCore(int count, ReviewPrFacts? facts, long ticket, DateTime nowUtc)
    {
        // Equal tickets pass on purpose. Example: reads 1 and 2 are begun, read 2 applies, then
        // read 1 lands late. 1 < 2, so it is dropped and the newer count is kept.
        if (ticket < _appliedReviewTicket)
        {
            return false;
        }

        // The ticket is stored before the observable writes, so any handler that runs during those
        // writes already sees this result as the applied one.
        _appliedReviewTicket = ticket;
        // Facts are written before the count, so a handler reacting to ReviewChangeCount or
        // HasReviewChanges already sees the matching pull request facts.
        ReviewFacts = facts;
        ReviewChangeCount = count;
        // The timestamp is not observable and raises no notification. It is compared against
        // ReviewMaxAge by its readers, so it must move with every accepted count, including a
        // repeated equal ticket.
        ReviewObservedAtUtc = nowUtc;
        return true;
    }
}
