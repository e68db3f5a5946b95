namespace Zensavex.App.ViewModels;

/// <summary>
/// The repo-skills tab, which the user may close.
/// </summary>
public sealed class WorkspaceSkillsTabViewModel : WorkspaceTabViewModel
{
    internal const string TabKey = "workspace:skills";

    public WorkspaceSkillsTabViewModel(AiPanelViewModel panel)
        : base(panel, TabKey) { }

    public override string Title => "Repo skills";

    public override Lucide.Avalonia.LucideIconKind Glyph => Lucide.Avalonia.LucideIconKind.Sparkles;

    /// <summary>
    /// Follows the panel's repo-skills selection; only selecting the tab is
    /// passed on to the panel.
    /// </summary>
    public override bool IsSelected
    {
        get => Panel.IsSkillsTabSelected;
        // Setting the tab to false is ignored here; only setting it to true changes the panel.
        set
        {
            if (value)
                Panel.IsSkillsTabSelected = true;
        }
    }

    /// <inheritdoc />
    public override bool IsCloseable => true;

    /// <inheritdoc />
    protected override void CloseCore() => Panel.CloseRepoSkillsTab();
}
