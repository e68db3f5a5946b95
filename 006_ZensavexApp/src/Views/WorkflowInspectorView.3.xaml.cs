using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
}
