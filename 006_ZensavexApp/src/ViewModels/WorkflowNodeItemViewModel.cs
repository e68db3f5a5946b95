using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>One workflow-canvas node: its scene payload (position, shape, styling) plus the selected
/// / connect-target / error / runtime-status state the view binds to. CommunityToolkit source-
/// generated properties, bound in XAML as <c>{Binding Property}</c>.</summary>
public sealed partial class WorkflowNodeItemViewModel : ObservableObject
{
    /// <summary>
    /// Only code in this assembly creates these, and always through a scene node, so Id and every
    /// scene-derived property are set before the view binds.
    /// </summary>
    internal WorkflowNodeItemViewModel(WorkflowSceneNode node, bool hasErrors)
    {
        // Id is set only here and never by Update, so it stays fixed for the life of this
        // instance. A scene node with a different Id needs a new view model, not an Update.
        Id = node.Id;
        // Update assigns every scene-derived property, so the constructor reuses it rather than
        // repeating the assignments.
        Update(node, hasErrors);
    }

    /// <summary>Stable node ID — the <c>ItemsControl</c> key and the selection / drag anchor.</summary>
    public string Id { get; }

    /// <summary>This node's latest run finished successfully.</summary>
    public bool IsRunDone => RunStatus is WorkflowNodeRunStatus.Done;

    /// <summary>This node is currently running — the animated badge.</summary>
    public bool IsRunActive => RunStatus is WorkflowNodeRunStatus.Active;

    /// <summary>This node is paused awaiting a resume — the waiting badge.</summary>
    public bool IsRunWaiting => RunStatus is WorkflowNodeRunStatus.Waiting;

    /// <summary>This node's latest run failed.</summary>
    public bool IsRunFailed => RunStatus is WorkflowNodeRunStatus.Failed;

    /// <summary>A queued run hasn't reached this node yet, or skipped it.</summary>
    public bool IsRunPending => RunStatus is WorkflowNodeRunStatus.Pending or WorkflowNodeRunStatus.Skipped;

    /// <summary>The monochrome status icon for the node's styles to tint.</summary>
    public LucideIconKind RunStatusIcon =>
        RunStatus switch
        {
            WorkflowNodeRunStatus.Done => LucideIconKind.Check,
            WorkflowNodeRunStatus.Active => LucideIconKind.Loader,
            WorkflowNodeRunStatus.Waiting => LucideIconKind.Clock,
            WorkflowNodeRunStatus.Failed => LucideIconKind.CircleAlert,
            _ => LucideIconKind.Dot,
        };

    /// <summary>True when there's a run status to draw a badge for — drives the badge's visibility.</summary>
    public bool HasRunStatus => RunStatus is not null;

    public bool HasRunBadge => RunStatus is WorkflowNodeRunStatus.Done or WorkflowNodeRunStatus.Failed or WorkflowNodeRunStatus.Active or WorkflowNodeRunStatus.Waiting;

    /// <summary>A trigger node — the view draws it as a pill rather than a rectangle.</summary>
    public bool IsTrigger => Shape == WorkflowNodeShape.Trigger;

    /// <summary>An unknown node rendered small — one line instead of three, no border.</summary>
    public bool IsCompact => Shape == WorkflowNodeShape.Compact;

    /// <summary>A terminal node — chrome dropped, just a faint label and a check.</summary>
    public bool IsEnd => Shape == WorkflowNodeShape.End;

    /// <summary>Compact or end: rendered as a single center-aligned line with no subtitle row.</summary>
    public bool IsSingleLine => Shape is WorkflowNodeShape.Compact or WorkflowNodeShape.End;

    /// <summary>True for the three-line card layout (everything except compact/end).</summary>
    public bool HasThreeLines => !IsSingleLine;

    /// <summary>Whether there's a subtitle line to show.</summary>
    public bool HasSubtitle => Subtitle != null;

    /// <summary>Whether the node's trigger service supplies a glyph to draw beside the name.</summary>
    public bool HasTriggerGlyph => Trigger is { HasGlyph: true };

    /// <summary>Whether the trigger names a service with a canonical Lucide icon — see
    /// <see cref="WorkflowTriggerService.HasIcon"/>.</summary>
    public bool HasTriggerIcon => Trigger is { HasIcon: true };

    /// <summary>Whether this node runs a known harness — a small mark is drawn for it.</summary>
    public bool HasHarnessMark => HarnessKind != null;

    /// <summary>True when there's neither a trigger nor a harness to draw instead — the
    /// plain node icon shows only then.</summary>
    public bool HasPlainIcon => Trigger == null && HarnessKind == null;

