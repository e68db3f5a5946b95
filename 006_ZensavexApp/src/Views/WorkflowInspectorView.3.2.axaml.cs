/*
 * Constructs the workflow inspector control by loading the visual tree declared in its matching
 * Avalonia markup.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
  public WorkflowInspectorView()
  {
    // Named elements from the markup are unavailable until this call builds them.
    InitializeComponent();
  }
}
