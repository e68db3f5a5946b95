using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One repository tile on the dashboard home. Carries the metadata columns
/// plus the latest issue/attention snapshots.
/// </summary>
public partial class DashboardRepoRowViewModel : ObservableObject
{
    /// <summary>Backing repository node.</summary>
    public RepositoryNodeViewModel Node { get; }

    /// <summary>
    /// The node is kept by reference; the derived labels read it on every get and raise no change
    /// notification themselves.
    /// </summary>
    public DashboardRepoRowViewModel(RepositoryNodeViewModel node)
    {
        Node = node;
    }

    /// <summary>Display name.</summary>
    public string Name => Node.DisplayName;

    /// <summary>Org label shown under the name; empty for local repositories.</summary>
    public string OrgLabel => Node.OriginGroup;

    /// <summary>Number of agent workspaces of the repository.</summary>
    public int WorkspaceCount => Node.AgentWorkspaces.Count;

    /// <summary>Pluralized workspace count for the secondary metadata line.</summary>
    public string WorkspacesLabel => WorkspaceCount == 1 ? "1 workspace" : $"{WorkspaceCount} workspaces";

    /// <summary>Last-activity label: "now", "12m ago", "3h ago", "5d ago",
    /// "2mo ago", or "No activity".</summary>
    public string LastActivityLabel
    {
        get
        {
            // The in-memory activity time wins when present; the persisted value covers
            // repositories with no activity since the app started.
            var t = Node.LastAgentActivityAt ?? Node.PersistedLastAgentActivityAt;
            if (t is null)
            {
                // IsActive uses the same fallback order, so a row reading "No activity" is never
                // active unless an agent is live.
                return "No activity";
            }
            // ToUniversalTime treats an Unspecified kind as local time, so both sides of the
            // subtraction are UTC before comparing.
            var ago = DateTime.UtcNow - t.Value.ToUniversalTime();
            // A timestamp in the future gives a negative span, which lands here and reads "now".
            if (ago.TotalMinutes < 1)
            {
                return "now";
            }
            if (ago.TotalHours < 1)
            {
                // Each bucket truncates rather than rounds: 59.9 minutes reads "59m ago" and 1.99
                // hours reads "1h ago".
                return $"{(int)ago.TotalMinutes}m ago";
            }
            if (ago.TotalDays < 1)
            {
                return $"{(int)ago.TotalHours}h ago";
            }
            if (ago.TotalDays < 30)
            {
                return $"{(int)ago.TotalDays}d ago";
            }
            // Months are counted as 30-day blocks, so 45 days reads "1mo ago" and 59 days still
            // reads "1mo ago".
            return $"{(int)(ago.TotalDays / 30)}mo ago";
        }
    }

    /// <summary>Latest issue lines snapshot; null until the first fetch
    /// lands.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIssues), nameof(HasAttention),
        nameof(IsActive), nameof(IssuesEmptyLabel))]
    public partial string? Issues { get; set; }

    /// <summary>True when the issue snapshot holds text to render.</summary>
    public bool HasIssues => !string.IsNullOrEmpty(Issues);

    /// <summary>Empty-state line for the repo tooltip: "No issues" once an
    /// issue snapshot is present, "Unavailable" otherwise.</summary>
    public string IssuesEmptyLabel => Issues is not null ? "No issues" : "Unavailable";

    /// <summary>True when at least one workspace holds a live agent session —
    /// the dashboard's live/idle discriminator.</summary>
    public bool HasLiveAgent => Node.AgentWorkspaces.Any(w => w.IsAgentActive);

    /// <summary>True when health attention is flagged or any workspace has an
    /// agent waiting.</summary>
    public bool HasAttention => HasHealthAttention || Node.AgentWorkspaces.Any(w => w.IsAgentWaiting);

    /// <summary>Latest health attention snapshot. Unlike
    /// <see cref="HasAttention"/>, this does not depend on in-memory agent
    /// sessions.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttention), nameof(IsActive))]
    public partial bool HasHealthAttention { get; set; }

    /// <summary>Live, or activity inside the last two weeks.</summary>
    public bool IsActive => HasLiveAgent ||
        (Node.LastAgentActivityAt ?? Node.PersistedLastAgentActivityAt) is { } t &&
        DateTime.UtcNow - t.ToUniversalTime() < TimeSpan.FromDays(14);
}
