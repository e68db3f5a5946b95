using System.Collections.Generic;
using System.Linq;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A sidebar row for one of a folder's isolated sessions, shown beneath its folder.
/// </summary>
public partial class FolderSessionNodeViewModel : WorkspaceRowViewModel
{
    private FolderNodeViewModel? _folder;

    /// <summary>The session id.</summary>
    public System.Guid Id { get; }

    /// <summary>The folder this session belongs to.</summary>
    public System.Guid FolderId { get; }

    public string SessionKey { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplayName), nameof(WorkspaceTooltip), nameof(WorkspaceAccessibleName))]
    private string displayName = string.Empty;

    [ObservableProperty]
    private FolderSessionState state;

    [ObservableProperty]
    private FolderSessionRecoveryReason? recoveryReason;

    [ObservableProperty]
    private System.DateTime createdAt;

    [ObservableProperty]
    private System.DateTime? cleanupRequestedAt;

    /// <summary>
    /// True only when the coding agent itself ended a live session by running the Zensavex
    /// stop command. Agent-end recognition drives it (FEAT-101); it clears once the
    /// session leaves Review.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStoppedWithZensavexCard))]
    private bool agentStoppedWithZensavex;

    /// <summary>
    /// The recovery summary for this session, or <c>null</c> for a plain
    /// active/review session. See <see cref="FolderSessionRecoveryFacts"/>.
    /// </summary>
    [ObservableProperty]
    private FolderSessionRecoveryFacts? recoveryFacts;

    /// <summary>True while this row's tab is the one in discard cleanup (FEAT-96).</summary>
    [ObservableProperty]
    private bool isRemovingHere;

    /// <summary>The launch explainer first-launch line, or <c>null</c> when none applies.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFirstLaunchLine), nameof(PageStateText), nameof(ShowOpenButton))]
    private FirstLaunchLine? firstLaunchLine;

    /// <summary>
    /// The folder this session belongs to; may be briefly unresolved. Setting it also
    /// refreshes <see cref="RecoveryCard"/>.
    /// </summary>
    public FolderNodeViewModel? Folder
    {
        get => _folder;
        internal set
        {
            // Reference equality keeps a re-set of the same folder from raising notifications and
            // rebuilding the card.
            if (ReferenceEquals(_folder, value)) return;
            _folder = value;
            OnPropertyChanged(nameof(Folder));
            OnPropertyChanged(nameof(WorkspaceTooltip));
            OnPropertyChanged(nameof(InboxContext));
            // The card is rebuilt here as well as on state changes because
            // FolderSessionRecoveryCards.For reads this row, and the folder can resolve after the
            // summary has been applied.
            UpdateRecoveryCard();
        }
    }

    /// <summary>
    /// True while a first-launch line applies (FEAT-105) and the row has no recovery
    /// card and is not being removed.
    /// </summary>
    public bool ShowFirstLaunchLine => FirstLaunchLine is not null && RecoveryKind is null && !IsBeingRemoved;

    /// <summary>
    /// The line the launch page wears below the path: the first launch line while one
    /// applies, otherwise the row's own <see cref="StateText"/>.
    /// </summary>
    public string PageStateText =>
        ShowFirstLaunchLine ? "Session copy ready" : StateText;

    /// <summary>
    /// True while the agent closed this worktree with the Zensavex stop command and the
    /// session is still in Review. Suppressed while the row is being removed (FEAT-101).
    /// </summary>
    public bool ShowStoppedWithZensavexCard => AgentStoppedWithZensavex && State == FolderSessionState.Review && !IsBeingRemoved;

    /// <summary>
    /// IsPreparing, IsApplying and NeedsRecovery read State only; a row being removed still reports
    /// them.
    /// </summary>
    public bool IsPreparing => State == FolderSessionState.Preparing;

    public bool IsApplying => State == FolderSessionState.Applying;

    public bool NeedsRecovery => State == FolderSessionState.NeedsRecovery;

    /// <summary>Closes the "unknown session" race (FEAT-67): the composer Go path and the agent-prompt
    /// running flip both gate on it.</summary>
    /// <summary>True once a cleanup (removal) of the session has been requested.</summary>
    public bool IsBeingRemoved => CleanupRequestedAt is not null;

    public bool CanLaunchAgent => CleanupRequestedAt is null && FolderSession.CanLaunchAgent(State);

    /// <summary>
    /// True only when the review files this worktree writes onto <c>main</c> on Apply
    /// looked damaged and Zensavex parked them instead, or the worktree was lost during
    /// Apply. Only an explicit Apply can finish such a row.
    /// <para>
    /// Never true for any other recovery reason (ZENSAVEX-83).
    /// </para>
    /// </summary>
    public bool OwesApplyRecovery =>
        State == FolderSessionState.NeedsRecovery &&
        RecoveryReason is FolderSessionRecoveryReason.ProjectionContentConflict
            or FolderSessionRecoveryReason.MissingProjection;

    /// <summary>
    /// Which recovery card this row wears, read off <see cref="RecoveryFacts"/> and
    /// <see cref="RecoveryReason"/>. <c>null</c> for a plain active/review/running row
    /// and for a row whose own tab is carrying out the removal. Recovery reasons
    /// without a dedicated card resolve to <see cref="FolderSessionRecoveryKind.Unreadable"/>.
    /// </summary>
    public FolderSessionRecoveryKind? RecoveryKind =>
        RecoveryFacts is { IsOpenElsewhere: true } ? FolderSessionRecoveryKind.OpenElsewhere :
        State == FolderSessionState.NeedsRecovery ? RecoveryReason switch
        {
            FolderSessionRecoveryReason.PreparationFailed
                or FolderSessionRecoveryReason.PreparationInterrupted => FolderSessionRecoveryKind.Preparation,
            FolderSessionRecoveryReason.ProjectionContentConflict
                or FolderSessionRecoveryReason.MissingProjection => FolderSessionRecoveryKind.Apply,
            FolderSessionRecoveryReason.ManifestProblem when RecoveryFacts?.ManifestProblem
                == FolderSessionManifestProblem.NewerSchema => FolderSessionRecoveryKind.NewerSchema,
            _ => FolderSessionRecoveryKind.Unreadable,
        } :
        IsBeingRemoved ? (IsRemovingHere ? null : FolderSessionRecoveryKind.CleanupPending) :
        ShowStoppedWithZensavexCard ? FolderSessionRecoveryKind.StoppedWithZensavex :
        RecoveryFacts?.PendingMerges is { Count: > 0 } ? FolderSessionRecoveryKind.PendingMerge :
        null;

    /// <summary>
    /// The status card the launch page and the tab tooltip wear (ZENSAVEX-90);
    /// <c>null</c> on a plain row.
    /// </summary>
    public FolderSessionRecoveryCard? RecoveryCard { get; private set; }

    /// <summary>Whether <see cref="RecoveryCard"/> is present — the page's cede and card trigger.</summary>
    public bool HasRecoveryCard => RecoveryCard is not null;

    /// <summary>
    /// True while Open is the right button for this row. The launch page shows one
    /// primary at a time: recovery arms other than a pending merge cede the button
    /// (FEAT-108).
    /// </summary>
    public bool ShowOpenButton =>
        !IsBeingRemoved &&
        RecoveryKind is null or FolderSessionRecoveryKind.PendingMerge &&
        !ShowFirstLaunchLine;

    /// <summary>
    /// True while Discard is the right button for this row: a plain session, one the
    /// agent stopped with Zensavex, or one with pending merges (FEAT-108). Hidden while
    /// the row is being removed (FEAT-96).
    /// </summary>
    public bool ShowDiscardButton =>
        !IsBeingRemoved &&
        RecoveryKind is null or
            FolderSessionRecoveryKind.StoppedWithZensavex or
            FolderSessionRecoveryKind.PendingMerge;

    /// <summary>
    /// IsBeingRemoved wins over every state, so a row in cleanup reads "Removing…" even while
    /// Running or Review; unlisted states fall back to the enum name.
    /// </summary>
    public string StateText => IsBeingRemoved ? "Removing…" : State switch
    {
        FolderSessionState.Preparing => "Preparing…",
        FolderSessionState.Ready => "Ready",
        FolderSessionState.Running => "Running",
        FolderSessionState.Review => "Review",
        FolderSessionState.Applying => "Applying…",
        FolderSessionState.Discarded => "Done",
        FolderSessionState.NeedsRecovery => "Needs recovery",
        _ => State.ToString()
    };

    /// <summary>
    /// Running and Review rows hide the chip, so the accessible name below then omits StateText; a
    /// row being removed always shows it.
    /// </summary>
    public bool ShowStateChip => IsBeingRemoved || State is not (FolderSessionState.Running or FolderSessionState.Review);

    public IReadOnlyList<FolderSessionRepoSummary> Repositories { get; private set; } = [];

    public FolderSessionNodeViewModel(FolderSessionSummary summary)
    {
        Id = summary.Id;
        FolderId = summary.FolderId;
        SessionKey = summary.SessionKey;
        Apply(summary);
    }

    /// <summary>
    /// The constructor also calls this, so a fresh row and an updated row run the same path. Id,
    /// FolderId and SessionKey are taken once and never refreshed from later summaries.
    /// </summary>
    public void Apply(FolderSessionSummary summary)
    {
        DisplayName = summary.DisplayName;
        Path = summary.WorkspaceRoot;
        State = summary.State;
        RecoveryReason = summary.RecoveryReason;
        CreatedAt = summary.CreatedAt;
        CleanupRequestedAt = summary.CleanupRequestedAt;
        LastActivityAt = summary.StateChangedAt;
        // Only real content overwrites the harness.
        if (summary.HarnessKind is { Length: > 0 })
            HarnessKind = summary.HarnessKind;
        // Repositories is a plain property with no change notification; bindings see the new list
        // only if they re-read it.
        Repositories = summary.Repos;
        // This is raised even when no observable field changed, so Path, LastActivityAt and
        // Repositories updates still refresh the tooltip and accessible name.
        RaiseStateDerived();
    }

    /// <summary>
    /// Applies a review count that carries its own freshness ticket (FEAT-110). The
    /// agent-state text is not touched by this path.
    /// </summary>
    internal bool ApplyCompositeReview(int count, long ticket, System.DateTime nowUtc)
        => ApplyReviewCountCore(count, facts: null, ticket, nowUtc);

    partial void OnStateChanged(FolderSessionState value)
    {
        // The stopped-with-Zensavex flag only means something in Review; leaving Review clears it, so
        // it cannot come back on a later return to Review.
        if (value != FolderSessionState.Review)
            AgentStoppedWithZensavex = false;
        // Applying a summary sets State and then calls RaiseStateDerived as well, so a state
        // change from Apply raises the derived properties twice.
        RaiseStateDerived();
    }

    partial void OnRecoveryReasonChanged(FolderSessionRecoveryReason? value) => RaiseStateDerived();

    partial void OnCleanupRequestedAtChanged(System.DateTime? value) => RaiseStateDerived();

    partial void OnAgentStoppedWithZensavexChanged(bool value) => RaiseStateDerived();

    partial void OnRecoveryFactsChanged(FolderSessionRecoveryFacts? value) => RaiseStateDerived();

    partial void OnIsRemovingHereChanged(bool value) => RaiseStateDerived();

    private void UpdateRecoveryCard()
    {
        // The card the launch page and the tab tooltip wear (ZENSAVEX-90).
        var card = FolderSessionRecoveryCards.For(this);
        // An equal card is kept, so RecoveryCard and HasRecoveryCard are not raised on every state
        // refresh.
        if (FolderSessionRecoveryCards.SameCard(RecoveryCard, card))
            return;
        RecoveryCard = card;
        OnPropertyChanged(nameof(RecoveryCard));
        OnPropertyChanged(nameof(HasRecoveryCard));
    }

    /// <summary>
    /// Every derived property reads several observable fields, so one list is raised for each
    /// change rather than per-field attributes. UpdateRecoveryCard runs after RecoveryKind and the
    /// button flags are raised, and before StateText and the tooltip.
    /// </summary>
    private void RaiseStateDerived()
    {
        OnPropertyChanged(nameof(IsPreparing));
        OnPropertyChanged(nameof(IsApplying));
        OnPropertyChanged(nameof(NeedsRecovery));
        OnPropertyChanged(nameof(IsBeingRemoved));
        OnPropertyChanged(nameof(CanLaunchAgent));
        OnPropertyChanged(nameof(OwesApplyRecovery));
        OnPropertyChanged(nameof(RecoveryKind));
        OnPropertyChanged(nameof(ShowOpenButton));
        OnPropertyChanged(nameof(ShowDiscardButton));
        // Any handler that reads RecoveryCard in response to one of the notifications raised above
        // still sees the previous card, since it is replaced only here.
        UpdateRecoveryCard();
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(ShowFirstLaunchLine));
        OnPropertyChanged(nameof(PageStateText));
        OnPropertyChanged(nameof(ShowStateChip));
        OnPropertyChanged(nameof(ShowStoppedWithZensavexCard));
        OnPropertyChanged(nameof(WorkspaceTooltip));
        OnPropertyChanged(nameof(WorkspaceAccessibleName));
    }

    public override string WorkspaceDisplayName => DisplayName;

    /// <summary>
    /// The tooltip over a session tab. Three lines always: the detailed status, the
    /// agent status or the session state first, then whose session, then the path.
    /// </summary>
    public override string WorkspaceTooltip
    {
        get
        {
            var lines = new List<string>(3);
            // Exactly three lines always come out: the first is picked detailed status, then agent
            // status, then StateText, before the folder and path lines.
            if (DetailedStatusLine(HarnessDisplayName) is { } detailed)
                lines.Add(detailed);
            else if (HasAgentStatus)
                lines.Add($"{HarnessDisplayName} · {AgentStatusText}");
            else
                lines.Add($"{HarnessDisplayName} · {StateText}");
            // While Folder is unresolved the middle line reads just "Folder session"; the Folder
            // setter raises this tooltip again once it resolves.
            lines.Add(Folder is { } folder ? $"Folder session · {folder.DisplayName}" : "Folder session");
            lines.Add(Path);
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// An example of the result is "&lt;base name&gt;, Preparing…". StateText is appended only
    /// while the chip is visible, so Running and Review rows keep the base name alone.
    /// </summary>
    public override string WorkspaceAccessibleName =>
        ShowStateChip ? $"{base.WorkspaceAccessibleName}, {StateText}" : base.WorkspaceAccessibleName;

    /// <summary>The folder the session belongs to — the inbox's every-folder context label.</summary>
    public override string InboxContext => Folder?.DisplayName ?? DisplayName;
}
