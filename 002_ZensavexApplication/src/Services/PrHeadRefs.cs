using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Where a provider lets you fetch a pull request's source like any other ref — spec 004 / FR-V17,
/// UFR-005. GitHub keeps an open PR fetchable under a ref that shares no name with the PR's live
/// source branch; GitLab's <c>merge-requests/N/head</c> identifies an MR by IID. One place for the
/// ref name, so the launch path and the second remote fetch
/// (<see cref="Zensavex.Domain.Interfaces.IGitRunner.FetchUrlRefAsync"/>) don't duplicate the string.
/// </summary>
internal static class PrHeadRefs
{
    /// <summary>
    /// The ref name to fetch for a pull request's source, or null where the provider has none of
    /// its own (Azure DevOps without a source branch, and every other provider).
    /// </summary>
    public static string? SourceRefFor(ProviderKind provider, string externalId, string sourceBranch) =>
        provider switch
        {
            ProviderKind.GitHub => $"refs/pull/{externalId}/head",
            ProviderKind.GitLab => $"refs/merge-requests/{externalId}/head",
            // Azure DevOps publishes no refs/pull/N/head. A PR's head commit is still rooted on the
            // live Source branch, so that branch — fetched like any other remote branch — is the ref
            // a worktree on the PR can be built on.
            ProviderKind.AzureDevOps =>
                string.IsNullOrWhiteSpace(sourceBranch) ? null : $"refs/heads/{sourceBranch}",
            _ => null,
        };
}
