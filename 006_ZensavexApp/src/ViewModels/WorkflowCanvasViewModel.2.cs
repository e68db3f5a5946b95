using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The node canvas's view model: viewport, selection, node drag preview and
/// commit, connect gestures, and the data-mapping lens over the laid-out scene.
///
/// <p>The control translates pointer events to <see cref="WorkflowGestureEffect"/>
/// values and hands them to <see cref="Apply"/>; every decision is made here in
/// world space against the scene. Requests for a node the scene does not carry
/// resolve to no effect.</p>
///
/// <p><b>Drags preview, then commit.</b> While a drag is in flight the dragged
/// nodes are laid out at their origin plus the drag delta in a preview scene; the
/// graph is not touched until the drop, which dispatches one move intent.</p>
/// </summary>
public sealed partial class WorkflowCanvasViewModel : WorkflowSurfaceViewModel
{
    /// <summary>The margin kept clear around a revealed node.</summary>
    public const double RevealMargin = 48;

    /// <summary>The empty-state hint drawn when the graph has no nodes.</summary>
    public const string EmptyHint = "This workflow has no nodes yet. Add one from the palette.";

    /// <summary>The toggle label for the edge layer.</summary>
    public const string ControlFlowLabel = "Control flow";

    /// <summary>The toggle label for the mapping layer.</summary>
    public const string DataMappingsLabel = "Data mappings";

    /// <summary>
    /// The shared colour key's label. Deliberately NOT the toggle's name: the legend
    /// row must not answer a user who turned the mappings off with "you need to turn
    /// the mappings on".
    /// </summary>
    public const string DataMappingLegend = "Data mapping";

    /// <summary>The lens note while mappings are showing.</summary>
    public const string DataLensNote = "Dotted lines show which outputs feed which inputs. They are references like {{nodes.A3.output.plan}} written in a node's fields, not wires; the inspector's Data tab lists them.";

    /// <summary>The lens note while mappings are hidden, or the workflow has none.</summary>
    public const string NoDataLinksNote = "No data mappings yet: no field refers to another node's output.";

    private WorkflowGraph? _graph;
    private ImmutableHashSet<string> _errorNodeIds = [];
    private readonly List<string> _selectedNodeIds = [];
    private readonly Dictionary<string, WorkflowNodeItemViewModel> _itemsById = new(StringComparer.Ordinal);

    /// <summary>
    /// The scene built from the current graph. <see cref="Scene"/> shows a preview
    /// instead while a drag is in flight.
    /// </summary>
    private WorkflowScene _graphScene = WorkflowScene.Empty;

    private WorkflowScene _scene = WorkflowScene.Empty;

    /// <summary>The drag in progress: where each dragged node started, by id.</summary>
    private List<(string Id, WorkflowPoint Origin)>? _drag;

    // The last delta applied. The gesture reports a cumulative delta, so a pointer
    // coming to rest on a delta it already showed is skipped.
    private WorkflowPoint _dragDelta;
    private bool _abandoned;

    // ---- Data lens ----
    private ImmutableArray<WorkflowDataLink> _dataLinks = [];
    private HashSet<string> _linked = new(StringComparer.Ordinal);
    private ImmutableArray<WorkflowDataLinkPath> _dataLinkPaths = [];
    private bool _isDataLens;

    [ObservableProperty]
    private WorkflowEdge? selectedEdge;

    [ObservableProperty]
    private string? selectedLoopId;

    [ObservableProperty]
    private bool canEdit;

