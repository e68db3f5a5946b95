/*
 * Builds a fixed, grouped palette of entries for the workflow editor and filters it by text. Each
 * entry comes from one of three factory helpers that look up the base node type and give the id a
 * kind-specific prefix, so node, preset and extension entries cannot share an id across kinds.
 * Search tests each entry's label or description and returns only groups with hits, while Items
 * flattens the same groups in order. Picking an entry turns it into an add-node intent through
 * ToIntent.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>A presentation-only Data Studio palette entry with structured editor metadata.</summary>
public sealed record WorkflowPaletteItem(WorkflowPaletteItemKind Kind, string Id, string Label, string? Description, string Type, string? Preset = null, string? Harness = null, string? Uses = null, string? Service = null)
{
    /// <summary>
    /// Only extension entries pass their label on to the intent. The two arguments after it are
    /// always null, and after is forwarded unchanged, so the caller decides where the node is
    /// inserted.
    /// </summary>
    public WorkflowEditorIntent.AddNode ToIntent(string? after) => new(Type, Preset, Uses, Kind == WorkflowPaletteItemKind.Extension ? Label : null, null, null, after);
    /// <summary>
    /// A case-insensitive substring test on the label, then on the description. A missing
    /// description counts as no match, and a null query throws.
    /// </summary>
    public bool Matches(string query) { ArgumentNullException.ThrowIfNull(query); return Label.Contains(query, StringComparison.OrdinalIgnoreCase) || (Description?.Contains(query, StringComparison.OrdinalIgnoreCase)??false); }
}

/// <summary>
/// A titled group. Search may return a copy of a group whose Items holds only the matching entries.
/// </summary>
public sealed record WorkflowPaletteGroup(string Title, ImmutableArray<WorkflowPaletteItem> Items);

/// <summary>Static catalog of the palette groups and entries shown in the workflow editor.</summary>
public static class WorkflowPaletteCatalog
{
    /// <summary>
    /// Group titles, used as the Title of each group in Groups.
    /// </summary>
    public const string TriggersGroup = "Triggers", AiGroup = "AI", ActionsGroup = "Actions", FlowControlGroup = "Flow control", PeopleGroup = "People", EventsGroup = "Events & time", DataGroup = "Data", PresetsGroup = "Agent presets", ExtensionsGroup = "From extensions";
    public static ImmutableArray<WorkflowPaletteGroup> Search(string query)
    {
        // A null, empty or whitespace query returns the full catalog instance without filtering.
        if (string.IsNullOrWhiteSpace(query)) return Groups;
        // Surrounding spaces are trimmed, so " delay " searches for "delay".
        var wanted = query.Trim(); var result = ImmutableArray.CreateBuilder<WorkflowPaletteGroup>();
        // Groups with no hits are dropped. A group where every item matches is reused as is;
        // otherwise a copy keeps only the hits, so one hit out of three items yields a one-item
        // copy under the same title.
        foreach (var group in Groups) { var items = group.Items.Where(i => i.Matches(wanted)).ToImmutableArray(); if (!items.IsEmpty) result.Add(items.Length == group.Items.Length ? group : group with { Items = items }); }
        return result.ToImmutable();
    }
    static WorkflowPaletteItem Node(WorkflowNodeType type, string? description, string? label = null)
    {
        // Ids take the form "node:" plus the catalog type name. A given label overrides the
        // catalog label, as the condition entry does.
        var t = WorkflowNodeCatalog.Get(type); return new(WorkflowPaletteItemKind.Node, "node:" + t.TypeName, label ?? t.Label, description, t.TypeName);
    }
    /// <summary>
    /// Preset entries add an Agent node. They carry the preset id, which ToIntent forwards, and the
    /// harness, which ToIntent does not pass on.
    /// </summary>
    static WorkflowPaletteItem Preset(WorkflowAgentPreset preset) { var base0 = WorkflowNodeCatalog.Get(WorkflowNodeType.Agent); return new(WorkflowPaletteItemKind.Preset, "preset:" + preset.Id, preset.Label, preset.Description, base0.TypeName, preset.Id, preset.Harness); }
    /// <summary>
    /// Service is the part of uses before the first dot, so "x.y" gives "x". A uses value without a
    /// dot makes the slice throw while the catalog is being built.
    /// </summary>
    static WorkflowPaletteItem Extension(string label, string uses)
    { var t = WorkflowNodeCatalog.Get(WorkflowNodeType.Action); return new(WorkflowPaletteItemKind.Extension, "extension:" + uses, label, null, t.TypeName, Uses: uses, Service: uses[..uses.IndexOf('.', StringComparison.Ordinal)]); }

    /// <summary>
    /// Static initializers run in textual order, so Groups is built before Items reads it. The
    /// arrays are wrapped without a copy, and groups appear in the order listed here.
    /// </summary>
    public static ImmutableArray<WorkflowPaletteGroup> Groups { get; } = ImmutableCollectionsMarshal.AsImmutableArray(new WorkflowPaletteGroup[]
    {
        new(TriggersGroup, ImmutableCollectionsMarshal.AsImmutableArray(new[]{Node(WorkflowNodeType.Trigger, "Starts the workflow on an event or schedule")})),
        new(AiGroup, ImmutableCollectionsMarshal.AsImmutableArray(new[]{Node(WorkflowNodeType.Agent, "Runs Claude Code, Codex or OpenCode with instructions and an output contract"), Node(WorkflowNodeType.Router, "Lets a model pick one of several labelled routes")})),
        new(ActionsGroup, ImmutableCollectionsMarshal.AsImmutableArray(new[]{Node(WorkflowNodeType.Action, "Calls an integration or a Zensavex action")})),
        new(FlowControlGroup, ImmutableCollectionsMarshal.AsImmutableArray(new[]{Node(WorkflowNodeType.Condition, "Branches on an expression or a value", "Condition / Switch"), Node(WorkflowNodeType.Parallel, "Starts several branches at once"), Node(WorkflowNodeType.Join, "Waits for parallel branches (all, any, first success)"), Node(WorkflowNodeType.End, "Finishes the run with a status and an output")})),
        new(PeopleGroup, ImmutableCollectionsMarshal.AsImmutableArray(new[]{Node(WorkflowNodeType.Human, "Approval, choice, form, or review & edit — in Zensavex or Telegram")})),
        new(EventsGroup, ImmutableCollectionsMarshal.AsImmutableArray(new[]{Node(WorkflowNodeType.Wait, "Durably waits for a matching Jira, GitLab or Telegram event"), Node(WorkflowNodeType.ReadEvents, "Pulls events that arrived for this run while it was busy"), Node(WorkflowNodeType.Delay, "Pauses for a duration")})),
        new(DataGroup, ImmutableCollectionsMarshal.AsImmutableArray(new[]{Node(WorkflowNodeType.Variables, "Sets or transforms run variables"), Node(WorkflowNodeType.Memory, "Explicitly searches, reads or writes shared memory"), Node(WorkflowNodeType.Artifacts, "Gathers files, screenshots and reports into the run")})),
        new(PresetsGroup, ImmutableCollectionsMarshal.AsImmutableArray(WorkflowAgentPresets.All.Select(Preset).ToArray())),
        new(ExtensionsGroup, ImmutableCollectionsMarshal.AsImmutableArray(new[]{Extension("Jira: Comment", "jira.addComment"), Extension("Jira: Transition issue", "jira.transitionIssue"), Extension("GitLab: Open merge request", "gitlab.openMergeRequest"), Extension("GitLab: Deploy stage", "gitlab.deploy"), Extension("Telegram: Send message", "telegram.sendMessage"), Extension("Loki: Query logs", "loki.query"), Extension("Mail.ru: Send mail", "mailru.sendMail")}))
    });
    /// <summary>
    /// Every entry of every group in one list, in group order and then item order.
    /// </summary>
    public static ImmutableArray<WorkflowPaletteItem> Items { get; } = Groups.SelectMany(g => g.Items).ToArray().ToImmutableArray();
}
