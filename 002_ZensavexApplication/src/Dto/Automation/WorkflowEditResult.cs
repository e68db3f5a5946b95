namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The result of one Edits-domain operation applied by the editing session:
/// the new exploded document, or a refusal message (the refuse-rather-than-
/// invent rule). On success the extra fields report what the operation did
/// for the bridge's edits system-message note (workflow-editor Section 8):
/// the new node id (add), the new edge (draw), the generated loop id (create
/// loop), or how many branches a count edit removed.
/// </summary>
public sealed record WorkflowEditResult(WorkflowDocument Document, string? Refusal = null)
{
    /// <summary>True when the edit was refused; Document is still the (valid) current document.</summary>
    public bool IsRefused => Refusal is not null;

    /// <summary>The id of a newly added node (add-node success).</summary>
    public string? NodeId { get; init; }

    /// <summary>The newly drawn edge (draw-edge success).</summary>
    public WorkflowEdge? Edge { get; init; }

    /// <summary>The generated id of a newly created loop (create-loop success).</summary>
    public string? LoopId { get; init; }

    /// <summary>Branches removed by a shrinking count edit (Section 6.6.3).</summary>
    public int RemovedBranches { get; init; }

    /// <summary>
    /// True when the caller must show shrink-confirmation before applying the
    /// edit (count lowered below the current count at the count submit stage —
    /// "lowering at the count edit itself" per Section 6.6.3). The document
    /// returned is unchanged in this case.
    /// </summary>
    public bool NeedsConfirmation { get; init; }
}
