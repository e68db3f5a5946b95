using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Zensavex.Application.Dto;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A folder node in the source tree. Watched folders the user added are roots;
/// when one lives inside a repository its files stay with that repository and
/// the folder shows up under it.
/// </summary>
public partial class FolderNodeViewModel : SourceNodeViewModel
{
    public Guid Id { get; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenFolderTooltip))]
    private string canonicalPath = string.Empty;
    [ObservableProperty] private DateTime addedAt;

    /// <summary>
    /// The nearest repository containing <see cref="CanonicalPath"/>, or null
    /// for a folder of its own.
    /// </summary>
    [ObservableProperty] private string? insideRepositoryRoot;

    /// <summary>Sessions in this folder that touch files. New-style only.</summary>
    public ObservableCollection<FolderSessionNodeViewModel> Sessions { get; } = new();

    /// <summary>Legacy chat-only sessions. Not new-style sessions, so they
    /// never count as unreviewed changes.</summary>
    public ObservableCollection<StandaloneSessionNodeViewModel> LinkSessions { get; } = new();

    /// <summary>Timestamp last persisted on the folder record itself; used once
    /// every child session has been deleted and LastActivityAt is empty.</summary>
    public DateTime? PersistedLastAgentActivityAt { get; private set; }

    /// <summary>
    /// Latest activity across every child session; used to bump this folder to the
    /// top of the "last active" list. Falls back to the persisted timestamp so a
    /// folder's recency survives all its child sessions being deleted.
    /// </summary>
    public DateTime? LastAgentActivityAt
    {
        get
        {
            // Both session lists are merged so link sessions also keep the folder recent; Max over
            // the nullable values returns null when both lists are empty.
            IEnumerable<DateTime?> childActivity = Sessions.Select(s => (DateTime?)s.LastActivityAt)
                .Concat(LinkSessions.Select(s => (DateTime?)s.LastActivityAt));
            DateTime? newest = childActivity.Max();
            if (newest is null)
            {
                return PersistedLastAgentActivityAt;
            }
            // The persisted timestamp still wins when it is newer than every child, so deleting
            // the most recent session never moves the folder down the list.
            return PersistedLastAgentActivityAt is { } persisted && persisted > newest
                ? persisted
                : newest;
        }
    }

    /// <summary>Folders sort by their own recorded agent activity.</summary>
    public override DateTime? LastActivity => LastAgentActivityAt;

    /// <summary>
    /// True when any session in an isolated folder has its working folder gone
    /// and its changes were never applied -- the one situation that actually
    /// loses work. Direct folders have nothing to recover (the folder was never
    /// gone), so they never need attention. Drives a rare badge on the folder
    /// row so an unapplied working copy is not forgotten.
    /// </summary>
    public bool NeedsAttention =>
        ShowIsolatedSessions && Sessions.Any(s => s.NeedsRecovery);

    /// <summary>Whether this folder has anything to show under it at all (links or sessions).</summary>
    public bool HasSessions => Sessions.Count > 0 || LinkSessions.Count > 0;

    /// <summary>True when the folder has neither links nor sessions; drives a small placeholder row.</summary>
    public bool HasNoSessions => !HasSessions;

    /// <summary>True for an isolated-copy folder — sessions work on their own copy of this folder.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsAttention), nameof(ShowNoSessionsText), nameof(NoSessionsText), nameof(FooterText))]
    private bool showIsolatedSessions;

    /// <summary>
    /// Whether the shared <c>NoSessionsRowTemplate</c> should show its single
    /// "No sessions yet" row at all. False once there is already at least one
    /// session for that mode to show instead.
    /// </summary>
    public bool ShowNoSessionsText => LinkSessions.Count == 0 && (!ShowIsolatedSessions || Sessions.Count == 0);

    /// <summary>Matches the footer text below for the same mode.</summary>
    public string NoSessionsText => ShowIsolatedSessions
        ? "No sessions yet. Start one to let an agent work on an isolated copy of this folder."
        : "No sessions yet. Start one to run an agent directly in this folder.";

    /// <summary>Accent-colored note under the sessions list explaining folder vs. isolated-folder sessions apply changes to.</summary>
    public string FooterText => ShowIsolatedSessions
        ? "Zensavex never changes this folder until you apply changes from a session's review."
        : "Agents work directly in this folder: their edits change your files right away.";

    /// <summary>Tooltip for the folder row: "Open folder" plus the canonical path, so the action is clear and the full path is one glance away.</summary>
    public string OpenFolderTooltip => $"Open folder\n{CanonicalPath}";

    /// <summary>Raises the properties derived from Sessions/LinkSessions; also called after they are populated in bulk.</summary>
    internal void RaiseSessionsDerived()
    {
        // These properties are computed from the collections and have no backing fields, so
        // nothing else raises their change notifications; any new property derived from Sessions
        // or LinkSessions has to be added here.
        OnPropertyChanged(nameof(NeedsAttention));
        OnPropertyChanged(nameof(HasSessions));
        OnPropertyChanged(nameof(HasNoSessions));
        OnPropertyChanged(nameof(ShowNoSessionsText));
    }

    private void OnSessionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Fires for each single add or remove, so a bulk fill raises the derived properties once
        // per item in addition to the explicit call afterwards.
        RaiseSessionsDerived();
    }

    public FolderNodeViewModel(FolderSummary summary)
    {
        Id = summary.Id;
        // Both handlers are attached before Apply runs, so sessions added during or after
        // construction keep the badge and placeholder in sync.
        Sessions.CollectionChanged += OnSessionsChanged;
        LinkSessions.CollectionChanged += OnSessionsChanged;
        Apply(summary);
    }

    public void Apply(FolderSummary summary)
    {
        DisplayName = summary.DisplayName;
        CanonicalPath = summary.SourceRoot;
        AddedAt = summary.AddedAt;
        InsideRepositoryRoot = summary.InsideRepositoryRoot;
        // A summary with no activity timestamp leaves the persisted value as it is instead of
        // clearing it.
        if (summary.LastAgentActivityAt is { } lastActivity)
        {
            BumpPersistedAgentActivity(lastActivity);
        }
    }

    /// <summary>
    /// Moves <see cref="PersistedLastAgentActivityAt"/> to <paramref name="timestamp"/>
    /// when <see cref="Repository.Supersedes"/> says it is the newer one.
    /// </summary>
    public void BumpPersistedAgentActivity(DateTime timestamp)
    {
        // The persisted timestamp only ever moves when Repository.Supersedes approves, so an older
        // summary applied later cannot overwrite a newer timestamp.
        if (Repository.Supersedes(PersistedLastAgentActivityAt, timestamp))
        {
            // Plain property with no change notification: callers that bump it must raise
            // LastActivity themselves for the sort order to update.
            PersistedLastAgentActivityAt = timestamp;
        }
    }
}
