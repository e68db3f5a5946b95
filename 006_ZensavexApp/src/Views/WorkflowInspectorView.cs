/*
 * Drains captures on each tick of a timer started at construction and stopped on unload, and
 * builds six-pixel-spaced stack panels for sections.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        _timer.Tick += (_, _) => DrainCaptures();
        _timer.Start();
        // Stopping here ends the tick-driven draining once the control is unloaded.
        Unloaded += (_, _) => _timer.Stop();
    }

    private static StackPanel CreateSectionStack()
    {
        return new StackPanel
        {
            Spacing = 6
        };
    }
}
