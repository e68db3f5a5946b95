using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The node canvas of an open workflow.
/// </summary>
/// <remarks>
/// <para>
/// It owns the gesture state (the drag in flight, the edge being drawn) and the
/// selection, but never the graph: a gesture becomes a <see cref="WorkflowEditorIntent"/>
/// and is dispatched, and the rebuilt scene comes back through
/// <see cref="Update"/>. The exception is the drag, which only previews until the
/// gesture ends.
/// </para>
/// <para>
/// Preview mode (<see cref="WorkflowSurfaceLook.Preview"/>) shares every bit of the
/// machinery and changes three things: the scene comes from
/// <see cref="WorkflowCanvasPreview"/>, the viewport is clamped so the picture cannot
/// be panned away, and every editing gesture is refused outright.
/// </para>
/// </remarks>
public sealed partial class WorkflowCanvasViewModel : WorkflowSurfaceViewModel
{
    /// <summary>How far the scene may be dragged before the card edge is reached.</summary>
    public const double RevealMargin = 48;

    /// <summary>The line shown when the graph has no nodes at all.</summary>
    public const string EmptyHint = "This workflow has no nodes yet. Add one from the palette.";

    /// <summary>The lens button that draws the chart's control flow.</summary>
    public const string ControlFlowLabel = "Control flow";

    /// <summary>The lens button that draws the chart's resolved data links.</summary>
    public const string DataMappingsLabel = "Data mappings";

    /// <summary>The legend swatch that names a data-mapping line.</summary>
    public const string DataMappingLegend = "Data mapping";

    /// <summary>The line under the lens toggle while the data lens is on.</summary>
    public const string DataLensNote = "Dotted lines show which outputs feed which inputs. They are references like {{nodes.A3.output.plan}} written in a node's fields, not wires; the inspector's Data tab lists them.";

    /// <summary>The line under the lens toggle while the data lens is on but the chart has nothing to show.</summary>
    public const string NoDataLinksNote = "No data mappings yet: no field refers to another node's output.";

    /// <summary>The card's left edge in the preview's world, whatever its nodes' ids and coordinates are.</summary>
    public const double PreviewCardLeft = 24;

    /// <summary>The card's top edge in the preview's world.</summary>
    public const double PreviewCardTop = 28;

    /// <summary>How far a node in a preview comes in from the card's edge.</summary>
    public const double PreviewInset = 12;

    private WorkflowGraph? _graph;
    private List<(string NodeId, WorkflowPoint At)>? _drag;
    private WorkflowPoint _dragDelta;
    private bool _abandoned;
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

    private ImmutableHashSet<string> _errorNodeIds = ImmutableHashSet<string>.Empty;
    private readonly List<string> _selectedNodeIds = [];
    private readonly Dictionary<string, WorkflowNodeItemViewModel> _itemsById = new(StringComparer.Ordinal);
    private WorkflowScene _graphScene = WorkflowScene.Empty;
    private ImmutableArray<WorkflowDataLink> _dataLinks = ImmutableArray<WorkflowDataLink>.Empty;
    private HashSet<string> _linked = new(StringComparer.Ordinal);
    private ImmutableArray<WorkflowDataLinkPath> _dataLinkPaths = ImmutableArray<WorkflowDataLinkPath>.Empty;
    private WorkflowScene _scene = WorkflowScene.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    private WorkflowViewport viewport = WorkflowViewport.Default;

    private ImmutableDictionary<string, WorkflowNodeRunStatus> _runStatuses = ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkflowCanvasViewModel"/> class.
    /// </summary>
    /// <param name="host">The editor this canvas belongs to.</param>
    public WorkflowCanvasViewModel(WorkflowSurfaceHost host)
        : base(host)
    {
    }

    /// <summary>Gets the node items the canvas draws.</summary>
    public ObservableCollection<WorkflowNodeItemViewModel> Nodes { get; } = new();

    /// <inheritdoc />
    public override WorkflowSelection Selection
    {
        get
        {
            // This is a snapshot, so later selection changes do not alter a selection already
            // handed out.
            ImmutableArray<string> nodes = [.. _selectedNodeIds];
            WorkflowEdge? edge = SelectedEdge;
            return new WorkflowSelection(nodes, edge is null ? null : WorkflowEdgeRef.Of(edge), SelectedLoopId);
        }
    }

    /// <summary>Gets the laid-out scene being drawn.</summary>
    public WorkflowScene Scene
    {
        get => _scene;
        private set
        {
            // Reassigning the same scene instance raises nothing and does not reroute the links.
            if (ReferenceEquals(_scene, value))
            {
                return;
            }

            _scene = value;
            OnPropertyChanged(nameof(Scene));
            RouteDataLinks();
        }
    }

    #region The data lens

