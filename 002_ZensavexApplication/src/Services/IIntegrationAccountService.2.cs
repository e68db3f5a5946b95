using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Account management for hosting and tracker integrations. Each Add method stores a new account
/// from the credentials given and returns it as a list item, so the caller can show it without
/// listing again.
/// </summary>
public interface IIntegrationAccountService
{
    /// <summary>
    /// The GitHub token is paired with a base URL, so one method serves more than one GitHub host.
    /// </summary>
    Task<IntegrationAccountListItem> AddGitHubPatAsync(string personalAccessToken, string baseUrl, CancellationToken cancellationToken = default);
    Task<IntegrationAccountListItem> AddAzureDevOpsPatAsync(string personalAccessToken, string organizationUrl, CancellationToken cancellationToken = default);
    Task<IntegrationAccountListItem> AddGitLabPatAsync(string personalAccessToken, string baseUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Jira takes three values where the other providers take one or two: the email and API token
    /// together authenticate against the given site.
    /// </summary>
    Task<IntegrationAccountListItem> AddJiraAccountAsync(string email, string apiToken, string siteUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Linear takes only an API key, with no base or site URL.
    /// </summary>
    Task<IntegrationAccountListItem> AddLinearAccountAsync(string apiKey, CancellationToken cancellationToken = default);
    Task<IntegrationAccountListItem> AddYouTrackAccountAsync(string permanentToken, string baseUrl, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<IntegrationAccountListItem>> ListAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Scopes the account list to one repository, where ListAsync returns every stored account.
    /// </summary>
    Task<IReadOnlyList<IntegrationAccountListItem>> ListForRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes the stored account by id.
    /// </summary>
    Task RemoveAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Decrypts and returns the stored access token for an account. Application-boundary
    /// callers use this (e.g. to feed the GitHub MCP's <c>GITHUB_TOKEN</c>) rather than
    /// reaching into <see cref="Zensavex.Integrations.IIntegrationAccountTokenResolver"/> —
    /// the resolver lives in <c>Zensavex.Integrations</c>, which the Blazor layer must not reference.
    /// </summary>
    Task<string> GetTokenAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-runs provider authentication for an already-stored account to backfill user
    /// identity fields (e.g. resolving a PAT account's user login on machines that added
    /// it before that lookup existed). No-op for non-GitHub accounts.
    /// </summary>
    Task EnsureUserLoginAsync(Guid accountId, CancellationToken cancellationToken = default);
}