    [ObservableProperty]
    private string? hoveredPortId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnecting))]
    private string? connectFromId;

    [ObservableProperty]
    private WorkflowPoint connectPointer;

    [ObservableProperty]
    private string? connectTargetId;

    /// <inheritdoc />
    public WorkflowCanvasViewModel(WorkflowSurfaceHost host) : base(host)
    {
    }

    /// <summary>The node rows the canvas shows, reconciled by id.</summary>
    public ObservableCollection<WorkflowNodeItemViewModel> Nodes { get; } = new();

    /// <summary>
    /// The laid-out scene the canvas is showing: the graph scene normally, and a
    /// transient one while a drag is in flight.
    /// </summary>
    public WorkflowScene Scene
    {
        get => _scene;
        private set
        {
            // Reference comparison is enough because every preview and rebuild creates a new scene
            // instance. Re-showing the same scene therefore skips rerouting.
            if (ReferenceEquals(_scene, value))
            {
                return;
            }
            _scene = value;
            OnPropertyChanged();
            // Data-link paths follow the scene, so each preview frame reroutes them while the lens
            // is on.
            RouteDataLinks();
        }
    }

    /// <summary>Whether the data lens is showing: links routed, everything else dimmed.</summary>
    public bool IsDataLens
    {
        get => _isDataLens;
        set
        {
            if (value == _isDataLens)
            {
                return;
            }
            _isDataLens = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsControlFlowLens));
            OnPropertyChanged(nameof(IsDataMappingsLens));
            // Dimming runs before routing so the rows already reflect the lens when DataLinkPaths
            // is raised.
            ApplyDimming();
            RouteDataLinks();
        }
    }

    /// <summary>The edge-layer toggle: showing control flow (the canvas's native mode).</summary>
    public bool IsControlFlowLens
    {
        get => !_isDataLens;
        set
        {
            // Setting either toggle to false does nothing, so the two toggles act as a radio pair
            // and one of them is always on.
            if (value)
            {
                IsDataLens = false;
            }
        }
    }

    /// <summary>The mapping-layer toggle.</summary>
    public bool IsDataMappingsLens
    {
        get => _isDataLens;
        set
        {
            if (value)
            {
                IsDataLens = true;
            }
        }
    }

    /// <summary>The live data links, in authored order.</summary>
    public ImmutableArray<WorkflowDataLink> DataLinks => _dataLinks;

    /// <summary>Whether any data link exists.</summary>
    public bool HasDataLinks => !_dataLinks.IsEmpty;

    /// <summary>The note shown beside the lens toggle.</summary>
    public string LensNote => HasDataLinks ? DataLensNote : NoDataLinksNote;

    /// <summary>The routed data-link paths.</summary>
    public ImmutableArray<WorkflowDataLinkPath> DataLinkPaths => _dataLinkPaths;

    /// <summary>Whether the node is dimmed: the lens is on and the node takes part in no data link.</summary>
    public bool IsNodeDimmed(string id) => _isDataLens && !_linked.Contains(id);

    /// <summary>The selected node ids, in selection order.</summary>
    public IReadOnlyList<string> SelectedNodeIds => _selectedNodeIds;

    /// <summary>The graph last applied.</summary>
    public WorkflowGraph? Graph => _graph;

    /// <summary>Whether a connect gesture is in flight.</summary>
    public bool IsConnecting => ConnectFromId != null;

    /// <summary>Whether a node drag is in flight.</summary>
    public bool IsDragging => _drag != null;

    /// <summary>The ids of the nodes being dragged.</summary>
    public IReadOnlyList<string> DraggedNodeIds => _drag != null
        ? [.. _drag.Select(d => d.Id)]
        : [];

    /// <summary>Whether there are nodes.</summary>
    public bool HasNodes => Scene.Nodes.Length > 0;

    /// <summary>Whether the workflow has no nodes at all</summary>
    public bool IsEmpty => _graph != null && Scene.Nodes.Length == 0;

    /// <summary>
    /// Applies the host's latest state. The same graph instance only refreshes the
    /// error flags, data links and run statuses; a new graph rebuilds the scene and
    /// reconciles the node rows by id.
    /// </summary>
    public override void Update(WorkflowSurfaceState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // A new state arriving mid-gesture abandons the gesture: its drop must not
        // commit against a graph it never saw.
        if (_drag != null || ConnectFromId != null)
        {
            _abandoned = true;
            EndGesture();
        }

        CanEdit = state.CanEdit;
        // A default ImmutableArray would throw on enumeration, so it is normalised to empty before
        // any comparison.
        var links = state.DataLinks.IsDefault ? [] : state.DataLinks;
        _runStatuses = state.NodeStatuses;

        // A graph is treated as unchanged by reference only. A host that rebuilds an equal graph
        // still pays for a full scene rebuild and row reconcile.
        if (ReferenceEquals(state.Graph, _graph))
        {
            // SetEquals prevents a fresh but equal error set from rewriting every row's flag.
            if (!state.ErrorNodeIds.SetEquals(_errorNodeIds))
            {
                _errorNodeIds = state.ErrorNodeIds;
                foreach (var item in Nodes)
                {
                    item.HasErrors = _errorNodeIds.Contains(item.Id);
                }
            }
            // A link list that matches what the canvas shows is rejected before any
            // dimming or routing.
            if (TakeDataLinks(links))
            {
                ApplyDimming();
                RouteDataLinks();
            }
            ApplyRunStatuses();
            return;
        }

        // Captured before the rebuild so that HasNodes and IsEmpty are raised only when they
        // actually flip.
        var hadNodes = HasNodes;
        var wasEmpty = IsEmpty;

        _graph = state.Graph;
        _errorNodeIds = state.ErrorNodeIds;
        // Before the row reconcile: dimming the rows must know linkage.
        TakeDataLinks(links);
        var scene = WorkflowSceneBuilder.Build(state.Graph);

        var errorIds = _errorNodeIds;
        // Key-based reconcile: rows whose id survives the rebuild keep their identity;
        // the rest are created fresh.
        var itemsByBase = new Dictionary<string, WorkflowNodeItemViewModel>(StringComparer.Ordinal);
        foreach (var item in Nodes)
        {
            // TryAdd keeps the first row when ids collide. The scene loop below likewise skips
            // repeated ids, so each id has at most one row.
            itemsByBase.TryAdd(item.Id, item);
        }

        var pending = new List<WorkflowNodeItemViewModel>(scene.Nodes.Length);
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in scene.Nodes)
        {
            // A duplicate node id in the scene gets no second row; the first occurrence wins.
            if (!present.Add(node.Id))
            {
                continue;
            }
            WorkflowNodeItemViewModel item;
            if (itemsByBase.TryGetValue(node.Id, out var existing))
            {
                existing.Update(node, errorIds.Contains(node.Id));
                item = existing;
            }
            else
            {
                item = new WorkflowNodeItemViewModel(node, errorIds.Contains(node.Id));
            }
            pending.Add(item);
        }
        // Rows are reconciled by key, so surviving rows keep their identity instead of being
        // replaced.
        NodeReconciler.ReconcileByKey(Nodes, pending, static i => i.Id, StringComparer.Ordinal);
        // The lookup is rebuilt from the final rows. Drag moves and connect highlights resolve ids
        // through it, and a stale entry would update a row no longer shown.
        _itemsById.Clear();
        foreach (var item in Nodes)
        {
            _itemsById.TryAdd(item.Id, item);
        }

        // _graphScene is set before Scene because the Scene setter routes data links against the
        // new scene, and later drags take their origins from _graphScene.
        _graphScene = scene;
        Scene = scene;
        ApplyDimming();
        ApplyRunStatuses();

        if (HasNodes != hadNodes)
        {
            OnPropertyChanged(nameof(HasNodes));
        }
        if (IsEmpty != wasEmpty)
        {
            OnPropertyChanged(nameof(IsEmpty));
        }

        // Drop any selected node the rebuild removed.
        var selectionChanged = _selectedNodeIds.RemoveAll(id => scene.FindNode(id) == null) > 0;

        // Re-select the edge record the scene carries for the edge that was
        // selected – same triple, fresh waypoints. An edge the rebuild removed
        // drops the selection.
        if (SelectedEdge is { } wanted)
        {
            // A rebuilt scene creates new edge records. Matching by the From/Slot/To triple keeps
            // the selection on the fresh record with its fresh waypoints.
            var kept = scene.Edges.FirstOrDefault(e => SameEdge(e.Edge, wanted))?.Edge;
            selectionChanged |= kept is null;
            SelectedEdge = kept;
        }

        // Likewise loop selection: keep it when the loop survived, drop it when
        // it did not.
        if (SelectedLoopId is { } loop && !scene.Loops.Any(l => string.Equals(l.Id, loop, StringComparison.Ordinal)))
        {
            SelectedLoopId = null;
            selectionChanged = true;
        }

        ApplyNodeSelection();
        if (selectionChanged)
        {
            OnSelectionChanged();
        }

    }
    /// <summary>The run state of a node, or <see langword="null"/> when there is none.</summary>
    public WorkflowNodeRunStatus? RunStatusOf(string id) => _runStatuses.TryGetValue(id, out var status)
        ? status : null;

    /// <summary>
    /// Replaced wholesale on every update and never merged, so a node missing from the latest
    /// statuses shows no run status.
    /// </summary>
    private ImmutableDictionary<string, WorkflowNodeRunStatus> _runStatuses = ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;

    private void ApplyRunStatuses()
    {
        foreach (var item in Nodes)
        {
            item.RunStatus = RunStatusOf(item.Id);
        }
    }

    partial void OnCanEditChanged(bool value)
    {
        if (!value)
        {
            // Losing edit rights drops the port hover, because HoverPort only records hovers while
            // editing is allowed.
            HoveredPortId = null;
        }
    }

    /// <summary>
    /// Records the viewport size, notifying only on a real change, and fits the
    /// graph when the view first becomes measurable. Later refits go through
    /// <see cref="FitCommand"/>.
    /// </summary>
    public void SetViewportSize(double width, double height)
    {
        // NaN or infinite sizes become 0 and negatives clamp to 0, so no later fit or centre
        // calculation receives a non-finite extent.
        width = double.IsFinite(width) ? Math.Max(0, width) : 0;
        height = double.IsFinite(height) ? Math.Max(0, height) : 0;

        if (width != ViewWidth)
        {
            ViewWidth = width;
            OnPropertyChanged(nameof(ViewWidth));
        }
        if (height != ViewHeight)
        {
            ViewHeight = height;
            OnPropertyChanged(nameof(ViewHeight));
        }

        // The first fit waits until both dimensions are positive. After that, resizing never
        // refits on its own.
        if (HasFitted || !(ViewWidth > 0) || !(ViewHeight > 0))
        {
            return;
        }

        // Latch only once the view really has a size: a zero-size measure pass
        // before the first real size must not use up the first fit.
        HasFitted = true;
        Fit();
    }

    #region Viewport commands

    public double ViewWidth { get; private set; }

    public double ViewHeight { get; private set; }

    /// <summary>True once the graph has been fitted to the view on its first measure</summary>
    public bool HasFitted { get; private set; }

    /// <summary>
    /// Rounding is invariant-culture and away from zero, so a zoom of 1.005 shows as "101%" on
    /// every locale.
    /// </summary>
    public string ZoomText => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(Viewport.Zoom * 100, MidpointRounding.AwayFromZero):0}%");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    private WorkflowViewport viewport = WorkflowViewport.Default;
    private WorkflowPoint Centre => new WorkflowPoint(ViewWidth / 2, ViewHeight / 2);

    [RelayCommand]
    private void ZoomIn() => Viewport = Viewport.ZoomAt(Centre, 1.18);

    [RelayCommand]
    private void ZoomOut() => Viewport = Viewport.ZoomAt(Centre, 0.85);

    [RelayCommand]
    private void Fit()
    {
        // The fit covers edge labels and routed data-link paths as well as node bounds, so labels
        // and dotted lines at the border are not clipped.
        var content = FitContent();
        var fitted = WorkflowViewport.Fit(content, ViewWidth, ViewHeight);
        if (!content.IsEmpty && ViewWidth > 0 && ViewHeight > 0)
        {
            // Content still wider or taller than the view at the fitted zoom starts
            // at its padded left or top edge instead of being centred.
            var padded = content.Inflate(40, 30, 40, 30);
            if (padded.Width * fitted.Zoom > ViewWidth)
            {
                fitted = fitted with { OffsetX = -padded.X * fitted.Zoom };
            }
            if (padded.Height * fitted.Zoom > ViewHeight)
            {
                fitted = fitted with { OffsetY = -padded.Y * fitted.Zoom };
            }
        }
        Viewport = fitted;
    }

    /// <summary>
    /// Zooms by wheel notches at a cursor-anchored screen-space point, applying
    /// the wheel-step damping here so every head's wheel feels the same.
    /// </summary>
    public void ZoomAtCursor(WorkflowPoint screen, double steps)
    {
        if (steps == 0 || !double.IsFinite(steps))
        {
            return;
        }

        // Each notch scales by 1.08, so 3 notches give about 1.26 and −3 notches give about 0.79.
        // Up and down steps cancel exactly.
        var factor = Math.Pow(1.08, steps);
        // Pow can overflow to infinity for huge step counts, and that factor is rejected rather
        // than applied.
        if (factor <= 0 || !double.IsFinite(factor))
        {
            return;
        }

        Viewport = Viewport.ZoomAt(screen, factor);
    }

    /// <summary>
    /// Applies a trackpad pinch step about a screen-space point: each event's
    /// magnification is a relative change, applied as the factor 1 + magnification.
    /// </summary>
    public void PinchAtCursor(WorkflowPoint screen, double magnification)
    {
        var factor = 1 + magnification;
        // A magnification of −1 or below would give a zero or mirrored zoom, so such steps are
        // ignored.
        if (magnification == 0 || !double.IsFinite(factor) || factor <= 0)
        {
            return;
        }

        Viewport = Viewport.ZoomAt(screen, factor);
    }

    /// <summary>Centres a world point at the current zoom.</summary>
    public void CentreOn(WorkflowPoint world)
    {
        if (!double.IsFinite(world.X) || !double.IsFinite(world.Y))
        {
            return;
        }

        Viewport = Viewport.CentreOn(world, ViewWidth, ViewHeight);
    }

    /// <summary>
    /// Pans by a screen-space delta – the wheel's own delta, and the empty
    /// surface's primary-drag gesture.
    /// </summary>
    public void PanBy(double dx, double dy)
    {
        if ((dx == 0 && dy == 0) || !double.IsFinite(dx) || !double.IsFinite(dy))
        {
            return;
        }

        Viewport = Viewport.PanBy(dx, dy);
    }

    #endregion
    #region Selection, hit routing, and click gestures

    /// <summary>
    /// Routes a graph click to the selection: node body → that node (or its
    /// Ctrl/Cmd-toggle when <paramref name="additive"/>); edge → edge selection,
    /// replacing the node set; loop body → that loop; anything else, or a hit the
    /// scene no longer carries, clears everything.
    /// </summary>
    public void Click(WorkflowHit hit, bool additive)
    {
        ArgumentNullException.ThrowIfNull(hit);

        switch (hit.Kind)
        {
            case WorkflowHitKind.Node:
                var nodeId = hit.NodeId;
                // A hit on a node the scene no longer carries, for example one removed since the
                // hit test, clears the selection rather than selecting a ghost id.
                if (nodeId is null || Scene.FindNode(nodeId) == null)
                {
                    ClearSelection();
                }
                else if (additive)
                {
                    // Ctrl/Cmd-toggle works on the node set only and drops any
                    // edge or loop selection.
                    SelectedEdge = null;
                    SelectedLoopId = null;
                    // Remove returning false means the node was not selected, so it is appended.
                    // The list keeps selection order.
                    if (!_selectedNodeIds.Remove(nodeId))
                    {
                        _selectedNodeIds.Add(nodeId);
                    }
                    ApplyNodeSelection();
                    OnSelectionChanged();
                }
                else
                {
                    Select([nodeId], null);
                }
                break;

            case WorkflowHitKind.Edge:
                var edge = hit.Edge;
                if (edge == null || Scene.Edges.Any(e => SameEdge(e.Edge, edge)))
                {
                    Select([], edge);
                }
                else
                {
                    ClearSelection();
                }
                break;

            case WorkflowHitKind.Loop:
                var loopId = hit.LoopId;
                if (loopId is not null && Scene.Loops.Any(l => string.Equals(l.Id, loopId, StringComparison.Ordinal)))
                {
                    Select([], null, loopId);
                }
                else
                {
                    ClearSelection();
                }
                break;

            default:
                ClearSelection();
                break;
        }
    }

    /// <summary>Clears the selection.</summary>
    public void ClearSelection() => Select([], null);

    /// <summary>The current selection as the controller sees it.</summary>
    public override WorkflowSelection Selection =>
        new(ImmutableCollectionsMarshal.AsImmutableArray(_selectedNodeIds.ToArray()), SelectedEdge is { } edge ? WorkflowEdgeRef.Of(edge) : null, SelectedLoopId);

    /// <summary>
    /// Adopts an externally-decided selection, silently dropping whatever no longer
    /// names anything the canvas is showing: an id the scene does not carry, or an
    /// edge whose triple matches no laid-out edge. The scene record IS the truth, so
    /// the selection is that record's exact value – a request that drifted only in
    /// waypoints collapses onto what is really drawn rather than selecting nothing.
    /// </summary>
    public override void Select(WorkflowSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // Distinct prevents the same node from appearing twice in the selection list, which the
        // selection toggle and DeleteSelection would otherwise see twice.
        var nodes = selection.NodeIds.Where(id => Scene.FindNode(id) != null).Distinct(StringComparer.Ordinal).ToList();
        var wanted = selection.Edge;
        WorkflowEdge? edge = wanted == null
            ? null
            : Scene.Edges.FirstOrDefault(e => string.Equals(e.Edge.From, wanted.From, StringComparison.Ordinal)
                    && string.Equals(e.Edge.Slot, wanted.Slot, StringComparison.Ordinal)
                    && string.Equals(e.Edge.To, wanted.To, StringComparison.Ordinal))?.Edge;
        var id = selection.LoopId;
        var loop = id is not null && Scene.Loops.Any(l => string.Equals(l.Id, id, StringComparison.Ordinal)) ? id : null;
        Select(nodes, edge, loop);
    }

    /// <summary>
    /// Selects a node and scrolls it into view, keeping <see cref="RevealMargin"/>
    /// clear around it. An unknown id is ignored.
    /// </summary>
    public override void RevealNode(string id)
    {
        ArgumentNullException.ThrowIfNull(id);

        var node = Scene.FindNode(id);
        if (node is null)
        {
            return;
        }

        Select([id], null);
        // Reveal uses the current view size. Before the first measure that size is 0.
        Viewport = Viewport.Reveal(node.Bounds, ViewWidth, ViewHeight, RevealMargin);
    }

    #endregion
    #region Gesture application

    /// <summary>
    /// Applies the control's already-translated gesture effect and reports nothing
    /// back: the toolkit's pointer routing, hit tests, and threshold arithmetic
    /// have run, and only these outcomes cross the seam. Requests for a node the
    /// graph no longer carries resolve to no effect here, as do cancels with
    /// nothing in flight.
    /// </summary>
    public void Apply(WorkflowGestureEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        switch (effect)
        {
            case WorkflowGestureEffect.Pan(var dx, var dy):
                PanBy(dx, dy);
                break;

            case WorkflowGestureEffect.Click(var hit, var additive):
                Click(hit, additive);
                break;

            case WorkflowGestureEffect.DragNodes(var nodeId, var dx, var dy):
                DragTo(nodeId, dx, dy);
                break;

            case WorkflowGestureEffect.DropNodes(var dx, var dy):
                DropAt(dx, dy);
                break;

            case WorkflowGestureEffect.ConnectPreview(var fromNodeId, var screen):
                PreviewConnection(fromNodeId, screen);
                break;

            case WorkflowGestureEffect.ConnectDrop(var fromNodeId, var screen):
                DropConnection(fromNodeId, screen);
                break;

            case WorkflowGestureEffect.Cancel:
                // An explicit cancel is not an interruption. Clearing the flag first means the
                // next drag or connect is not refused as if it had been abandoned.
                _abandoned = false;
                EndGesture();
                break;
        }
    }

    /// <summary>
    /// Keyboard delete over the canvas selection. Refused mid-gesture: the
    /// rebuild would discard the drag or connect the user is still making.
    /// </summary>
    public bool DeleteSelection()
    {
        // Deleting mid-gesture is refused because the resulting rebuild would abandon the gesture
        // the user is still making.
        if (!CanEdit || IsDragging || IsConnecting)
        {
            return false;
        }

        var selection = Selection;
        if (selection.IsEmpty)
        {
            return false;
        }

        var edge = selection.Edge;
        var loopId = selection.LoopId;
        // At most one edge and one loop can be selected, so each becomes a one-element array or
        // empty.
        Dispatch(new WorkflowEditorIntent.Delete(
            selection.NodeIds,
            edge != null ? [edge] : ImmutableArray<WorkflowEdgeRef>.Empty,
            loopId != null ? [loopId] : ImmutableArray<string>.Empty));
        return true;
    }

    /// <summary>Sets the port under the pointer; gestures are edit-gated.</summary>
    public void HoverPort(string? id) => HoveredPortId = CanEdit ? id : null;

    /// <summary>
    /// Moves the drag preview to a cumulative translation. Idempotent: the
    /// preview is laid out from the origins and the delta afresh on every call,
    /// so a pointer coming to rest on a coordinate it already passed through
    /// repeats an earlier frame instead of compounding.
    /// </summary>
    private void DragTo(string nodeId, double dx, double dy)
    {
        // While _abandoned is set, further drag frames from the interrupted gesture are ignored,
        // so the drag cannot restart against the new graph until its drop or a cancel clears the
        // flag.
        if (_abandoned || !CanEdit || _graph is null)
        {
            return;
        }

        if (_drag == null && !StartDrag(nodeId))
        {
            return;
        }

        // The gesture reports a screen-space delta, and dividing by zoom gives world units. At
        // zoom 2, a pointer 100 px right moves the nodes 50 world units.
        WorkflowPoint delta = new(dx / Viewport.Zoom, dy / Viewport.Zoom);
        // Each preview rebuilds the whole scene, so a repeat of the last delta is skipped rather
        // than rebuilt.
        if (delta == _dragDelta)
        {
            return;
        }
        _dragDelta = delta;
        ShowPreview(delta);
    }

    private bool StartDrag(string nodeId)
    {
        if (_graphScene.FindNode(nodeId) is null)
        {
            return false;
        }

        // Dragging an unselected node first makes it the sole selection. Dragging a selected node
        // moves the whole selection with it.
        if (!_selectedNodeIds.Contains(nodeId, StringComparer.Ordinal))
        {
            Select([nodeId], null);
        }

        // Snapshot the origins from the graph scene: every preview is laid out
        // as an offset from these.
        _drag = [.. _selectedNodeIds.Select(id => _graphScene.FindNode(id)).OfType<WorkflowSceneNode>().Select(n => (n.Id, new WorkflowPoint(n.Bounds.X, n.Bounds.Y)))];
        _dragDelta = default;

        OnPropertyChanged(nameof(IsDragging));
        OnPropertyChanged(nameof(DraggedNodeIds));
        return true;
    }

    /// <summary>
    /// Builds a preview scene with each dragged node placed at its origin plus the
    /// delta, moves their rows there, and shows it. The graph itself is untouched
    /// until the drop commits.
    /// </summary>
    private void ShowPreview(WorkflowPoint delta)
    {
        var placement = new Dictionary<string, WorkflowPoint>(StringComparer.Ordinal);
        foreach (var (id, origin) in _drag!)
        {
            placement[id] = origin + delta;
        }

        // The builder gets only the overrides for dragged nodes, so edges and loops are laid out
        // around the moved positions while the rest keep the graph layout.
        var scene = WorkflowSceneBuilder.Build(_graph!, placement);
        // The rows are moved before Scene changes, so listeners to Scene see rows already at the
        // preview positions.
        MoveItems(scene, placement.Keys);
        Scene = scene;
    }

    /// <summary>
    /// Commits a drag as one move intent, carrying each node's final position as
    /// <c>origin + (dx, dy) / Viewport.Zoom</c>, so the nodes land where the
    /// preview showed them. A drag abandoned mid-gesture commits nothing.
    /// </summary>
    private void DropAt(double dx, double dy)
    {
        if (_abandoned)
        {
            // The gesture was already ended and the nodes restored; only the
            // flag is left to clear.
            _abandoned = false;
            return;
        }

        var drag = _drag;
        if (drag is null)
        {
            return;
        }

        // Uses the same screen-to-world conversion as DragTo, so the committed positions match the
        // last preview at the current zoom.
        WorkflowPoint delta = new(dx / Viewport.Zoom, dy / Viewport.Zoom);

        // End the drag before dispatching, so the update the intent triggers is
        // not treated as an interrupted gesture.
        EndDrag(showGraph: false);

        // Captured so that after dispatch the code can tell whether the host supplied a new graph
        // instance. Only a new instance rebuilds the scene.
        var before = _graph;
        // A zero drop delta is a click on the node, not a move, so no intent is sent.
        if (dx != 0 || dy != 0)
        {
            Dispatch(new WorkflowEditorIntent.MoveNodes(
                [.. drag.Select(d => new WorkflowNodeMove(d.Id, d.Origin.X + delta.X, d.Origin.Y + delta.Y))]));
        }

        // When the graph did not change, nothing rebuilt the scene, so swap back
        // to the graph scene here.
        if (ReferenceEquals(_graph, before))
        {
            ShowGraphScene(drag.Select(d => d.Id));
        }
    }

    /// <summary>Leaves the drag preview, optionally restoring the graph scene.</summary>
    private void EndDrag(bool showGraph)
    {
        var drag = _drag;
        if (drag is null)
        {
            return;
        }

        _drag = null;
        _dragDelta = default;
        OnPropertyChanged(nameof(IsDragging));
        OnPropertyChanged(nameof(DraggedNodeIds));

        if (showGraph)
        {
            ShowGraphScene(drag.Select(d => d.Id));
        }
    }

    /// <summary>
    /// Swaps back to the graph scene and returns the moved nodes' rows to their
    /// positions in it.
    /// </summary>
    private void ShowGraphScene(IEnumerable<string> moved)
    {
        MoveItems(_graphScene, moved);
        Scene = _graphScene;
    }

    /// <summary>Moves the rows of these nodes to their positions in another scene.</summary>
    private void MoveItems(WorkflowScene scene, IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            if (_itemsById.TryGetValue(id, out var item)
                && scene.FindNode(id) is { } node)
            {
                item.X = node.Bounds.X;
                item.Y = node.Bounds.Y;
            }
        }
    }

    /// <summary>Abandons whatever gesture is in flight, restoring the graph scene.</summary>
    private void EndGesture()
    {
        EndDrag(showGraph: true);
        EndConnection();
    }

    private void PreviewConnection(string fromId, WorkflowPoint screen)
    {
        // An interrupted connect stays inert until its drop arrives. Otherwise the next pointer
        // move would start a fresh preview mid-gesture.
        if (_abandoned || !CanEdit || Scene.FindNode(fromId) is null)
        {
            return;
        }

        ConnectFromId = fromId;
        ConnectPointer = Viewport.ToWorld(screen);
        SetConnectTarget(TargetAt(fromId, screen));
    }

    /// <summary>
    /// Commits a connect drag on a target node with no slot request. No intent
    /// unless the drop ends the connection being previewed and lands on a target.
    /// </summary>
    private void DropConnection(string fromId, WorkflowPoint screen)
    {
        // Same rule as a node drop: a connect interrupted by an update dispatches nothing, and the
        // flag is cleared here so the next gesture starts fresh.
        if (_abandoned)
        {
            _abandoned = false;
            return;
        }

        // The drop connects only if it matches the source being previewed. A drop from a different
        // node ends the preview without dispatching.
        var wasPreviewing = string.Equals(ConnectFromId, fromId, StringComparison.Ordinal);
        // The target is resolved before EndConnection, because the target lookup reads the current
        // scene and viewport under the drop point.
        var target = TargetAt(fromId, screen);
        EndConnection();

        if (wasPreviewing && target != null)
        {
            Dispatch(new WorkflowEditorIntent.Connect(fromId, target));
        }
    }

    private void EndConnection()
    {
        SetConnectTarget(null);
        ConnectFromId = null;
        ConnectPointer = default;
    }

    /// <summary>
    /// The node under a screen-space connect pointer: a node whose input port lies
    /// within 9 world units of the pointer (the topmost first, the scene is
    /// top-last), otherwise the node body under it. Never the source node.
    /// </summary>
    private string? TargetAt(string fromId, WorkflowPoint screen)
    {
        var world = Viewport.ToWorld(screen);

        // Ports first: a port sits on its node's edge, where the body hit test
        // may not claim it.
        for (var i = Scene.Nodes.Length - 1; i >= 0; i--)
        {
            var node = Scene.Nodes[i];
            if (!string.Equals(node.Id, fromId, StringComparison.Ordinal)
                && world.DistanceTo(node.In) <= 9)
            {
                return node.Id;
            }
        }

        var hit = WorkflowHitTest.At(Scene, world);
        return hit?.Kind == WorkflowHitKind.Node
            && hit.NodeId is { } nodeId
            && !string.Equals(nodeId, fromId, StringComparison.Ordinal)
                ? nodeId
                : null;
    }
    /// <summary>
    /// Sets the connect target's highlight flag on its new item and clears it on
    /// the old one, resolving ids through the item dictionary so this stays
    /// correct across reconciles no matter which items currently exist.
    /// </summary>
    private void SetConnectTarget(string? id)
    {
        // Unchanged targets return early, which keeps pointer moves within one node from
        // re-raising the highlight.
        if (string.Equals(id, ConnectTargetId, StringComparison.Ordinal))
        {
            return;
        }
        // Ids are resolved through _itemsById, so a target whose row was removed by a reconcile is
        // skipped rather than failing.
        if (ConnectTargetId is { } old && _itemsById.TryGetValue(old, out var a))
        {
            a.IsConnectTarget = false;
        }
        if (id is { } now && _itemsById.TryGetValue(now, out var b))
        {
            b.IsConnectTarget = true;
        }
        ConnectTargetId = id;
    }
    #endregion
    #region Selection (model-owned)

    /// <summary>Whether an edge value is the canvas's current selection.</summary>
    public bool IsSelected(WorkflowEdge edge)
    {
        var selected = SelectedEdge;
        return selected != null && SameEdge(selected, edge);
    }

    private void Select(IReadOnlyList<string> nodes, WorkflowEdge? edge, string? loop = null)
    {
        // An identical selection returns without raising OnSelectionChanged, so repeated clicks on
        // the same thing do not notify the host.
        if (_selectedNodeIds.SequenceEqual(nodes, StringComparer.Ordinal)
            && Equals(SelectedEdge, edge)
            && string.Equals(SelectedLoopId, loop, StringComparison.Ordinal))
        {
            return;
        }

        _selectedNodeIds.Clear();
        _selectedNodeIds.AddRange(nodes);

        SelectedEdge = edge;
        SelectedLoopId = loop;

        ApplyNodeSelection();
        OnSelectionChanged();
    }

    private void ApplyNodeSelection()
    {
        foreach (var item in Nodes)
        {
            item.IsSelected = _selectedNodeIds.Contains(item.Id, StringComparer.Ordinal);
        }
        OnPropertyChanged(nameof(SelectedNodeIds));
    }
    private WorkflowRect FitContent()
    {
        // Node bounds plus each laid-out edge's label box and each routed data-link
        // path.
        var rect = Scene.Bounds;
        foreach (var edge in Scene.Edges)
        {
            rect = rect.Union(edge.LabelBox);
        }

        foreach (var path in _dataLinkPaths)
        {
            rect = rect.Union(path.Bounds);
        }

        return rect;
    }

    #endregion
    #region Data lens: project links in, routed lines out
    private bool TakeDataLinks(ImmutableArray<WorkflowDataLink> links)
    {
        // An element-wise comparison lets a host that sends an equal link list in a new array skip
        // rerouting and dimming.
        if (links.SequenceEqual(_dataLinks))
        {
            return false;
        }
        var wasUsed = HasDataLinks;
        _dataLinks = links;
        // Both ends of every link count as linked, so a node that only feeds others is not dimmed.
        // A link whose From equals its To adds one id.
        _linked = new HashSet<string>(links.SelectMany(l => new[] { l.From, l.To }), StringComparer.Ordinal);
        OnPropertyChanged(nameof(DataLinks));
        // LensNote depends only on whether links exist, so it is raised only when that flips
        // between none and some.
        if (HasDataLinks != wasUsed)
        {
            OnPropertyChanged(nameof(HasDataLinks));
            OnPropertyChanged(nameof(LensNote));
        }
        return true;
    }

    private void ApplyDimming()
    {
        foreach (var item in Nodes)
        {
            item.IsDimmed = IsNodeDimmed(item.Id);
        }
    }

    /// <summary>
    /// Routes the links against the live scene while the lens is on; while it is
    /// off, withdraws any paths still showing.
    /// </summary>
    private void RouteDataLinks()
    {
        var paths = _isDataLens
            ? WorkflowDataLinkRouter.Route(Scene, _dataLinks)
            : ImmutableArray<WorkflowDataLinkPath>.Empty;
        // Skips the change notification when the lens is off and nothing was showing, or when
        // routing produced nothing and nothing was showing.
        if (paths.IsEmpty && _dataLinkPaths.IsEmpty)
        {
            return; // nothing to replace or withdraw
        }
        _dataLinkPaths = paths;
        OnPropertyChanged(nameof(DataLinkPaths));
    }
    #endregion
    #region Pure helpers

    /// <summary>Scene edges carry no stable identity, so identity is the full triple</summary>
    private static bool SameEdge(WorkflowEdge a, WorkflowEdge b) =>
        string.Equals(a.From, b.From, StringComparison.Ordinal)
        && string.Equals(a.Slot, b.Slot, StringComparison.Ordinal)
        && string.Equals(a.To, b.To, StringComparison.Ordinal);
    #endregion
}
