using Avalonia.Controls;
using Avalonia.Input;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Displays the workflow inspector table of definition and state pairs.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
}
