using System;
using System.Linq;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A recent folder shown in the sidebar's flat recent folder-path list.
/// </summary>
public partial class FolderNodeViewModel : SourceNodeViewModel
{
    public Guid Id { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenFolderTooltip))]
    public partial string CanonicalPath { get; set; } = string.Empty;

    [ObservableProperty]
    public partial DateTime AddedAt { get; set; }

    /// <summary>
    /// Agent sessions belonging to this folder.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FolderSessionNodeViewModel> Sessions { get; } = new();

    /// <summary>
    /// Most recent agent CLI activity for this folder from persisted sessions.
    /// </summary>
    public DateTime? PersistedLastAgentActivityAt { get; private set; }

    public DateTime? LastAgentActivityAt
    {
        get
        {
            // Max over nullable values skips nulls, so sessionLast is null only when there are no
            // sessions or none has an activity time.
            DateTime? sessionLast = Sessions.Count > 0
                ? Sessions.Max(s => s.LastActivityAt)
                : null;
            if (sessionLast is null)
            {
                return PersistedLastAgentActivityAt;
            }

            if (PersistedLastAgentActivityAt is not { } persisted)
            {
                return sessionLast;
            }

            // The later of the live session activity and the persisted activity wins, so a stale
            // persisted value never hides newer session activity.
            return sessionLast.Value > persisted ? sessionLast.Value : persisted;
        }
    }

    public override DateTime? LastActivity => LastAgentActivityAt;

    /// <summary>
    /// Tooltip text naming the folder that would be opened.
    /// </summary>
    public string OpenFolderTooltip => "Open folder\n" + CanonicalPath;

    /// <summary>
    /// Raised from OnSessionsChanged only on add/remove; a change to NeedsRecovery on an existing
    /// session needs RaiseSessionsDerived called explicitly.
    /// </summary>
    public bool NeedsAttention => Sessions.Any(s => s.NeedsRecovery);

    public bool HasSessions => Sessions.Count > 0;

    public bool HasNoSessions => Sessions.Count == 0;

    /// <summary>
    /// The repository root that contains the recorded folder, or null when
    /// the folder lies outside every known repository.
    /// </summary>
    [ObservableProperty]
    public partial string? InsideRepositoryRoot { get; set; }

    public FolderNodeViewModel(FolderSummary summary)
    {
        Id = summary.Id;
        // Subscribed before Apply so derived session bindings stay current from the first change
        // on.
        Sessions.CollectionChanged += OnSessionsChanged;
        Apply(summary);
    }

    public void Apply(FolderSummary summary)
    {
        DisplayName = summary.DisplayName;
        CanonicalPath = summary.SourceRoot;
        AddedAt = summary.AddedAt;
        InsideRepositoryRoot = summary.InsideRepositoryRoot;
        // A missing timestamp never clears the persisted activity; it can only move forward
        // through BumpPersistedAgentActivity.
        if (summary.LastAgentActivityAt is { } agentActivity)
        {
            BumpPersistedAgentActivity(agentActivity);
        }
    }

    /// <summary>
    /// Merges a persisted agent/session activity timestamp, taking it only when
    /// it supersedes the current one. Callers use this when a single session
    /// summary is persisted without a full folder <see cref="Apply"/>.
    /// </summary>
    public void BumpPersistedAgentActivity(DateTime timestamp)
    {
        // Whether an equal or earlier timestamp is accepted depends on Repository.Supersedes.
        if (Repository.Supersedes(PersistedLastAgentActivityAt, timestamp))
        {
            PersistedLastAgentActivityAt = timestamp;
        }
    }

    /// <summary>
    /// Re-raises folder-node bindings that read through <see cref="Sessions"/>.
    /// </summary>
    internal void RaiseSessionsDerived()
    {
        OnPropertyChanged(nameof(NeedsAttention));
        OnPropertyChanged(nameof(HasSessions));
        OnPropertyChanged(nameof(HasNoSessions));
    }

    private void OnSessionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => RaiseSessionsDerived();
}
