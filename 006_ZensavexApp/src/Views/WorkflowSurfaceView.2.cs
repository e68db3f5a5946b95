using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Base for host-mounted workflow surfaces. The shell uses it to focus
/// the right control after a surface is mounted.
/// </summary>
public abstract class WorkflowSurfaceView : UserControl
{
    /// <summary>
    /// Subclasses choose which control gets focus; call only after the surface is mounted.
    /// </summary>
    public abstract void FocusSurface();
}