    /// <summary>The icon to render for a trigger node: its service's Lucide icon when the
    /// trigger is recognized, otherwise the plain node icon.</summary>
    public LucideIconKind TriggerIcon => Trigger?.IconKind ?? Icon;

    /// <summary>Refreshes every scene-derived property from the given node and error state.</summary>
    internal void Update(WorkflowSceneNode node, bool hasErrors)
    {
        // Everything except the bounds and the error flag comes from this presentation lookup on
        // the node's definition.
        var look = WorkflowNodePresentation.For(node.Node);
        // The generated setters raise PropertyChanged only when a value actually differs, so
        // calling Update again with an unchanged node sends no notifications.
        X = node.Bounds.X;
        Y = node.Bounds.Y;
        Width = node.Bounds.Width;
        Height = node.Bounds.Height;
        // Setting Shape also raises IsTrigger, IsCompact, IsEnd, IsSingleLine and HasThreeLines
        // through its NotifyPropertyChangedFor list.
        Shape = look.Shape;
        TypeLine = look.TypeLine;
        Name = look.Name;
        Subtitle = look.Subtitle;
        IsDashed = look.IsDashed;
        IsUnknown = look.IsUnknown;
        AccentKey = look.AccentKey;
        Icon = look.Icon;
        // Trigger and HarnessKind are both assigned on every update, so HasPlainIcon is recomputed
        // from the new pair.
        Trigger = look.Trigger;
        HarnessKind = look.HarnessKind;
        Tooltip = look.Tooltip;
        // The error state comes from the caller, not from the node's look, so Update needs it
        // passed in every time.
        HasErrors = hasErrors;
    }

    #region Generated Properties

    [ObservableProperty]
    public partial double X { get; set; }

    [ObservableProperty]
    public partial double Y { get; set; }

    [ObservableProperty]
    public partial double Width { get; set; }

    [ObservableProperty]
    public partial double Height { get; set; }

    /// <summary>
    /// Any new flag computed from Shape must be added to this list, or bindings to it will not
    /// refresh when Update changes the shape.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrigger), nameof(IsCompact), nameof(IsEnd), nameof(IsSingleLine), nameof(HasThreeLines))]
    public partial WorkflowNodeShape Shape { get; set; }

    [ObservableProperty]
    public partial string TypeLine { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    /// <summary>
    /// HasSubtitle only tests for null, so an empty string still counts as a subtitle and shows an
    /// empty row.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSubtitle))]
    public partial string? Subtitle { get; set; }

    [ObservableProperty]
    public partial bool IsDashed { get; set; }

    [ObservableProperty]
    public partial bool IsUnknown { get; set; }

    [ObservableProperty]
    public partial string AccentKey { get; set; } = string.Empty;

    /// <summary>
    /// TriggerIcon falls back to Icon when Trigger is null or has no IconKind, so a change to Icon
    /// alone must refresh it too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TriggerIcon))]
    public partial LucideIconKind Icon { get; set; }

    /// <summary>
    /// Trigger feeds four computed flags, and a null Trigger is what lets HasPlainIcon turn true.
    /// Each of them must be listed here, because nothing else raises their change notices.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTriggerGlyph), nameof(HasTriggerIcon), nameof(HasPlainIcon), nameof(TriggerIcon))]
    public partial WorkflowTriggerService? Trigger { get; set; }

    /// <summary>
    /// HarnessKind also notifies HasPlainIcon, since that flag needs both Trigger and HarnessKind
    /// to be null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHarnessMark), nameof(HasPlainIcon))]
    public partial string? HarnessKind { get; set; }

    [ObservableProperty]
    public partial string Tooltip { get; set; } = string.Empty;

    /// <summary>Whether this node is part of the current selection — drives the accent border.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>Whether a live node→node drag is currently hovering this card.</summary>
    [ObservableProperty]
    public partial bool IsConnectTarget { get; set; }

    /// <summary>Whether the source file has parse errors — drops the accent border for a red one.</summary>
    [ObservableProperty]
    public partial bool HasErrors { get; set; }

    /// <summary>Whether the node is drawn faded.</summary>
    [ObservableProperty]
    public partial bool IsDimmed { get; set; }

    /// <summary>The most recent run's outcome for this node — drives the corner status badge
    /// and the running/waiting/done/failed styling.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("HasRunStatus", nameof(IsRunDone), nameof(IsRunActive), nameof(IsRunWaiting), nameof(IsRunFailed), nameof(IsRunPending), nameof(RunStatusIcon), nameof(HasRunBadge))]
    public partial WorkflowNodeRunStatus? RunStatus { get; set; }

    #endregion
}
