namespace Zensavex.Application.Dto.Automation.Triggers;

/// <summary>
/// What the editor asks of a Webhook trigger's Set up, Fix up, or resume (see spec 02-3): the
/// repository <see cref="RepositoryId"/> with <see cref="BaseBranch"/> — <see cref="Draft"/> the
/// setting for the pull requests it opens, <see cref="FullAccess"/> whether the repository
/// installation's grant may include the repository-management scope (spec 02-1).
/// <see cref="BaseBranch"/> is always sent explicitly.
/// </summary>
public sealed record WebhookSetupRequest(
    string WorkflowId, string NodeId, System.Guid RepositoryId, string BaseBranch,
    bool Draft, bool FullAccess);
