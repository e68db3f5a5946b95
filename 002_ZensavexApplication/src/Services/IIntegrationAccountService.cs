using Zensavex.Application.Dto;
using Zensavex.Application.Services.Accounts;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

public interface IIntegrationAccountService
{
    /// <summary>
    /// The PAT adders take a nullable base or organization URL, while Jira and YouTrack require a
    /// site URL.
    /// </summary>
    Task<IntegrationAccountListItem> AddGitHubPatAsync(string personalAccessToken, string? baseUrl, CancellationToken cancellationToken = default);
    Task<IntegrationAccountListItem> AddAzureDevOpsPatAsync(string personalAccessToken, string? organizationUrl, CancellationToken cancellationToken = default);
    Task<IntegrationAccountListItem> AddGitLabPatAsync(string personalAccessToken, string? baseUrl, CancellationToken cancellationToken = default);
    Task<IntegrationAccountListItem> AddJiraAccountAsync(string email, string apiToken, string siteUrl, CancellationToken cancellationToken = default);
    // Probe-without-save split of AddJiraAccountAsync: verifies the identity
    // and classifies the site (throws on a bad token or empty orgs) but
    // writes nothing to the vault. The connect flow uses it to learn what the
    // site offers before creating a project; SaveJiraAccountAsync then
    // persists. A site whose kind can't be detected yields Unknown — the
    // account still saves and resolves via discovery.
    Task<JiraAccountVerification> VerifyJiraAccountAsync(string email, string apiToken, string siteUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes neither a secret nor a cancellation token. Everything it persists comes from the
    /// verification VerifyJiraAccountAsync returned, so run that first.
    /// </summary>
    Task<IntegrationAccountListItem> SaveJiraAccountAsync(JiraAccountVerification verification);
    // Probes the site's deployment kind on its own. Throws on an unreachable
    // site; returns null when both signature documents parse but show no
    // wiki markers (genuinely undetermined — save with Unknown on purpose).
    Task<JiraDeploymentKind?> DetectJiraDeploymentAsync(string siteUrl, CancellationToken cancellationToken = default);
    // Swaps the secret behind an existing account, keeping its row id so the
    // issues/PRs it owns stay attached. jiraEmail is required for a Jira
    // replacement (ignored for everything else). Preserves whatever non-secret
    // material the existing credential carries. Throws KeyNotFoundException when
    // the account is gone.
    Task<IntegrationAccountListItem> ReplaceTokenAsync(Guid accountId, string token, string? jiraEmail, CancellationToken verifyCancellation = default);
    /// <summary>
    /// Takes only the key and no URL.
    /// </summary>
    Task<IntegrationAccountListItem> AddLinearAccountAsync(string apiKey, CancellationToken cancellationToken = default);
    Task<IntegrationAccountListItem> AddYouTrackAccountAsync(string permanentToken, string baseUrl, CancellationToken cancellationToken = default);
    // The generic, kind-dispatched account adder (v0.61.0): verifies the
    // linked credential as its OWN provider login — sovereign to any CLI
    // login, per AccountConnection.Locator — and saves the account plus the
    // locator-keyed credential. This is the only path for the
    // LinkedAccountContinuation connect kinds; it throws when a
    // cli_not_authenticated result slips through a vacuous locator
    // (NotConfiguredException, surfaced verbatim — the continuation path
    // already reported the state to the user).
    Task<IntegrationAccountListItem> AddLinkedAccountAsync(ProviderKind kind, string baseUrl, LinkedCredentialLocator locator, CancellationToken verifyCancellation = default);
    // Resolves a PR/issue identity's credential_ref to its token — the
    // locator-keyed resolution behind linked accounts, now that the account
    // row's credential_key is the bare "account:{id}".
    Task<string?> GetLinkedTokenAsync(string credentialRef, CancellationToken cancellationToken = default);
    /// <summary>
    /// Includes every stored account. ListForRepositoryAsync is the repository-ordered view that
    /// also omits unreadable tokens.
    /// </summary>
    Task<IReadOnlyList<IntegrationAccountListItem>> ListAsync(CancellationToken cancellationToken = default);
    // Ordered trust chain for a repository: accounts on the repo's own host,
    // then CLI connections scoping one of the repo's projects (whose tokens
    // never enter the account list), then other GitHub/Azure accounts.
    // Tokens unreadable under the current trust tier are omitted.
    Task<IReadOnlyList<IntegrationAccountListItem>> ListForRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletes the account row itself. To swap a secret without detaching owned issues and PRs, use
    /// ReplaceTokenAsync, which keeps the id.
    /// </summary>
    Task RemoveAsync(Guid accountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null result must be handled by the caller and is not an exception path.
    /// </summary>
    Task<string?> GetTokenAsync(Guid accountId, CancellationToken cancellationToken = default);
    // Lazy backfill of the host's authenticated login on a GitHub account.
    // A no-op when the cached login is already present, or when the row is
    // GitLab / Azure (UserLogin stays empty for those). Throws on a network
    // or auth failure so the caller can decide: the add-account path swallows
    // and lets AddAsync re-throw; the restore path likewise.
    Task EnsureUserLoginAsync(Guid accountId, CancellationToken cancellationToken = default);
}
