namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The outcome of <see cref="Zensavex.Application.Services.Automation.Store.ProjectWorkflowStore.Create"/>.
/// </summary>
/// <param name="Id">
/// The identifier of the newly created workflow, or <see langword="null"/> when
/// <paramref name="Refusal"/> is set.
/// </param>
/// <param name="Stamp">The version the caller's next save must supply, or <see langword="null"/> when refused.</param>
/// <param name="Refusal">The reason creation was refused; <see langword="null"/> when it succeeded.</param>
public sealed record WorkflowCreationResult(string? Id, WorkflowFileStamp? Stamp, string? Refusal)
{
    /// <summary>
    /// Gets whether the workflow was created.
    /// </summary>
    public bool IsCreated => Id is not null;

    /// <summary>
    /// A successful creation.
    /// </summary>
    public static WorkflowCreationResult Created(string id, WorkflowFileStamp stamp)
        => new(id, stamp, null);

    /// <summary>
    /// A refused creation.
    /// </summary>
    public static WorkflowCreationResult Refused(string reason) => new(null, null, reason);
}
