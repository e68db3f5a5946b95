using Zensavex.Application.Dto.Automation;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The seam every graph surface implementation satisfies and the editor routes
/// to. Edits are dispatched through the host.
/// </summary>
public abstract class WorkflowSurfaceViewModel : ObservableObject
{
    /// <summary>
    /// Kept private so subclasses reach the host only through Dispatch, which checks the intent
    /// first.
    /// </summary>
    private readonly WorkflowSurfaceHost _host;

    /// <summary>
    /// Replaces the projection the editor declared current.
    /// </summary>
    public abstract void Update(WorkflowSurfaceState state);

    /// <summary>The editor's current selection.</summary>
    public abstract WorkflowSelection Selection { get; }

    /// <summary>Programmatic selection (host action or reveal).</summary>
    public abstract void Select(WorkflowSelection selection);

    /// <summary>Scrolls a node into view without changing selection.</summary>
    public abstract void RevealNode(string id);

    /// <summary>Creates the VM over its host; implementations route edits through it.</summary>
    protected WorkflowSurfaceViewModel(WorkflowSurfaceHost host)
    {
        // Null is rejected at construction, so Dispatch never has to check the host.
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
    }

    /// <summary>Raised when the selection changes through user interaction. Implementations raise it.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>True while the surface is presenting a node's title for inline editing.</summary>
    public virtual bool IsEditingText => false;

    /// <summary>For implementations: raises <see cref="SelectionChanged"/>.</summary>
    protected void OnSelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Routes one editor intent through the host and returns its result.</summary>
    protected WorkflowEditResult Dispatch(WorkflowEditorIntent intent)
    {
        // A null intent throws here before reaching the host callback.
        ArgumentNullException.ThrowIfNull(intent);
        // The host's result is returned unchanged; whether an edit applied is decided there, not
        // by the surface.
        return _host.Dispatch(intent);
    }
}
