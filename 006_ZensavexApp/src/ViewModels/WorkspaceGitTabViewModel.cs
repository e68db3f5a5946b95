namespace Zensavex.App.ViewModels;

/// <summary>
/// The Git tab: the checkout's git work. Its detail mirrors the panel's
/// <see cref="AiPanelViewModel.GitDetail"/>, whose facts the commit header
/// and the Changes panel read as well.
/// </summary>
public sealed class WorkspaceGitTabViewModel : WorkspaceTabViewModel
{
    internal const string TabKey = "workspace:git";

    /// <summary>
    /// The key is kept in the tab's own TabKey constant and passed to the base constructor.
    /// </summary>
    public WorkspaceGitTabViewModel(AiPanelViewModel panel)
        : base(panel, TabKey) { }

    public override string Title => "Git";

    public override Lucide.Avalonia.LucideIconKind Glyph => Lucide.Avalonia.LucideIconKind.GitBranch;

    /// <summary>
    /// The panel's single git controller. The top-bar tab's header names the
    /// same facts the commit header beside it does, so they must read one
    /// source rather than two copies.
    /// </summary>
    public override WorktreeDetailViewModel? GitDetail => Panel.GitDetail;

    /// <summary>
    /// The ring names the session whose worktree the git work is checked out
    /// into; the file-review session wins while the docked header is reviewing
    /// a Folder, so the ring and the commit header never name different ones.
    /// </summary>
    public override WorkspaceRowViewModel? ReviewBadgeNode =>
        (WorkspaceRowViewModel?)Panel.FolderReview?.Session ?? Panel.GitDetail?.Node;

    /// <summary>
    /// Follows the panel's Git tab selection; only selecting the tab is passed
    /// on to the panel.
    /// </summary>
    public override bool IsSelected
    {
        get => Panel.IsGitTabSelected;
        // Setting the tab to false is ignored; it is deselected only when the panel selects
        // another tab.
        set
        {
            if (value)
                Panel.IsGitTabSelected = true;
        }
    }

    /// <summary>
    /// Re-announces the two properties whose getters follow
    /// <see cref="AiPanelViewModel.GitDetail"/> on the panel's hand-off, so the
    /// top-bar tab's header dot and review ring refresh exactly as the docked
    /// commit header's do.
    /// </summary>
    internal void RaiseGitDetailChanged()
    {
        // Both properties have to be raised, since the review ring falls back to GitDetail.Node
        // when no folder review is active.
        OnPropertyChanged(nameof(GitDetail));
        OnPropertyChanged(nameof(ReviewBadgeNode));
    }
}
