namespace Zensavex.Domain.Entities;

/// <summary>
/// One issue on a parent chain above a ticket — e.g. an Azure DevOps Epic a
/// Task is grouped under. Storage-owned (<c>Zensavex.Domain</c>), a mirror of
/// <c>Zensavex.Integrations.Dtos.IssueAncestorDto</c> for the same reason
/// <see cref="PullRequestComment"/> is a mirror of <c>PrCommentDto</c>:
/// persistence shouldn't depend on the provider-integration contract assembly.
/// </summary>
public sealed record IssueAncestor(
    string ExternalId,
    string Title,
    string ExternalUrl,
    string? RepositoryName = null);