    /// <summary>
    /// Gets or sets whether the canvas shows its resolved data links and dims the
    /// nodes none of them reach.
    /// </summary>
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
            OnPropertyChanged(nameof(IsDataLens));
            OnPropertyChanged(nameof(IsControlFlowLens));
            OnPropertyChanged(nameof(IsDataMappingsLens));
            ApplyDimming();
            RouteDataLinks();
        }
    }

    /// <summary>
    /// Gets or sets whether the canvas is drawn as the chart's control flow, with
    /// nothing dimmed. The other half of <see cref="IsDataLens"/>, bound to the lens
    /// pair's first button.
    /// </summary>
    public bool IsControlFlowLens
    {
        get => !_isDataLens;
        set
        {
            // Setting false is ignored. Each button of the pair can only switch the lens to
            // itself.
            if (value)
            {
                IsDataLens = false;
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the canvas shows its resolved data links and dims the
    /// nodes none of them reach: the lens pair's second button.
    /// </summary>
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

    /// <summary>Gets the links drawn while the data lens is on.</summary>
    public ImmutableArray<WorkflowDataLink> DataLinks => _dataLinks;

    /// <summary>Gets whether the chart resolved any link to draw.</summary>
    public bool HasDataLinks => !_dataLinks.IsEmpty;

    /// <summary>Gets the line under the lens toggle, which says what the lens is showing.</summary>
    public string LensNote => HasDataLinks ? DataLensNote : NoDataLinksNote;

    /// <summary>Gets the edges that run from one of this chart's outputs to an input that reads it.</summary>
    public ImmutableArray<WorkflowDataLinkPath> DataLinkPaths => _dataLinkPaths;

    /// <summary>Gets whether the data lens is showing <paramref name="id"/> apart from the rest.</summary>
    /// <param name="id">The node to ask about.</param>
    /// <returns><see langword="true"/> while the data lens is on and the node is linked to nothing.</returns>
    public bool IsNodeDimmed(string id) => _isDataLens && !_linked.Contains(id);

    #endregion

    /// <summary>Gets the selected node ids, in the order they were selected.</summary>
    public IReadOnlyList<string> SelectedNodeIds => _selectedNodeIds;

    /// <summary>Gets the graph behind <see cref="Scene"/>.</summary>
    public WorkflowGraph? Graph => _graph;

    /// <summary>Gets a value indicating whether an edge is being drawn from a port.</summary>
    public bool IsConnecting => ConnectFromId is not null;

    /// <summary>Gets a value indicating whether any node is being dragged.</summary>
    public bool IsDragging => _drag is not null;

    /// <summary>Gets the ids being dragged.</summary>
    public IReadOnlyList<string> DraggedNodeIds
        => _drag is null ? [] : [.. _drag.Select(d => d.NodeId)];

    /// <summary>Gets a value indicating whether the scene has any nodes.</summary>
    public bool HasNodes => !Scene.Nodes.IsEmpty;

    /// <summary>Gets a value indicating whether this canvas is a preview.</summary>
    public bool IsPreview => Look == WorkflowSurfaceLook.Preview;

    /// <summary>
    /// Gets a value indicating whether the editing overlays show: a preview has neither
    /// ports nor selection handles, so its card reads as an illustration.
    /// </summary>
    public bool ShowsOverlays => HasNodes && !IsPreview;

    /// <summary>Gets a value indicating whether the canvas zoom tools show.</summary>
    /// <remarks>
    /// A preview has no pointer on it, so there is nothing for the buttons to act on.
    /// </remarks>
    public bool ShowsTools => !IsPreview;

    /// <summary>Gets a value indicating whether the graph has no nodes at all.</summary>
    public bool IsEmpty => _graph is not null && Scene.Nodes.IsEmpty;

    /// <summary>Gets or sets the width of the canvas, in screen units, once it has been laid out.</summary>
    public double ViewWidth { get; private set; }

    /// <summary>Gets or sets the height of the canvas, in screen units, once it has been laid out.</summary>
    public double ViewHeight { get; private set; }

    /// <summary>Gets a value indicating whether the canvas has fitted once, the moment its size first arrived.</summary>
    /// <remarks>
    /// Without it a graph opens at <see cref="WorkflowViewport.Default"/> and jumps
    /// once the measure has told it how big the space is.
    /// </remarks>
    public bool HasFitted { get; private set; }

    /// <summary>Gets the zoom level as text, for the toolbar readout.</summary>
    public string ZoomText => string.Create(
        CultureInfo.InvariantCulture,
        $"{Math.Round(Viewport.Zoom * 100, MidpointRounding.AwayFromZero):0}%");

    /// <summary>
    /// Takes the graph for an open file.
    /// </summary>
    /// <remarks>
    /// A rebuild that leaves the graph untouched keeps the child list, so nothing
    /// watching one of the children is torn down.
    /// </remarks>
    /// <param name="state">The editor's consistent answer.</param>
    public override void Update(WorkflowSurfaceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // An update that arrives mid-gesture ends that gesture. The flag then makes the gesture's
        // own drop swallow itself once and clear the flag, and until that drop, further drag or
        // connect reports are ignored.
        if (_drag is not null || ConnectFromId is not null)
        {
            // A rebuild overtook the gesture rather than following it, so the
            // gesture is thrown away.
            _abandoned = true;
            EndGesture();
        }

        CanEdit = state.CanEdit;

        // A default array would throw on the comparisons in TakeDataLinks, so it is treated as
        // empty.
        ImmutableArray<WorkflowDataLink> dataLinks = state.DataLinks.IsDefault ? [] : state.DataLinks;
        _runStatuses = state.NodeStatuses;
        // The same graph instance means the same nodes, so the existing items are only restamped,
        // not rebuilt.
        if (ReferenceEquals(state.Graph, _graph))
        {
            // An unchanged error set leaves the items untouched.
            if (!state.ErrorNodeIds.SetEquals(_errorNodeIds))
            {
                // The build moved but the graph did not: only the outline changed.
                _errorNodeIds = state.ErrorNodeIds;
                foreach (WorkflowNodeItemViewModel item in Nodes)
                {
                    item.HasErrors = _errorNodeIds.Contains(item.Id);
                }
            }

            // Lines and dimming are redone only when the link list really changed.
            if (TakeDataLinks(dataLinks))
            {
                // The chart was re-resolved over the same graph: only the lines and the
                // dimming move, and the items are left alone for the same reason.
                ApplyDimming();
                RouteDataLinks();
            }

            // Run statuses are taken on every update, so they are always restamped.
            ApplyRunStatuses();
            return;
        }

        // These are read before the graph and scene change, because both properties depend on
        // them.
        bool hadNodes = HasNodes;
        bool wasEmpty = IsEmpty;
        _graph = state.Graph;
        _errorNodeIds = state.ErrorNodeIds;
        TakeDataLinks(dataLinks);

        WorkflowScene scene = IsPreview
            ? WorkflowCanvasPreview.Build(state.Graph)
            : WorkflowSceneBuilder.Build(state.Graph, null);

        ImmutableHashSet<string> errorIds = _errorNodeIds;
        Dictionary<string, WorkflowNodeItemViewModel> existing = new(StringComparer.Ordinal);
        foreach (WorkflowNodeItemViewModel item in Nodes)
        {
            // With duplicate ids among the current items, the first one is reused and the rest are
            // dropped.
            existing.TryAdd(item.Id, item);
        }

        List<WorkflowNodeItemViewModel> items = new(scene.Nodes.Length);
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (WorkflowSceneNode node in scene.Nodes)
        {
            // A repeated id keeps only its first scene node, so each id maps to exactly one item.
            if (!seen.Add(node.Id))
            {
                continue;
            }

            if (!existing.TryGetValue(node.Id, out WorkflowNodeItemViewModel? item))
            {
                item = new WorkflowNodeItemViewModel(node, errorIds.Contains(node.Id));
            }
            else
            {
                item.Update(node, errorIds.Contains(node.Id));
            }

            items.Add(item);
        }

        // Reconciling by id keeps the existing item instances in place, so bindings to an
        // unchanged node survive the rebuild.
        NodeReconciler.ReconcileByKey(Nodes, items, i => i.Id, StringComparer.Ordinal);

        // This map is rebuilt from the reconciled list, so it points at the instances actually
        // shown.
        _itemsById.Clear();
        foreach (WorkflowNodeItemViewModel item in Nodes)
        {
            _itemsById.TryAdd(item.Id, item);
        }

        // The graph's own scene is cached here so that a drag can return to it without a rebuild.
        _graphScene = scene;

        // Setting this also reroutes the data links over the new scene.
        Scene = scene;

        // Dimming and run status are stamped after reconciling, so newly created items get them
        // too.
        ApplyDimming();
        ApplyRunStatuses();
        if (HasNodes != hadNodes)
        {
            OnPropertyChanged(nameof(HasNodes));
            OnPropertyChanged(nameof(ShowsOverlays));
        }

        if (IsEmpty != wasEmpty)
        {
            OnPropertyChanged(nameof(IsEmpty));
        }

        // Selected ids whose nodes are gone are dropped, and their removal counts as a selection
        // change.
        bool selectionChanged = _selectedNodeIds.RemoveAll(id => scene.FindNode(id) is null) > 0;
        WorkflowEdge? edge = SelectedEdge;
        if (edge is not null)
        {
            // The edge is matched by its from, slot and to rather than by instance, because the
            // rebuild creates new edge objects. The scene's instance replaces the old one.
            WorkflowEdge? kept = scene.Edges.FirstOrDefault(e => SameEdge(e.Edge, edge))?.Edge;
            selectionChanged |= kept is null;
            SelectedEdge = kept;
        }

        string? loopId = SelectedLoopId;
        if (loopId is not null
            && !scene.Loops.Any(l => string.Equals(l.Id, loopId, StringComparison.Ordinal)))
        {
            SelectedLoopId = null;
            selectionChanged = true;
        }

        // This runs even without a selection change, because new items start unselected.
        ApplyNodeSelection();
        if (selectionChanged)
        {
            OnSelectionChanged();
        }

        // A preview that has already fitted goes back to its home for the new card.
        if (IsPreview && HasFitted)
        {
            // A fitted preview returns home because the new card's content may start somewhere
            // else.
            Viewport = PreviewHome();
        }
    }

    /// <summary>The run's outcome for one node, if the selected run has one.</summary>
    /// <param name="id">The node's id.</param>
    /// <returns>The outcome, or <see langword="null"/> when the run has not reached the node.</returns>
    public WorkflowNodeRunStatus? RunStatusOf(string id)
        => _runStatuses.TryGetValue(id, out WorkflowNodeRunStatus value) ? value : null;

    /// <summary>Stamps the run's outcomes onto the node views.</summary>
    void ApplyRunStatuses()
    {
        foreach (WorkflowNodeItemViewModel item in Nodes)
        {
            item.RunStatus = RunStatusOf(item.Id);
        }
    }

    /// <summary>
    /// Records the canvas size and fits the scene the first time it is positive.
    /// </summary>
    /// <remarks>
    /// A preview is clamped again after every layout from here on, because the card
    /// answers to its window's size and the viewport has to stay with it rather than
    /// with the fit it happened to arrive on.
    /// </remarks>
    /// <param name="width">The canvas width.</param>
    /// <param name="height">The canvas height.</param>
    public void SetViewportSize(double width, double height)
    {
        // A non-finite or negative size counts as zero, and nothing is fitted until both sides are
        // positive.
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

        if (ViewWidth <= 0 || ViewHeight <= 0)
        {
            return;
        }

        // After the first fit, only a preview reacts to a resize. An editing canvas keeps whatever
        // view the user has.
        if (HasFitted)
        {
            if (IsPreview)
            {
                Viewport = ClampPreview(Viewport);
            }

            return;
        }

        HasFitted = true;
        Fit();
    }

    [RelayCommand]
    void ZoomIn()
    {
        if (!IsPreview)
        {
            Viewport = Viewport.ZoomAt(Centre, 1.18);
        }
    }

    [RelayCommand]
    void ZoomOut()
    {
        if (!IsPreview)
        {
            Viewport = Viewport.ZoomAt(Centre, 0.85);
        }
    }

    [RelayCommand]
    void Fit()
    {
        if (IsPreview)
        {
            Viewport = PreviewHome();
            return;
        }

        WorkflowRect bounds = FitContent();
        // Content that is still too big at the fitted zoom is pinned at its padded left or top
        // edge, instead of being centred with both ends cut. With inside.X at -100 and zoom 0.5,
        // OffsetX becomes 50, so the padded edge lands at screen 0.
        WorkflowViewport candidate = WorkflowViewport.Fit(bounds, ViewWidth, ViewHeight);
        if (!bounds.IsEmpty && ViewWidth > 0 && ViewHeight > 0)
        {
            WorkflowRect inside = bounds.Inflate(40, 30, 40, 30);
            if (inside.Width * candidate.Zoom > ViewWidth)
            {
                candidate = candidate with { OffsetX = -inside.X * candidate.Zoom };
            }

            if (inside.Height * candidate.Zoom > ViewHeight)
            {
                candidate = candidate with { OffsetY = -inside.Y * candidate.Zoom };
            }
        }

        Viewport = candidate;
    }

    /// <summary>
    /// Zooms by a number of wheel steps, around the cursor.
    /// </summary>
    /// <param name="screen">The cursor, in screen coordinates.</param>
    /// <param name="steps">Wheel steps; positive zooms in, negative zooms out.</param>
    public void ZoomAtCursor(WorkflowPoint screen, double steps)
    {
        if (IsPreview || steps == 0 || !double.IsFinite(steps))
        {
            return;
        }

        // Each wheel step multiplies zoom by 1.08. Three steps give about 1.26, and one step back
        // gives about 0.926. A huge step count overflows to infinity and is ignored.
        double factor = Math.Pow(1.08, steps);
        if (factor <= 0 || !double.IsFinite(factor))
        {
            return;
        }

        Viewport = Viewport.ZoomAt(screen, factor);
    }

    /// <summary>
    /// Zooms by a pinch's magnification, around the cursor.
    /// </summary>
    /// <remarks>
    /// A pinch reports how much the gesture opened or closed rather than how far the
    /// wheel turned, so the two are kept apart.
    /// </remarks>
    /// <param name="screen">The cursor, in screen coordinates.</param>
    /// <param name="magnification">
    /// The change to the zoom as a fraction: <c>0.1</c> is ten percent closer.
    /// </param>
    public void PinchAtCursor(WorkflowPoint screen, double magnification)
    {
        // A magnification of -1 or less would give a zero or negative factor, so it is refused. A
        // magnification of 0.1 gives 1.1.
        double factor = 1 + magnification;
        if (IsPreview || magnification == 0 || !double.IsFinite(factor) || factor <= 0)
        {
            return;
        }

        Viewport = Viewport.ZoomAt(screen, factor);
    }

    /// <summary>
    /// Scrolls so <paramref name="world"/>'s point sits at the middle of the viewport.
    /// </summary>
    /// <param name="world">The point to come to.</param>
    /// <seealso cref="RevealNode(string)"/>
    public void CentreOn(WorkflowPoint world)
    {
        if (!double.IsFinite(world.X) || !double.IsFinite(world.Y))
        {
            return;
        }

        WorkflowViewport centred = Viewport.CentreOn(world, ViewWidth, ViewHeight);
        Viewport = IsPreview ? ClampPreview(centred) : centred;
    }

    /// <summary>
    /// Scrolls by a screen distance, for a scroll wheel that wants to pan.
    /// </summary>
    /// <param name="dx">Horizontal travel, in screen units.</param>
    /// <param name="dy">Vertical travel, in screen units.</param>
    public void PanBy(double dx, double dy)
    {
        if ((dx == 0 && dy == 0) || !double.IsFinite(dx) || !double.IsFinite(dy))
        {
            return;
        }

        WorkflowViewport panned = Viewport.PanBy(dx, dy);
        Viewport = IsPreview ? ClampPreview(panned) : panned;
    }

    /// <summary>The card's rest viewport: top left, whatever the card happens to contain.</summary>
    public WorkflowViewport PreviewHome()
    {
        if (Scene.Nodes.IsEmpty)
        {
            // A card with no nodes rests at zoom 1 with the card's corner as the offset.
            return new WorkflowViewport(1, PreviewCardLeft, PreviewCardTop);
        }

        WorkflowRect scene = WorkflowRect.Empty;
        foreach (WorkflowSceneNode node in Scene.Nodes)
        {
            scene = scene.Union(node.Bounds);
        }

        WorkflowRect content = FitContent();
        // Both the node box's corner must reach the card corner and the wider content must sit the
        // inset in, and the larger offset satisfies both. With scene.X 100 and content.X 90, the
        // offset is max(-76, -78) = -76. If a label pushes content.X to 50, it is max(-76, -38) =
        // -38, which puts content at screen x 12.
        return new WorkflowViewport(
            1,
            Math.Max(PreviewCardLeft - scene.X, PreviewInset - content.X),
            Math.Max(PreviewCardTop - scene.Y, PreviewInset - content.Y));
    }

    /// <summary>Holds the picture inside the window: no further than its home at the top left, nor past its far edge at the bottom right.</summary>
    WorkflowViewport ClampPreview(WorkflowViewport viewport)
    {
        WorkflowViewport home = PreviewHome();
        WorkflowRect content = FitContent();
        // This is the offset that puts the content's right edge the inset from the window's right.
        // It is capped at home, so content narrower than the window cannot move at all. With
        // ViewWidth 300 and content.Right 400, the bound is -112.
        double minX = Math.Min(home.OffsetX, ViewWidth - PreviewInset - content.Right);
        double minY = Math.Min(home.OffsetY, ViewHeight - PreviewInset - content.Bottom);
        // The zoom is always 1 here, so any zoom carried in is discarded.
        return new WorkflowViewport(
            1,
            Math.Clamp(viewport.OffsetX, minX, home.OffsetX),
            Math.Clamp(viewport.OffsetY, minY, home.OffsetY));
    }

    /// <summary>
    /// Applies a click's hit to the selection, honouring toggle.
    /// </summary>
    /// <param name="hit">What was under the pointer.</param>
    /// <param name="additive">Whether the toggle modifier was held.</param>
    public void Click(WorkflowHit hit, bool additive)
    {
        ArgumentNullException.ThrowIfNull(hit);
        switch (hit.Kind)
        {
            // Ids that are not on the scene fall through to the default case and clear the
            // selection.
            case WorkflowHitKind.Node when hit.NodeId is { } nodeId && Scene.FindNode(nodeId) is not null:
                if (additive)
                {
                    SelectedEdge = null;
                    SelectedLoopId = null;
                    // Toggle behaviour: a node that was selected is removed, and any other node is
                    // appended.
                    if (!_selectedNodeIds.Remove(nodeId))
                    {
                        _selectedNodeIds.Add(nodeId);
                    }

                    // The additive path always announces a change, even though it bypasses
                    // Select's equality check.
                    break;
                }

                Select([nodeId], null, null);
                return;

            case WorkflowHitKind.Edge when hit.Edge is { } edge
                && Scene.Edges.Any(e => SameEdge(e.Edge, edge)):
                Select([], edge, null);
                return;

            case WorkflowHitKind.Loop when hit.LoopId is { } loopId
                && Scene.Loops.Any(l => string.Equals(l.Id, loopId, StringComparison.Ordinal)):
                Select([], null, loopId);
                return;

            default:
                ClearSelection();
                return;
        }

        ApplyNodeSelection();
        OnSelectionChanged();
    }

    /// <summary>Clears what is selected.</summary>
    public void ClearSelection() => Select([], null, null);

    /// <inheritdoc />
    public override void Select(WorkflowSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // Ids that are not on the scene are dropped, and duplicates collapse while keeping their
        // first position in the order.
        List<string> nodes = selection.NodeIds
            .Where(id => Scene.FindNode(id) is not null)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        WorkflowEdgeRef? wanted = selection.Edge;
        // The reference is resolved to the scene's own edge instance. An edge that is not on the
        // scene selects none.
        WorkflowEdge? edge = wanted is null
            ? null
            : Scene.Edges.FirstOrDefault(e
                => string.Equals(e.Edge.From, wanted.From, StringComparison.Ordinal)
                && string.Equals(e.Edge.Slot, wanted.Slot, StringComparison.Ordinal)
                && string.Equals(e.Edge.To, wanted.To, StringComparison.Ordinal))?.Edge;

        string? loopId = selection.LoopId;
        string? loop = loopId is not null && Scene.Loops.Any(l => string.Equals(l.Id, loopId, StringComparison.Ordinal))
            ? loopId
            : null;

        Select(nodes, edge, loop);
    }

    /// <inheritdoc />
    public override void RevealNode(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        WorkflowSceneNode? node = Scene.FindNode(id);
        if (node is null)
        {
            return;
        }

        // A preview scrolls to the node but leaves the selection alone.
        if (!IsPreview)
        {
            Select([id], null, null);
        }

        WorkflowViewport moved = Viewport.Reveal(node.Bounds, ViewWidth, ViewHeight, RevealMargin);
        Viewport = IsPreview ? ClampPreview(moved) : moved;
    }

    /// <summary>Carries out what the pointer did to the scene.</summary>
    /// <param name="effect">The effect from <see cref="WorkflowGestures"/>.</param>
    public void Apply(WorkflowGestureEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        switch (effect)
        {
            case WorkflowGestureEffect.Pan pan:
                PanBy(pan.Dx, pan.Dy);
                break;

            case WorkflowGestureEffect.Click click:
                // A click on a preview never changes the selection.
                if (!IsPreview)
                {
                    Click(click.Hit, click.Additive);
                }

                break;

            case WorkflowGestureEffect.DragNodes drag:
                DragTo(drag.NodeId, drag.Dx, drag.Dy);
                break;

            case WorkflowGestureEffect.DropNodes dropNodes:
                DropAt(dropNodes.Dx, dropNodes.Dy);
                break;

            case WorkflowGestureEffect.ConnectPreview preview:
                PreviewConnection(preview.FromNodeId, preview.Screen);
                break;

            case WorkflowGestureEffect.ConnectDrop drop:
                DropConnection(drop.FromNodeId, drop.Screen);
                break;

            case WorkflowGestureEffect.Cancel:
                // An explicit cancel clears the flag, since there is no drop left to swallow it.
                _abandoned = false;
                EndGesture();
                break;
        }
    }

    /// <summary>Deletes what is selected, through the editor's own confirmation.</summary>
    /// <returns><see langword="true"/> when something was deleted.</returns>
    public bool DeleteSelection()
    {
        // Deleting during a drag or connect is refused, so the gesture's nodes cannot vanish under
        // it.
        if (!CanEdit || IsDragging || IsConnecting)
        {
            return false;
        }

        WorkflowSelection selection = Selection;
        if (selection.IsEmpty)
        {
            return false;
        }

        // The selection holds at most one edge and one loop, so each list has zero or one entry.
        Dispatch(new WorkflowEditorIntent.Delete(
            selection.NodeIds,
            selection.Edge is { } edge ? [edge] : [],
            selection.LoopId is { } loopId ? [loopId] : []));
        return true;
    }

    /// <summary>Keeps a port lit while the pointer is over it.</summary>
    /// <param name="id">The port's id, or <see langword="null"/> on the way out.</param>
    public void HoverPort(string? id) => HoveredPortId = CanEdit ? id : null;

    /// <summary>
    /// Losing edit rights also puts out a port that was lit.
    /// </summary>
    partial void OnCanEditChanged(bool value)
    {
        if (!value)
        {
            HoveredPortId = null;
        }
    }

    /// <summary>
    /// Moves a node or the selection grabbed on <paramref name="nodeId"/>, carrying
    /// every selected node with it.
    /// </summary>
    /// <remarks>
    /// Grabbing a node that is already selected drags the selection rather than that
    /// node alone.
    /// </remarks>
    /// <param name="nodeId">The node the pointer started on.</param>
    /// <param name="dx">Movement so far, in screen units.</param>
    /// <param name="dy">Movement so far, in screen units.</param>
    private void DragTo(string nodeId, double dx, double dy)
    {
        if (_abandoned || !CanEdit || _graph is null)
        {
            return;
        }

        if (_drag is null
            && !StartDrag(nodeId))
        {
            return;
        }

        // The movement is converted from screen units to world units. At zoom 2, a 40-unit pointer
        // move is 20 world units.
        WorkflowPoint delta = new(dx / Viewport.Zoom, dy / Viewport.Zoom);
        // A repeated movement would rebuild an identical scene, so it is skipped.
        if (delta == _dragDelta)
        {
            return;
        }

        _dragDelta = delta;
        ShowPreview(delta);
    }

    private bool StartDrag(string nodeId)
    {
        // The grab is looked up in the graph's own scene, so the start positions are the graph's
        // and not those of some earlier preview.
        if (_graphScene.FindNode(nodeId) is null)
        {
            return false;
        }

        // Grabbing an unselected node replaces the selection with it. Grabbing a selected one
        // carries the whole selection.
        if (!_selectedNodeIds.Contains(nodeId, StringComparer.Ordinal))
        {
            Select([nodeId], null, null);
        }

        // Selected ids with no node in the scene yield null and are left out of the drag.
        _drag = _selectedNodeIds
            .Select(id => _graphScene.FindNode(id))
            .OfType<WorkflowSceneNode>()
            .Select(n => (n.Id, new WorkflowPoint(n.Bounds.X, n.Bounds.Y)))
            .ToList();
        _dragDelta = default;
        OnPropertyChanged(nameof(IsDragging));
        OnPropertyChanged(nameof(DraggedNodeIds));
        return true;
    }

    /// <summary>Shows the scene built with the dragged nodes moved by <paramref name="delta"/>.</summary>
    private void ShowPreview(WorkflowPoint delta)
    {
        Dictionary<string, WorkflowPoint> moves = new(StringComparer.Ordinal);
        foreach ((string id, WorkflowPoint at) in _drag!)
        {
            // Every position is the grab-time position plus the whole movement so far, never the
            // last preview plus a step. Repeated reports therefore cannot accumulate error.
            moves[id] = at + delta;
        }

        // Only the picture moves, and the graph itself is untouched until the drop dispatches
        // MoveNodes.
        WorkflowScene scene = WorkflowSceneBuilder.Build(_graph!, moves);

        // Items are repositioned before the scene is swapped, so the two agree when listeners hear
        // about Scene.
        MoveItems(scene, moves.Keys);
        Scene = scene;
    }

    private void DropAt(double dx, double dy)
    {
        if (_abandoned)
        {
            _abandoned = false;
            return;
        }

        if (_drag is not { } drag)
        {
            return;
        }

        WorkflowPoint delta = new(dx / Viewport.Zoom, dy / Viewport.Zoom);
        // The drag is cleared before the move is dispatched. A rebuild that comes back through
        // that dispatch then finds no gesture in flight, so it is not mistaken for one that
        // overtook the drag.
        EndDrag(showGraph: false);
        // Taken after the drag has ended, so that a changed reference below means a rebuild
        // arrived during the dispatch and has already replaced the preview scene.
        WorkflowGraph before = _graph!;
        // A grab released where it started dispatches nothing and simply restores the cached
        // scene.
        if (dx != 0 || dy != 0)
        {
            Dispatch(new WorkflowEditorIntent.MoveNodes([.. drag.Select(d
                => new WorkflowNodeMove(d.NodeId, d.At.X + delta.X, d.At.Y + delta.Y))]));
        }

        // A click on a node is a grab that moved nothing, and a dropped move the
        // host refused leaves the graph as it was: either way the cached scene is
        // still truthful, so it comes back without a rebuild.
        if (ReferenceEquals(_graph, before))
        {
            ShowGraphScene(drag.Select(d => d.NodeId));
        }
    }

    /// <summary>Ends a drag, returning to the graph's own scene only when <paramref name="showGraph"/>.</summary>
    private void EndDrag(bool showGraph)
    {
        if (_drag is not { } drag)
        {
            return;
        }

        _drag = null;
        _dragDelta = default;
        OnPropertyChanged(nameof(IsDragging));
        OnPropertyChanged(nameof(DraggedNodeIds));
        if (showGraph)
        {
            ShowGraphScene(drag.Select(d => d.NodeId));
        }
    }

    /// <summary>Restores the graph's scene, with the dragged items back at its positions.</summary>
    private void ShowGraphScene(IEnumerable<string> moved)
    {
        // The dragged items are put back at the graph's positions before the cached scene returns.
        MoveItems(_graphScene, moved);
        Scene = _graphScene;
    }

    private void MoveItems(WorkflowScene scene, IEnumerable<string> ids)
    {
        foreach (string id in ids)
        {
            if (_itemsById.TryGetValue(id, out WorkflowNodeItemViewModel? item)
                && scene.FindNode(id) is { } node)
            {
                item.X = node.Bounds.X;
                item.Y = node.Bounds.Y;
            }
        }
    }

    private void EndGesture()
    {
        EndDrag(showGraph: true);
        EndConnection();
    }

    private void PreviewConnection(string fromId, WorkflowPoint screen)
    {
        if (_abandoned || !CanEdit || Scene.FindNode(fromId) is null)
        {
            return;
        }

        ConnectFromId = fromId;
        ConnectPointer = Viewport.ToWorld(screen);
        SetConnectTarget(TargetAt(fromId, screen));
    }

    private void DropConnection(string fromId, WorkflowPoint screen)
    {
        if (_abandoned)
        {
            _abandoned = false;
            return;
        }

        // A drop counts only for the connection currently being drawn. The connection is ended
        // before the dispatch for the same reason as a drop after a drag.
        bool current = string.Equals(ConnectFromId, fromId, StringComparison.Ordinal);
        string? target = TargetAt(fromId, screen);
        EndConnection();
        if (current && target is not null)
        {
            Dispatch(new WorkflowEditorIntent.Connect(fromId, target, null));
        }
    }

    /// <summary>
    /// Ends a connection drag, and the target it was showing.
    /// </summary>
    private void EndConnection()
    {
        SetConnectTarget(null);
        ConnectFromId = null;
        ConnectPointer = default;
    }

    /// <summary>The node a connection dropped at a screen point would reach.</summary>
    private string? TargetAt(string fromId, WorkflowPoint screen)
    {
        WorkflowPoint world = Viewport.ToWorld(screen);

        // A pointer near another node's input port targets that node.
        for (int i = Scene.Nodes.Length - 1; i >= 0; i--)
        {
            WorkflowSceneNode node = Scene.Nodes[i];
            if (!string.Equals(node.Id, fromId, StringComparison.Ordinal)
                && world.DistanceTo(node.In) <= 9)
            {
                return node.Id;
            }
        }

        // Failing a port, a drop anywhere on another node's body targets that node. The source
        // node never targets itself.
        WorkflowHit? hit = WorkflowHitTest.At(Scene, world, 0, false);
        return hit?.Kind == WorkflowHitKind.Node
            && hit.NodeId is { } nodeId
            && !string.Equals(nodeId, fromId, StringComparison.Ordinal)
            ? nodeId
            : null;
    }

    private void SetConnectTarget(string? id)
    {
        // Setting the same target again touches no items.
        if (string.Equals(id, ConnectTargetId, StringComparison.Ordinal))
        {
            return;
        }

        string? old = ConnectTargetId;
        if (old is not null && _itemsById.TryGetValue(old, out WorkflowNodeItemViewModel? oldItem))
        {
            oldItem.IsConnectTarget = false;
        }

        if (id is not null && _itemsById.TryGetValue(id, out WorkflowNodeItemViewModel? newItem))
        {
            newItem.IsConnectTarget = true;
        }

        ConnectTargetId = id;
    }

    /// <summary>A value showing whether an edge is the selected one.</summary>
    /// <param name="edge">The edge.</param>
    /// <returns><see langword="true"/> when it is.</returns>
    public bool IsSelected(WorkflowEdge edge)
        => SelectedEdge is { } selected && SameEdge(selected, edge);

    private WorkflowPoint Centre => new(ViewWidth / 2, ViewHeight / 2);

    private void Select(IReadOnlyList<string> nodes, WorkflowEdge? edge, string? loop)
    {
        // An unchanged selection returns here without raising any notification.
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
        foreach (WorkflowNodeItemViewModel item in Nodes)
        {
            item.IsSelected = _selectedNodeIds.Contains(item.Id, StringComparer.Ordinal);
        }

        OnPropertyChanged(nameof(SelectedNodeIds));
    }

    /// <summary>
    /// The graph's own bounds, which is what fitting should frame.
    /// </summary>
    private WorkflowRect FitContent()
    {
        // Fitting frames the edge labels, and the data-link lines while the lens is on, not just
        // the node boxes.
        WorkflowRect bounds = Scene.Bounds;
        foreach (WorkflowSceneEdge edge in Scene.Edges)
        {
            bounds = bounds.Union(edge.LabelBox);
        }

        foreach (WorkflowDataLinkPath path in _dataLinkPaths)
        {
            bounds = bounds.Union(path.Bounds);
        }

        return bounds;
    }

    /// <summary>
    /// Keeps the links the chart resolved, and measures which nodes they reach.
    /// </summary>
    /// <param name="links">The links, in the chart's own order.</param>
    /// <returns><see langword="true"/> when the list is not the one already held.</returns>
    private bool TakeDataLinks(ImmutableArray<WorkflowDataLink> links)
    {
        // The arrays are compared element by element, so an equal but newly built list counts as
        // unchanged.
        if (links.SequenceEqual(_dataLinks))
        {
            // The same list: do nothing, so nothing downstream can mistake it for
            // a change.
            return false;
        }

        bool hadLinks = HasDataLinks;
        _dataLinks = links;
        // A node counts as linked when it is either end of any link.
        _linked = new HashSet<string>(links.SelectMany(l => new[] { l.From, l.To }), StringComparer.Ordinal);
        OnPropertyChanged(nameof(DataLinks));
        if (HasDataLinks != hadLinks)
        {
            OnPropertyChanged(nameof(HasDataLinks));
            OnPropertyChanged(nameof(LensNote));
        }

        return true;
    }

    /// <summary>Stamps the lens's answer onto every node's view.</summary>
    private void ApplyDimming()
    {
        foreach (WorkflowNodeItemViewModel item in Nodes)
        {
            item.IsDimmed = IsNodeDimmed(item.Id);
        }
    }

    /// <summary>
    /// Routes the chart's links across the scene being drawn, so the lens and the
    /// scene cannot drift apart however the two came to be rebuilt.
    /// </summary>
    /// <remarks>
    /// Nothing is routed while the lens is off: the lines are not drawn then. The
    /// lines a vanishing lens was showing are dropped here, so putting the lens on
    /// again draws the current picture and no other.
    /// </remarks>
    private void RouteDataLinks()
    {
        // The links are routed over whatever Scene is drawn, including a drag preview, so the
        // lines follow the dragged nodes.
        ImmutableArray<WorkflowDataLinkPath> paths = _isDataLens
            ? WorkflowDataLinkRouter.Route(Scene, _dataLinks)
            : ImmutableArray<WorkflowDataLinkPath>.Empty;
        // Notifying only when something was or is drawn keeps a lens-off canvas silent.
        if (paths.IsEmpty && _dataLinkPaths.IsEmpty)
        {
            // Nothing was drawn and nothing is: there is no change to announce.
            return;
        }

        _dataLinkPaths = paths;
        OnPropertyChanged(nameof(DataLinkPaths));
    }

    /// <summary>
    /// Edges are identified by from, slot and to, compared ordinally. Two edges that agree on all
    /// three count as the same edge.
    /// </summary>
    private static bool SameEdge(WorkflowEdge a, WorkflowEdge b)
        => string.Equals(a.From, b.From, StringComparison.Ordinal)
           && string.Equals(a.Slot, b.Slot, StringComparison.Ordinal)
           && string.Equals(a.To, b.To, StringComparison.Ordinal);
}
