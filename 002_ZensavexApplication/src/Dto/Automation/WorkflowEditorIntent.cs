using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One interpreted intent from the graphic Workflow editor (<see cref="RequestType.WorkflowEditor"/>).
/// Edits the visited document's WORKFLOW keys only: Nodes (a read side, never re-serialized) plus
/// <see cref="WorkflowDto.Graphic"/> (geometry). Expressions are preserved verbatim; the editor's
/// field controls are the documented string forms (field form / [list] / {dict} / when / preset).
/// Unknown keys inside a node entry are carried through untouched. The set is closed - adding a
/// kind is a recompile of both ends, which is the point.
/// </summary>
public abstract record WorkflowEditorIntent
{
    /// <summary>
    /// The private constructor is what closes the set. Only the records nested here can call it, so
    /// no type outside this declaration can derive from WorkflowEditorIntent, and a switch over the
    /// nested kinds sees every case there is. Adding a kind means adding a nested record here, and
    /// both ends must be rebuilt to know it. Each nested record is sealed, so none of the kinds can
    /// be extended either. Records compare by value, member by member, but ImmutableArray&lt;T&gt;
    /// compares by the underlying array reference, not its items. Two MoveNodes, Delete,
    /// SetNodeField, RenameFieldKey or CreateLoop intents built from separate arrays with the same
    /// items are therefore not equal unless they share one array instance. A default ImmutableArray
    /// is also distinct from an empty one, and enumerating a default one throws.
    /// </summary>
    private WorkflowEditorIntent()
    {
    }

    /// <summary>Set or clear one top-level workflow field (Key = routing, outputs, trigger, version, ...).</summary>
    /// <param name="Key">The field name; the exact reserved key, or any free name that round-trips yml.</param>
    /// <param name="Value">The field value, or null/empty to unset it.</param>
    public sealed record SetWorkflowField(string Key, string Value) : WorkflowEditorIntent;

    /// <summary>Move nodes by id on the graphic (unknown ids are ignored; nothing else moves).</summary>
    public sealed record MoveNodes(ImmutableArray<WorkflowNodeMove> Moves) : WorkflowEditorIntent;

    /// <summary>Retarget one transition's edge. The outcome (a/f/fail) and a node's kind follow mechanically.</summary>
    /// <param name="From">The transition's source node id (a section key): always a step id, or the
    /// root <c>Next</c> value for the entry transition.</param>
    /// <param name="To">The new target: a step id, a section key (a block - entry resolution), or an
    /// end id; null/empty = unset the edge.</param>
    /// <param name="Exit">The edge: success, false, fail, next, or an end id.</param>
    public sealed record Connect(string From, string To, string Exit) : WorkflowEditorIntent;

    /// <summary>Delete nodes/loops by id and transitions by edge; any transition referenced by a
    /// deleted item goes with it.</summary>
    public sealed record Delete(ImmutableArray<string> NodeIds, ImmutableArray<WorkflowEdgeRef> Edges, ImmutableArray<string> LoopIds) : WorkflowEditorIntent;

    /// <summary>
    /// Add a node. Type names the node's exact effective kind: script, prompt, action, ask, reset,
    /// reply, or plugin. Preset picks a shipped preset: a resolver (harness-build / external-run /
    /// external-review) for a block, or a PRESET_CATALOG member (gate / choose / converge) for a
    /// plugin node; absent picks the kind's built-in default (plugin = gate). Uses names the
    /// PresetPlugin by id for a custom plugin node. Name (a human title, never the step identity) is set via the dialog.
    /// </summary>
    public sealed record AddNode(string Type, string Preset, string Uses, string Name, double? X, double? Y, string After) : WorkflowEditorIntent;

    /// <summary>Set or clear a node's human title (Name); never its step identity.</summary>
    public sealed record SetNodeName(string NodeId, string Name) : WorkflowEditorIntent;

    /// <summary>Set or clear (value unset) a field-form value in a node - editor-generated keys only.</summary>
    /// <param name="Path">The ordered descent into the entry: scalar keys by name, item sub-maps by their value key,
    /// list/block items by zero-based index. Empty addresses the entry mapping itself.</param>
    public sealed record SetNodeField(string NodeId, ImmutableArray<WorkflowFieldStep> Path, WorkflowFieldValue Value)
        : WorkflowEditorIntent;

    /// <summary>Rename one key of the map addressed by Path (empty = the entry root) in place (dict entries; renaming the prompt's result key is rejected). Errors on a taken new name.</summary>
    public sealed record RenameFieldKey(string NodeId, ImmutableArray<WorkflowFieldStep> Path, string OldKey, string NewKey) : WorkflowEditorIntent;

    /// <summary>Rename a node's column key (its identity). Errors on a taken or existing id.</summary>
    public sealed record RenameNode(string NodeId, string NewId) : WorkflowEditorIntent;

    /// <summary>
    /// (Re-)apply <paramref name="PresetId"/> to the node: a plugin node materializes the preset's own
    /// entry (only wins - friendly_name is never touched); a script/prompt/action node keeps its kind and
    /// gains only the preset's MISSING keys - never overwriting what the role set (script:/uses:/query:/
    /// result:) with any value (by_role alone may follow when the edge derivation picks a new role,
    /// since edges overwrite it by construction). Custom preset ids are
    /// not resolved (handed plugin nodes).
    /// </summary>
    public sealed record ApplyPreset(string NodeId, string PresetId) : WorkflowEditorIntent;

    /// <summary>
    /// Confirmed conversion of a node's condition key when the kind row moves its column between the
    /// script: world (Bool) and preset value: (yes/no) storages. Script&lt;-&gt;plugin only - the one
    /// semantic-shape change: another kind clears the key silently. Unit families (bool literals,
    /// single-unit $watch, $expression, render whens) convert; unusual mixed shapes are rejected (nothing moves).
    /// </summary>
    public sealed record ConvertConditionKind(string NodeId, bool Confirmed) : WorkflowEditorIntent;

    /// <summary>Set or clear (value unset) one riding transition field (when / reset / ask): the
    /// root's classifiers (PreProcessor / PostProcessor / TrustCheck, keyed "__root__") and
    /// catch/back (root catch: rides the header; back: is step-only) are rejected here, and nodes
    /// use the dedicated intents: SetNodeField (Pass/Fail rows, incl. converge's converged:/over:),
    /// DialByExitIntent's raw mode (dialogs), ApplyPreset.</summary>
    public sealed record SetTransitionField(WorkflowEdgeRef Edge, string Key, string Value) : WorkflowEditorIntent;

    /// <summary>Toggle a transition's back: flag. A catch (roots included) keeps its riding fields, a.f
    /// stays untouched. Back on an authored success/fail edge carrying when/reset/ask migrates that edge
    /// (re-keys edge`&lt;exit&gt;: to an index, demotes a when-target node to its inline field, reports the
    /// rewrite); Back also emits the naming nudge. Back off fails when a failure edge under it sits
    /// on the bare (back:-less) auto-index key.</summary>
    public sealed record SetTransitionBack(WorkflowEdgeRef Edge, bool Back) : WorkflowEditorIntent;

    /// <summary>Group nodes into a loop - the start node's own section if any, else a fresh block
    /// (tagging a node already in a loop moves it). method:, below: and effects: seed too.</summary>
    public sealed record CreateLoop(ImmutableArray<string> NodeIds) : WorkflowEditorIntent;

    /// <summary>Set or clear (Value empty) one loop sibling field; key: renames the loop itself.</summary>
    public sealed record SetLoopField(string LoopId, string Key, string Value) : WorkflowEditorIntent;
}
