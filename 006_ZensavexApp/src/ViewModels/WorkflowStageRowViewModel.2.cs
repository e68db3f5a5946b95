using System.Collections.Immutable;
using System.ComponentModel;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;

using CommunityToolkit.Mvvm.ComponentModel;

using System.Globalization;

using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row of the story-card outline: a kept stage, expandable to show 'Entry
/// notes' (advisory recipient checks) and 'Returns' (back-edges out of it).
/// Expanded by default. Built by projection only.
/// </summary>
public sealed partial class WorkflowStageRowViewModel : ObservableObject
{
    /// <summary>Toggling expanded also toggles the footer.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDetails))]
    private bool isExpanded = true;

    /// <summary>Creates a row for one stage, resolving its representative node.</summary>
    public WorkflowStageRowViewModel(WorkflowStage stage, WorkflowNode node, int number, bool isChanged)
    {
        // A null stage or node fails here rather than later inside the presentation lookup or the
        // stage accessors.
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(node);
        Stage = stage;
        WorkflowNodeLook look = WorkflowNodePresentation.For(node);
        // Invariant culture keeps the number free of locale digit grouping or native digits, so
        // row 3 always reads "3".
        Number = number.ToString(CultureInfo.InvariantCulture);
        AccentKey = look.AccentKey;
        Icon = look.Icon;
        TypeLine = look.TypeLine;
        Subtitle = look.Subtitle;
        EntryNotes = stage.EntryNotes;
        // A labelled back-edge reads "label → back to Name"; an unlabelled one reads just "Back to
        // Name".
        Returns = stage.Returns.Select(r => r.Label is { } label
            ? $"{label} → back to {r.ToName}"
            : $"Back to {r.ToName}").ToImmutableArray();
        IsChanged = isChanged;
    }

    /// <summary>The underlying stage.</summary>
    public WorkflowStage Stage { get; }

    /// <summary>Represented node (selection target).</summary>
    public string NodeId => Stage.NodeId;

    /// <summary>Stage name.</summary>
    public string Name => Stage.Name;

    /// <summary>1-based stage number.</summary>
    public string Number { get; }

    /// <summary>Accent key (node's category).</summary>
    public string AccentKey { get; }

    /// <summary>Category glyph (colour comes from the accent resource).</summary>
    public LucideIconKind Icon { get; }

    /// <summary>'Kind · category' line.</summary>
    public string TypeLine { get; }

    /// <summary>Picked 'Name · Detail'; null ⇒ single line.</summary>
    public string? Subtitle { get; }

    /// <summary>True when a subtitle exists.</summary>
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);

    /// <summary>Advisory recipient checks.</summary>
    public ImmutableArray<string> EntryNotes { get; }

    /// <summary>True when there are entry notes.</summary>
    public bool HasEntryNotes => !EntryNotes.IsDefaultOrEmpty;

    /// <summary>Back-edges, already in the 'label → back to Name' text.</summary>
    public ImmutableArray<string> Returns { get; }

    /// <summary>True when the stage has any back-edges.</summary>
    public bool HasReturns => !Returns.IsDefaultOrEmpty;

    /// <summary>True when a draft has changed this stage vs the last save.</summary>
    public bool IsChanged { get; }

    /// <summary>Footer visible iff expanded and there is something to show.</summary>
    public bool ShowDetails => IsExpanded && (HasEntryNotes || HasReturns);

    /// <summary>Outline rows for a resolved graph, in the stage outline's order.</summary>
    public static IReadOnlyList<WorkflowStageRowViewModel> For(WorkflowGraph graph, IReadOnlySet<string>? touched = null)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ImmutableArray<WorkflowStage> stages = WorkflowStageOutline.Build(graph);
        List<WorkflowStageRowViewModel> rows = new(stages.Length);
        foreach (WorkflowStage stage in stages)
        {
            // A stage whose node is missing from the graph is skipped, so later rows close up and
            // numbering stays gapless.
            if (graph.FindNode(stage.NodeId) is not { } node) continue;
            // With no touched set nothing is marked changed; otherwise a stage counts as changed
            // if its own node or any node folded into it was touched.
            bool isChanged = touched is not null
                && (touched.Contains(stage.NodeId) || stage.FoldedNodeIds.Any(touched.Contains));
            // Numbering is 1-based from the rows actually added: if the second of three stages is
            // skipped, the rows are numbered 1 and 2.
            rows.Add(new WorkflowStageRowViewModel(stage, node, rows.Count + 1, isChanged));
        }
        return rows;
    }
}
