using System;
using System.Linq;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Base class for workspace and agent rows: harness identity, live agent
/// status, and the review-change state of the row's pull request.
/// </summary>
public abstract partial class WorkspaceRowViewModel : ViewModelBase
{
    /// <summary>Time of the row's most recent activity.</summary>
    [ObservableProperty]
    private DateTime lastActivityAt;

    /// <summary>Whether the row is selected.</summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Outstanding review changes on the row's PR; null until a count has been applied.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReviewChanges))]
    private int? reviewChangeCount;

    /// <summary>
    /// Facts about the hosted PR that <see cref="ReviewChangeCount"/> was
    /// computed for, cached with the result. Null = unknown for this
    /// workspace (not yet fetched, or the last read failed).
    /// </summary>
    [ObservableProperty]
    private ReviewPrFacts? reviewFacts;

    /// <summary>
    /// Last ticket handed out by BeginReviewRead; it only grows.
    /// </summary>
    private long _reviewReadTicket;
    /// <summary>
    /// Ticket of the newest read actually applied; older results are rejected against it.
    /// </summary>
    private long _appliedReviewTicket;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AgentBrandIcon))]
    [NotifyPropertyChangedFor(nameof(AgentBrandGlyph))]
    [NotifyPropertyChangedFor(nameof(HarnessDisplayName))]
    [NotifyPropertyChangedFor(nameof(WorkspaceTooltip))]
    [NotifyPropertyChangedFor(nameof(WorkspaceAccessibleName))]
    private string harnessKind;

    /// <summary>Max length for a single error line embedded in hover text.</summary>
    protected const int MaxTooltipErrorLength = 120;

    /// <summary>
    /// Local harness icon as a brand SVG when one is available, else
    /// null – callers fall back to <see cref="AgentBrandGlyph"/>.
    /// </summary>
    public Avalonia.Media.Geometry? AgentBrandIcon => HarnessIcons.BrandFor(HarnessKind);

    /// <summary>
    /// Lucide glyph fallback for <see cref="AgentBrandIcon"/>.
    /// </summary>
    public Lucide.Avalonia.LucideIconKind AgentBrandGlyph =>
        HarnessIcons.WorkspaceGlyphFor(HarnessKind);

    /// <summary>Display name for the agent harness.</summary>
    public string HarnessDisplayName =>
        HarnessKind switch
        {
            null => "Agent",
            "shell" => "Shell",
            "custom" => "Custom agent",
            _ => AiHarness.ForKind(HarnessKind).DisplayName,
        };

    /// <summary>
    /// Live agent status for rows that have a matching session.
    /// </summary>
    [ObservableProperty]
    private AgentEventKind? agentStatus;

    /// <summary>
    /// Message for waiting, failed, or paused rows, shown in the row
    /// tooltip. Null for other rows.
    /// </summary>
    [ObservableProperty]
    private string? agentMessage;

    /// <summary>
    /// True only for an Exited or Ended status that reported failure; ApplyAgentStatus sets it and
    /// ResetAgentStatus clears it.
    /// </summary>
    private bool _agentFailed;

    /// <summary>
    /// True when the working agent is paused (usage limit); cleared whenever
    /// the row leaves the working state.
    /// </summary>
    private bool _agentPaused;

    /// <summary>
    /// Whether the agent is ready, working, or waiting for the user.
    /// </summary>
    public bool IsAgentActive =>
        AgentStatus is AgentEventKind.Ready or AgentEventKind.Working or AgentEventKind.Idle;

    /// <summary>True when the agent is waiting on the user.</summary>
    public bool IsAgentWaiting =>
        AgentStatus == AgentEventKind.Idle;

    /// <summary>True when the agent is working.</summary>
    public bool IsAgentWorking =>
        AgentStatus == AgentEventKind.Working;

    /// <summary>True when the status animation should run (working and not paused).</summary>
    public bool IsAgentSpinning =>
        AgentStatus == AgentEventKind.Working && !_agentPaused;

    /// <summary>True when the working agent is paused (usage limit).</summary>
    public bool IsAgentPaused =>
        AgentStatus == AgentEventKind.Working && _agentPaused;

    /// <summary>True when the agent is done.</summary>
    public bool IsAgentDone =>
        AgentStatus is AgentEventKind.Exited or AgentEventKind.Ended
        && !_agentFailed;

    /// <summary>True when the agent finished with an error exit code.</summary>
    public bool IsAgentFailed =>
        AgentStatus is AgentEventKind.Exited or AgentEventKind.Ended
        && _agentFailed;

    /// <summary>True when the agent is ready for input.</summary>
    public bool IsAgentReady =>
        AgentStatus == AgentEventKind.Ready;

    /// <summary>True when the row has an agent status to show.</summary>
    public bool HasAgentStatus => AgentStatus is not null;

    /// <summary>Accessible row name: workspace, optional cloud, harness, and optional status.</summary>
    public virtual string WorkspaceAccessibleName
    {
        get
        {
            // The status part is left out when there is no agent status, so a row without a
            // session reads as just name and harness.
            return !HasAgentStatus
                ? $"{WorkspaceDisplayName}, {AccessibleAgentLabel}"
                : $"{WorkspaceDisplayName}, {AccessibleAgentLabel}, {AgentStatusText}";
        }
    }

    /// <summary>Harness name, marked as cloud for cloud-hosted agents.</summary>
    private string AccessibleAgentLabel =>
        IsCloudWorkspace ? $"{HarnessDisplayName} cloud" : HarnessDisplayName;

    /// <summary>Context text for the row's inbox entries.</summary>
    public virtual string InboxContext => WorkspaceDisplayName;

    /// <summary>
    /// Hover detail line for failed or paused rows: the label plus the
    /// first line of the agent message. Null for other states.
    /// </summary>
    protected string? DetailedStatusLine(string agentLabel)
    {
        // A null result means there is nothing to show, so the caller omits the detail line even
        // for a failed or paused row.
        var line = FirstLine(AgentMessage, MaxTooltipErrorLength);
        if (line is null)
        {
            return null;
        }
        // Failed is checked first; Exited/Ended and Working can't both hold, so the order only
        // matters for readability.
        if (IsAgentFailed)
        {
            return $"{agentLabel} · {AgentStatusText}: {line}";
        }
        return IsAgentPaused ? $"{agentLabel} · Paused: {line}" : null;
    }

    /// <summary>
    /// First line of a possibly multi-line message, trimmed and truncated.
    /// </summary>
    protected static string? FirstLine(string? text, int max)
    {
        // Empty or whitespace-only messages yield null, not an empty line.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var span = text.AsSpan().Trim();
        // Only the first line is kept; the cut side is trimmed again so a "\r\n" ending leaves no
        // trailing space.
        var newline = span.IndexOfAny('\r', '\n');
        if (newline >= 0)
        {
            span = span[..newline].TrimEnd();
        }
        // Truncation keeps max - 1 characters plus "…", so the result is never longer than max.
        // With max 120, a 200-character line becomes 119 characters and the ellipsis. Max must be
        // at least 1.
        return span.Length <= max ? span.ToString() : string.Concat(span[..(max - 1)], "…");
    }

    /// <summary>Header status line for a row: what its agent is doing.</summary>
    public string AgentStatusText =>
        AgentStatus switch
        {
            AgentEventKind.Idle => "Waiting for your input",
            AgentEventKind.Working => _agentPaused
                ? "Paused: usage limit reached"
                : "Working…",
            AgentEventKind.Ready => "Ready for your input",
            AgentEventKind.Exited or AgentEventKind.Ended => _agentFailed
                ? "Stopped with an error"
                : "Done",
            _ => "No active session",
        };

    /// <summary>Lucide glyph for <see cref="AgentStatusText"/>.</summary>
    public Lucide.Avalonia.LucideIconKind AgentGlyph =>
        AgentStatus switch
        {
            AgentEventKind.Idle => Lucide.Avalonia.LucideIconKind.MessageSquare,
            AgentEventKind.Working => _agentPaused
                ? Lucide.Avalonia.LucideIconKind.CirclePause
                : Lucide.Avalonia.LucideIconKind.LoaderCircle,
            AgentEventKind.Ready => Lucide.Avalonia.LucideIconKind.CirclePlay,
            AgentEventKind.Exited or AgentEventKind.Ended =>
                _agentFailed
                    ? Lucide.Avalonia.LucideIconKind.XCircle
                    : Lucide.Avalonia.LucideIconKind.CheckCircle,
            _ => Lucide.Avalonia.LucideIconKind.CirclePlay,
        };

    /// <summary>Applies a session's status to the row's live-status display.</summary>
    public void ApplyAgentStatus(
        AgentEventKind kind,
        string message,
        bool failed = false,
        bool paused = false)
    {
        // Failure counts only when the session has ended (Exited or Ended), so a stray failed flag
        // on a live status never shows the error state.
        var faulted = failed && kind is AgentEventKind.Exited or AgentEventKind.Ended;
        _agentFailed = faulted;
        // Paused only applies while working; any other kind clears the pause, which keeps
        // IsAgentSpinning and IsAgentPaused mutually exclusive.
        _agentPaused = paused && kind == AgentEventKind.Working;
        AgentStatus = kind;
        // The message is kept only for waiting, failed or paused rows; every other state drops it
        // so an old error never lingers in the tooltip.
        AgentMessage = kind == AgentEventKind.Idle || _agentFailed || _agentPaused ? message : null;
        // The Is* flags and text read the private _agentFailed and _agentPaused fields, which
        // raise no change events themselves, so every derived property has to be raised here after
        // both the fields and AgentStatus are set.
        RaiseAgentStatusDerived();
    }

    /// <summary>Clears live status; the row has no active agent session to show.</summary>
    public void ClearAgentStatus()
        => ResetAgentStatus();

    /// <summary>
    /// Clears the private flags before AgentStatus so the derived properties raised afterwards read
    /// a consistent empty state.
    /// </summary>
    private void ResetAgentStatus()
    {
        _agentFailed = false;
        _agentPaused = false;
        AgentStatus = null;
        AgentMessage = null;
        RaiseAgentStatusDerived();
    }

    /// <summary>
    /// Keep this list in step with every property that reads AgentStatus, _agentFailed or
    /// _agentPaused; a missing entry leaves that binding stale.
    /// </summary>
    private void RaiseAgentStatusDerived()
    {
        OnPropertyChanged(nameof(IsAgentActive));
        OnPropertyChanged(nameof(IsAgentWaiting));
        OnPropertyChanged(nameof(IsAgentWorking));
        OnPropertyChanged(nameof(IsAgentSpinning));
        OnPropertyChanged(nameof(IsAgentPaused));
        OnPropertyChanged(nameof(IsAgentReady));
        OnPropertyChanged(nameof(IsAgentDone));
        OnPropertyChanged(nameof(IsAgentFailed));
        OnPropertyChanged(nameof(HasAgentStatus));
        OnPropertyChanged(nameof(AgentGlyph));
        OnPropertyChanged(nameof(AgentStatusText));
        // Tooltip and accessible name are overridden in subclasses and include status text, so
        // they are raised here too.
        OnPropertyChanged(nameof(WorkspaceTooltip));
        OnPropertyChanged(nameof(WorkspaceAccessibleName));
    }

    /// <summary>Tooltip showing full detail for a workspace or agent row.</summary>
    public abstract string WorkspaceTooltip { get; }

    /// <summary>Display label for a workspace or agent row.</summary>
    public abstract string WorkspaceDisplayName { get; }

    /// <summary>Filesystem path of the workspace or agent row.</summary>
    [ObservableProperty]
    private string path = string.Empty;

    /// <summary>
    /// Bumps and returns the per-row review-read ticket; the caller
    /// captures it before dispatching a read and passes it to
    /// <see cref="ApplyReviewCountCore"/>, so an out-of-order response is
    /// dropped rather than overwriting a newer result.
    /// </summary>
    internal long BeginReviewRead() => ++_reviewReadTicket;

    /// <summary>
    /// A review read older than this is refetched instead of shown.
    /// </summary>
    internal static readonly TimeSpan ReviewMaxAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// UTC time of the write that set the current
    /// <see cref="ReviewChangeCount"/> (null = never set this process).
    /// Supplied by the caller.
    /// </summary>
    internal DateTime? ReviewObservedAtUtc { get; private set; }

    /// <summary>
    /// Shared apply path for a review count and its PR facts. Returns false
    /// and changes nothing if a newer read has already been applied.
    /// </summary>
    protected bool ApplyReviewCountCore(
        int count, ReviewPrFacts? facts, long ticket, DateTime nowUtc)
    {
        // Equal tickets are accepted, so reapplying the same read replaces its result; only
        // strictly older tickets are dropped. For example, if reads 3 and 4 are in flight and 4
        // lands first, 3 then returns false.
        if (ticket < _appliedReviewTicket)
        {
            return false;
        }
        // The ticket is recorded before the properties change, so a handler reacting to
        // ReviewFacts or ReviewChangeCount already sees this read as the newest.
        _appliedReviewTicket = ticket;
        // Facts are set before the count, so anything reacting to a count change already sees the
        // facts that go with it.
        ReviewFacts = facts;
        ReviewChangeCount = count;
        ReviewObservedAtUtc = nowUtc;
        return true;
    }

    /// <summary>
    /// True when reviewers have left outstanding changes on this row's PR.
    /// False until a first read and for rows without a count.
    /// </summary>
    public bool HasReviewChanges => ReviewChangeCount is > 0;

    /// <summary>Whether the agent is cloud-hosted.</summary>
    public virtual bool IsCloudWorkspace => false;
}
