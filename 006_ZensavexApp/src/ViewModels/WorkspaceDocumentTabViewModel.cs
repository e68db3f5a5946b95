namespace Zensavex.App.ViewModels;

// Written from its callers (AiPanelViewModel.DocumentTab and the tab strip that lists it beside
// the Git and repo-skills tabs); none was in the first commit. It follows WorkspaceSkillsTabViewModel.

/// <summary>
/// The workspace-document tab, which shows <see cref="AiPanelViewModel.WorkspaceDocument"/> and which the user may close.
/// </summary>
public sealed class WorkspaceDocumentTabViewModel : WorkspaceTabViewModel
{
    internal const string TabKey = "workspace:document";

    public WorkspaceDocumentTabViewModel(AiPanelViewModel panel)
        : base(panel, TabKey) { }

    public override string Title => Panel.WorkspaceDocument.FileName;

    public override string Tooltip => Panel.WorkspaceDocument.DisplayPath;

    public override Lucide.Avalonia.LucideIconKind Glyph => Lucide.Avalonia.LucideIconKind.FileText;

    /// <summary>
    /// Follows the panel's document selection; only selecting the tab is passed on to the panel.
    /// </summary>
    public override bool IsSelected
    {
        get => Panel.IsDocumentTabSelected;
        set
        {
            if (value)
                Panel.IsDocumentTabSelected = true;
        }
    }

    /// <inheritdoc />
    public override bool IsCloseable => true;

    /// <inheritdoc />
    protected override void CloseCore()
    {
        if (Panel.IsDocumentTabSelected)
            Panel.SelectedWorkspaceTab = WorkspaceTab.Ai;
        Panel.DocumentTabOpened = false;
    }
}
