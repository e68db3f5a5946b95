using Zensavex.Application.Dto.Automation;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Host context flows through immutable seams, not ambient settings access.
/// </summary>
public sealed class WorkflowSurfaceHost
{
    /// <summary>
    /// Dispatch is required and fixed for the host's lifetime; Look may be left at its default.
    /// </summary>
    public WorkflowSurfaceHost(Func<WorkflowEditorIntent, WorkflowEditResult> dispatch)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        Dispatch = dispatch;
    }

    public WorkflowSurfaceLook Look { get; init; }

    public Func<WorkflowEditorIntent, WorkflowEditResult> Dispatch { get; }
}

public abstract class WorkflowSurfaceViewModel : ObservableObject
{
    private readonly WorkflowSurfaceHost _host;

    protected WorkflowSurfaceViewModel(WorkflowSurfaceHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
    }

    /// <summary>
    /// Read through the host on every access rather than copied, so all surfaces on one host show
    /// the same look.
    /// </summary>
    public WorkflowSurfaceLook Look => _host.Look;

    /// <summary>
    /// Pushes the current produced state. Each representation reconciles its own presentation.
    /// </summary>
    public abstract void Update(WorkflowSurfaceState state);

    /// <summary>The representation's current selection.</summary>
    public abstract WorkflowSelection Selection { get; }

    /// <summary>
    /// Implementations decide whether to raise SelectionChanged; the base class never raises it by
    /// itself.
    /// </summary>
    public abstract void Select(WorkflowSelection selection);

    public event EventHandler? SelectionChanged;

    /// <summary>
    /// True while the representation's inspector holds the keyboard for actual text entry. The window
    /// uses this to yield Cmd+S to a field's own formatting instead of routing it as a document save.
    /// </summary>
    public virtual bool IsEditingText => false;

    /// <summary>
    /// Derived classes raise this after their selection changes, so window listeners can read
    /// Selection in the handler.
    /// </summary>
    protected void OnSelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Every edit goes through the host's single dispatcher; a null intent throws here before the
    /// host sees it.
    /// </summary>
    protected WorkflowEditResult Dispatch(WorkflowEditorIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        return _host.Dispatch(intent);
    }

    /// <summary>Brings the node to a commanded selection: lane to it, selected, inspector open.</summary>
    public abstract void RevealNode(string id);
}
