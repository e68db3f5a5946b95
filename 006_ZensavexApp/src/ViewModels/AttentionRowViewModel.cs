using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row in the dashboard attention digest. Rows nest under their
/// repository group; <see cref="Kind"/> drives the icon and tone.
/// </summary>
/// <param name="Kind">What kind of attention this row carries.</param>
/// <param name="RepositoryName">Display name of the owning repository.</param>
/// <param name="Label">Primary row text: workspace display label, or branch
/// name for branch-scoped rows.</param>
/// <param name="ActionLabel">Short verb shown for non-default attention
/// actions ("review", "rebase"); empty when there is no extra action.</param>
/// <param name="Repository">Owning repository node.</param>
/// <param name="Workspace">Owning workspace node, or null for repo-scoped
/// conditions, which activate the repository.</param>
public sealed record AttentionRowViewModel(
    AttentionKind Kind,
    string RepositoryName,
    string Label,
    string ActionLabel,
    RepositoryNodeViewModel Repository,
    WorktreeNodeViewModel? Workspace)
{
    /// <summary>True when this row activates a specific workspace rather than
    /// the repository.</summary>
    public bool IsWorkspaceRow => Workspace is not null;

    /// <summary>The kind's icon, so an attention signal looks the same
    /// wherever it is shown.</summary>
    public LucideIconKind Icon => Kind switch
    {
        AttentionKind.AgentWaiting => LucideIconKind.Bell,
        AttentionKind.AgentDone => LucideIconKind.CircleCheck,
        AttentionKind.Conflict => LucideIconKind.GitMerge,
        AttentionKind.Diverged => LucideIconKind.GitCompareArrows,
        AttentionKind.Unpushed => LucideIconKind.CloudUpload,
        AttentionKind.AgentFailed => LucideIconKind.CircleAlert,
        _ => LucideIconKind.CircleAlert,
    };

    /// <summary>Theme-resource key for the kind's tone.</summary>
    public string ToneKey => Kind switch
    {
        AttentionKind.AgentWaiting => "ToneAmberBrush",
        AttentionKind.AgentDone => "ToneGreenBrush",
        AttentionKind.Conflict => "ToneRedBrush",
        AttentionKind.Diverged => "ToneAmberBrush",
        AttentionKind.Unpushed => "ToneGreenBrush",
        AttentionKind.AgentFailed => "ToneRedBrush",
        _ => "ToneRedBrush",
    };
}
