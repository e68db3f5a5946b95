using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using Zensavex.Domain;

namespace Zensavex.App.Views;

/// <summary>
/// View for displaying workflow runs in a list.
/// </summary>
public partial class WorkflowRunsView : UserControl
{
    /// <summary>
    /// Static, so every view and row shares one converter instance.
    /// </summary>
    private static readonly NavToneBrushConverter ToneBrushConverter = new();

    /// <summary>
    /// Only WorkflowRunRowViewModel items match this template; the name scope argument is ignored.
    /// </summary>
    private static IDataTemplate CreateRunRowTemplate() =>
        new FuncDataTemplate<WorkflowRunRowViewModel>((run, _) => BuildRunRow(run));
}
