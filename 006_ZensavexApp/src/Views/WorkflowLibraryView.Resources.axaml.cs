using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowLibraryView : UserControl
{
    /// <summary>
    /// A menu row that keyboard navigation may land on: marked as a menu row,
    /// visible and enabled.
    /// </summary>
    private static readonly Func<Button, bool> IsNavigableMenuRow =
        b => b.Classes.Contains(MenuRowClass) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled;

    /// <summary>
    /// Brush converters and the template for workflow template choices used by
    /// the library layout.
    /// </summary>
    private void AddLibraryResources()
    {
    // The keys must match the names the layout looks up, and assigning through the indexer
    // replaces any entry already under that key instead of throwing.
    Resources["Tone"] = new NavToneBrushConverter();
    Resources["Trigger"] = new WorkflowTriggerBrushConverter();
    // The type argument makes this template match only WorkflowTemplateChoice items; each shows its name.
    Resources["WorkflowTemplateChoiceTemplate"] = new FuncDataTemplate<WorkflowTemplateChoice>((_, _) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(WorkflowTemplateChoice.Name)) });
    }
}
