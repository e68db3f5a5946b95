using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// A view over one workflow's run that can hand keyboard focus to its own surface.
/// </summary>
public abstract class WorkflowSurfaceView : UserControl
{
	/// <summary>move keyboard focus to the surface itself.</summary>
	public abstract void FocusSurface();
}
