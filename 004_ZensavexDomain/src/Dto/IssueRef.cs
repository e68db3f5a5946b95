namespace Zensavex.Domain.Dto;

/// <summary>
/// A lightweight identifier-only issue reference: provider-native handle plus browser URL
/// and the source repository's display name and URL (for resolving relative cross-links to
/// the source repo's home or wiki). Useful when callers need to reference an issue without
/// paying the cost of a full <see cref="IssueDto"/>, and when walking the parent chain they need
/// each level's URL to resolve relative refs against the correct level.
/// </summary>
/// <param name="ExternalId">Provider-native handle (e.g. GitHub's NodeId).</param>
/// <param name="Number">Per-repo human-facing number.</param>
/// <param name="RepositoryName">Display name of the source repository.</param>
/// <param name="RepositoryUrl">Browser URL of the source repository.</param>
/// <param name="ExternalUrl">Browser URL for the issue.</param>
public sealed record IssueRef(
    string ExternalId,
    int Number,
    string RepositoryName,
    string RepositoryUrl,
    string ExternalUrl);
