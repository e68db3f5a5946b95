using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

public sealed record FolderSessionRecoveryFacts(FolderSessionManifestProblem? ManifestProblem, bool IsOpenElsewhere, IReadOnlyList<FolderSessionPendingMerge> PendingMerges)
{
    /// <summary>
    /// Only repositories with a pending merge are kept; an empty list means no merge card.
    /// </summary>
    public static FolderSessionRecoveryFacts From(Application.Dto.FolderSessions.FolderSessionDetail detail) => new(detail.ManifestProblem, detail.IsOpenElsewhere, detail.Repositories.Where(r => r.HasPendingMerge).Select(r => new FolderSessionPendingMerge(r.RelativePath, r.WorktreeId, r.SourceBranch)).ToList());
}

public partial class FolderSessionNodeViewModel : WorkspaceRowViewModel
{
    private FolderNodeViewModel? _folder;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WorkspaceDisplayName), nameof(WorkspaceTooltip), nameof(WorkspaceAccessibleName))] private string displayName = string.Empty;
    [ObservableProperty] private FolderSessionState state;
    [ObservableProperty] private FolderSessionRecoveryReason? recoveryReason;
    [ObservableProperty] private DateTime createdAt;
    [ObservableProperty] private DateTime? cleanupRequestedAt;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowStoppedWithZensavexCard))] private bool agentStoppedWithZensavex;
    [ObservableProperty] private FolderSessionRecoveryFacts? recoveryFacts;
    [ObservableProperty] private bool isRemovingHere;
    public Guid Id { get; }
    public Guid FolderId { get; }
    public string SessionKey { get; }
    public FolderNodeViewModel? Folder
    {
        get => _folder;
        internal set
        {
            // Reference comparison, so a different folder object with equal content still counts
            // as a change.
            if (ReferenceEquals(_folder, value)) return;
            _folder = value;
            OnPropertyChanged(nameof(Folder));
            OnPropertyChanged(nameof(WorkspaceTooltip));
            OnPropertyChanged(nameof(InboxContext));
            // The card depends on the folder, so it is recomputed whenever the folder reference
            // changes; the same instance assigned again raises nothing.
            UpdateRecoveryCard();
        }
    }
    public IReadOnlyList<FolderSessionRepoSummary> Repositories { get; private set; } = Array.Empty<FolderSessionRepoSummary>();
    public FolderSessionNodeViewModel(FolderSessionSummary summary) { Id = summary.Id; FolderId = summary.FolderId; SessionKey = summary.SessionKey; Apply(summary); }
    public void Apply(FolderSessionSummary summary)
    {
        DisplayName = summary.DisplayName; Path = summary.WorkspaceRoot; State = summary.State;
        RecoveryReason = summary.RecoveryReason; CreatedAt = summary.CreatedAt; CleanupRequestedAt = summary.CleanupRequestedAt; LastActivityAt = summary.StateChangedAt;
        // An empty harness kind in the summary keeps the value already held rather than blanking
        // it.
        if (!string.IsNullOrEmpty(summary.HarnessKind)) HarnessKind = summary.HarnessKind;
        Repositories = summary.Repos;
        // Apply sets several properties whose own change handlers each call RaiseStateDerived;
        // this final call also covers properties such as Repositories and Path that have no
        // handler.
        RaiseStateDerived();
    }
    internal bool ApplyCompositeReview(int count, long ticket, DateTime nowUtc) => ApplyReviewCountCore(count, null, ticket, nowUtc);
    public bool IsPreparing => State == FolderSessionState.Preparing;
    public bool IsApplying => State == FolderSessionState.Applying;
    public bool NeedsRecovery => State == FolderSessionState.NeedsRecovery;
    /// <summary>
    /// A requested cleanup blocks launching regardless of what the state alone would allow.
    /// </summary>
    public bool CanLaunchAgent => CleanupRequestedAt is null && FolderSession.CanLaunchAgent(State);
    public bool OwesApplyRecovery => State == FolderSessionState.NeedsRecovery && RecoveryReason is FolderSessionRecoveryReason.NativeApplyInterrupted or FolderSessionRecoveryReason.NativeApplyFailed;
    /// <summary>
    /// Order matters: an open-elsewhere session shows that card even in NeedsRecovery; any
    /// NeedsRecovery reason outside the listed ones falls to Unreadable; removal outranks the
    /// stopped and merge cards, and returns null when removal started here.
    /// </summary>
    public FolderSessionRecoveryKind? RecoveryKind => RecoveryFacts?.IsOpenElsewhere == true ? FolderSessionRecoveryKind.OpenElsewhere : State == FolderSessionState.NeedsRecovery ? RecoveryReason is FolderSessionRecoveryReason.PrepareInterrupted or FolderSessionRecoveryReason.PrepareFailed ? FolderSessionRecoveryKind.Preparation : RecoveryReason is FolderSessionRecoveryReason.NativeApplyInterrupted or FolderSessionRecoveryReason.NativeApplyFailed ? FolderSessionRecoveryKind.Apply : RecoveryReason == FolderSessionRecoveryReason.MetadataUnreadable && RecoveryFacts?.ManifestProblem == FolderSessionManifestProblem.NewerSchema ? FolderSessionRecoveryKind.NewerSchema : FolderSessionRecoveryKind.Unreadable : IsBeingRemoved ? (IsRemovingHere ? null : FolderSessionRecoveryKind.CleanupPending) : ShowStoppedWithZensavexCard ? FolderSessionRecoveryKind.StoppedWithZensavex : RecoveryFacts?.PendingMerges is { Count: > 0 } ? FolderSessionRecoveryKind.PendingMerge : null;
    public FolderSessionRecoveryCard? RecoveryCard { get; private set; }
    public bool HasRecoveryCard => RecoveryCard is not null;
    /// <summary>
    /// With IsBeingRemoved false, a session with no recovery kind or only a pending merge can still
    /// be opened.
    /// </summary>
    public bool ShowOpenButton => !IsBeingRemoved && RecoveryKind is null or FolderSessionRecoveryKind.PendingMerge;
    /// <summary>
    /// Discard is offered only when nothing blocks it or the metadata cannot be read by this build.
    /// </summary>
    public bool ShowDiscardButton => !IsBeingRemoved && RecoveryKind is null or FolderSessionRecoveryKind.Unreadable or FolderSessionRecoveryKind.NewerSchema;
    public bool ShowStoppedWithZensavexCard => AgentStoppedWithZensavex && State == FolderSessionState.Review && !IsBeingRemoved;
    public string StateText => IsBeingRemoved ? "Removing…" : State switch { FolderSessionState.Preparing => "Preparing…", FolderSessionState.Ready => "Ready", FolderSessionState.InProgress => "Running", FolderSessionState.Review => "Review", FolderSessionState.Applying => "Applying…", FolderSessionState.Applied => "Done", FolderSessionState.NeedsRecovery => "Needs recovery", _ => State.ToString() };
    /// <summary>
    /// The chip is hidden only for InProgress and Review, unless the session is being removed.
    /// </summary>
    public bool ShowStateChip => IsBeingRemoved || State is not (FolderSessionState.InProgress or FolderSessionState.Review);
    public override string WorkspaceDisplayName => DisplayName;
    /// <summary>
    /// The first line carries the agent's failure message, cut by FirstLine to at most 120
    /// characters, when one exists; otherwise it carries agent status, or the session state when no
    /// agent status is set.
    /// </summary>
    public override string WorkspaceTooltip { get { var l = new List<string>(3); if (IsAgentFailed && FirstLine(AgentMessage, 120) is { } d) l.Add($"{HarnessDisplayName} · {AgentStatusText}: {d}"); else l.Add(HasAgentStatus ? HarnessDisplayName + " · " + AgentStatusText : HarnessDisplayName + " · " + StateText); l.Add(Folder is { } f ? "Folder session · " + f.DisplayName : "Folder session"); l.Add(Path); return string.Join("\n", l); } }
    /// <summary>
    /// The state text is spoken only when the chip is visible, so screen readers match what is
    /// shown.
    /// </summary>
    public override string WorkspaceAccessibleName => ShowStateChip ? base.WorkspaceAccessibleName + ", " + StateText : base.WorkspaceAccessibleName;
    /// <summary>
    /// Inbox entries group under the folder name, falling back to the session's own name when no
    /// folder is attached.
    /// </summary>
    public override string InboxContext => Folder?.DisplayName ?? DisplayName;
    /// <summary>
    /// Leaving Review clears the stopped-with-Zensavex flag, so a later return to Review never shows a
    /// stale card; that assignment raises its own change before the derived values are refreshed
    /// here.
    /// </summary>
    partial void OnStateChanged(FolderSessionState value) { if (value != FolderSessionState.Review) AgentStoppedWithZensavex = false; RaiseStateDerived(); }
    partial void OnRecoveryReasonChanged(FolderSessionRecoveryReason? value) => RaiseStateDerived();
    partial void OnCleanupRequestedAtChanged(DateTime? value) => RaiseStateDerived();
    partial void OnAgentStoppedWithZensavexChanged(bool value) => RaiseStateDerived();
    partial void OnRecoveryFactsChanged(FolderSessionRecoveryFacts? value) => RaiseStateDerived();
    partial void OnIsRemovingHereChanged(bool value) => RaiseStateDerived();
    private void UpdateRecoveryCard() { var next = FolderSessionRecoveryCards.For(this); if (FolderSessionRecoveryCards.SameCard(RecoveryCard, next)) return; RecoveryCard = next; OnPropertyChanged(nameof(RecoveryCard)); OnPropertyChanged(nameof(HasRecoveryCard)); }
    private void RaiseStateDerived()
    {
        OnPropertyChanged(nameof(IsPreparing)); OnPropertyChanged(nameof(IsApplying));
        OnPropertyChanged(nameof(NeedsRecovery)); OnPropertyChanged(nameof(IsBeingRemoved));
        OnPropertyChanged(nameof(CanLaunchAgent)); OnPropertyChanged(nameof(OwesApplyRecovery));
        OnPropertyChanged(nameof(RecoveryKind)); OnPropertyChanged(nameof(ShowOpenButton)); OnPropertyChanged(nameof(ShowDiscardButton));
        // The card is rebuilt after the recovery-kind notifications and only replaced when
        // SameCard says it differs, so an unchanged card raises no RecoveryCard or HasRecoveryCard
        // change.
        UpdateRecoveryCard();
        OnPropertyChanged(nameof(StateText)); OnPropertyChanged(nameof(ShowStateChip));
        OnPropertyChanged(nameof(ShowStoppedWithZensavexCard));
        OnPropertyChanged(nameof(WorkspaceTooltip)); OnPropertyChanged(nameof(WorkspaceAccessibleName));
    }
}
