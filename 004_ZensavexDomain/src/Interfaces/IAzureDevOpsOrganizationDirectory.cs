namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Lists the Azure DevOps organizations a personal access token can reach,
/// using the token's own authentication rather than any project-scoped call —
/// that is why this sits beside the add-account flow and not beside
/// <see cref="IIssueTrackerAutomation"/>. A 401 out of this surfaces as
/// <c>IntegrationAuthenticationException</c>, and scopes do not enter into it:
/// discovery is complete only once the account-list request actually succeeds.
/// </summary>
public interface IAzureDevOpsOrganizationDirectory
{
    /// <summary>
    /// Organization root URLs, deduplicated against what the listing returns
    /// — a legacy account appears under more than one name. Empty on success
    /// means a valid token with no AzDO organizations, which the caller must
    /// not confuse with a failed discovery.
    /// </summary>
    Task<IReadOnlyList<string>> ListOrganizationUrlsAsync(
        string token,
        CancellationToken cancellationToken = default);
}
