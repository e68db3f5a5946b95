/*
 * Verifies a secret against the provider registered for the account's kind, then saves it as an
 * account row and reads it back when a token is needed. Each add method normalizes the base URL
 * and verification comes first, so nothing is written for a refused secret. The shared save step
 * builds the row, writes any pasted secret to the credential store under the row's key, and then
 * saves the database context. GetTokenAsync looks at the row's CredentialRef and asks either the
 * linked resolver or the credential store. The repository listing uses it to drop accounts whose
 * token can't be read.
 */
using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Application.Services.Accounts;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Connects, lists and removes integration accounts. Every add verifies the secret against the
/// account's own provider first; the account row keeps the identity and the secret goes to the
/// credential store under the row's <see cref="IntegrationAccount.CredentialRef"/>
/// (<c>account:{id}</c>), or, for a linked account, the row keeps the locator and the external tool
/// keeps the secret.
/// </summary>
public sealed class IntegrationAccountService(
    ZensavexDbContext db,
    IEnumerable<IProvider> providers,
    ICredentialStore credentials,
    ILogger<IntegrationAccountService> logger,
    IJiraDeploymentProbe? jiraProbe = null,
    ILinkedCredentialResolver? linkedCredentials = null,
    IProviderFailureClassifier? failures = null) : IIntegrationAccountService
{
    /// <summary>
    /// Fallback base URLs used by OrDefault when the caller passes a blank URL. Linear always uses
    /// its default, while YouTrack and Jira take whatever URL the caller supplies.
    /// </summary>
    internal const string GitHubDefaultBaseUrl = "https://api.github.com";
    internal const string GitLabDefaultBaseUrl = "https://gitlab.com";
    internal const string AzureDevOpsDefaultBaseUrl = "https://dev.azure.com";
    internal const string LinearDefaultBaseUrl = "https://api.linear.app";

    private readonly ZensavexDbContext _db = db;
    private readonly IEnumerable<IProvider> _providers = providers;
    private readonly ICredentialStore _credentials = credentials;
    private readonly ILogger<IntegrationAccountService> _logger = logger;
    /// <summary>
    /// The three optional collaborators change behaviour when absent. Without the probe,
    /// DetectJiraDeploymentAsync throws. Without the resolver, linked adds throw and
    /// GetLinkedTokenAsync returns null. Without the classifier, only unreachable hosts are turned
    /// into AccountConnectException.
    /// </summary>
    private readonly IJiraDeploymentProbe? _jiraProbe = jiraProbe;
    private readonly ILinkedCredentialResolver? _linked = linkedCredentials;
    private readonly IProviderFailureClassifier? _failures = failures;

    /// <summary>
    /// A blank baseUrl takes the default; any other value is trimmed and loses trailing slashes, so
    /// "host/api/" is stored as "host/api".
    /// </summary>
    public Task<IntegrationAccountListItem> AddGitHubPatAsync(string personalAccessToken, string? baseUrl, CancellationToken cancellationToken = default)
        => AddWithSecretAsync(ProviderKind.GitHub, personalAccessToken, OrDefault(baseUrl, GitHubDefaultBaseUrl), AuthType.Pat, cancellationToken);

    public Task<IntegrationAccountListItem> AddAzureDevOpsPatAsync(string personalAccessToken, string? organizationUrl, CancellationToken cancellationToken = default)
        => AddWithSecretAsync(ProviderKind.AzureDevOps, personalAccessToken, OrDefault(organizationUrl, AzureDevOpsDefaultBaseUrl), AuthType.Pat, cancellationToken);

    public Task<IntegrationAccountListItem> AddGitLabPatAsync(string personalAccessToken, string? baseUrl, CancellationToken cancellationToken = default)
        => AddWithSecretAsync(ProviderKind.GitLab, personalAccessToken, OrDefault(baseUrl, GitLabDefaultBaseUrl), AuthType.Pat, cancellationToken);

    /// <summary>
    /// Verification runs with the caller's token, but the save that follows runs with
    /// CancellationToken.None, so only the network check can be cancelled.
    /// </summary>
    public async Task<IntegrationAccountListItem> AddJiraAccountAsync(string email, string apiToken, string siteUrl, CancellationToken cancellationToken = default)
        => await SaveJiraAccountAsync(await VerifyJiraAccountAsync(email, apiToken, siteUrl, cancellationToken));

    public async Task<JiraAccountVerification> VerifyJiraAccountAsync(string email, string apiToken, string siteUrl, CancellationToken cancellationToken = default)
    {
        // The site is normalized the same way OrDefault does, but it is required because there is
        // no default.
        var site = siteUrl.Trim().TrimEnd('/');
        // Jira takes the pair as one composite secret, email:token.
        var credential = $"{email.Trim()}:{apiToken.Trim()}";
        var user = await VerifyAsync(ProviderKind.Jira, credential, site, cancellationToken);
        // The result carries the composite credential, so a caller can show the verified user and
        // later pass the same record to SaveJiraAccountAsync without verifying again.
        return new JiraAccountVerification(site, email.Trim(), credential, user);
    }

    /// <summary>
    /// Uses CancellationToken.None so that a secret already verified is always stored together with
    /// its row.
    /// </summary>
    public Task<IntegrationAccountListItem> SaveJiraAccountAsync(JiraAccountVerification verification)
        => SaveAsync(ProviderKind.Jira, verification.SiteUrl, AuthType.BasicAuth, verification.User, verification.Credential, locator: null, CancellationToken.None);

    public async Task<JiraDeploymentKind?> DetectJiraDeploymentAsync(string siteUrl, CancellationToken cancellationToken = default)
    {
        if (_jiraProbe is null)
            throw new InvalidOperationException("No Jira deployment probe is registered.");
        return await _jiraProbe.DetectAsync(siteUrl.Trim().TrimEnd('/'), cancellationToken);
    }

    /// <summary>
    /// The row is loaded with tracking, so the changes made below are written by the single
    /// SaveChangesAsync at the end.
    /// </summary>
    public async Task<IntegrationAccountListItem> ReplaceTokenAsync(Guid accountId, string token, string? jiraEmail, CancellationToken verifyCancellation = default)
    {
        var account = await _db.IntegrationAccounts.FirstOrDefaultAsync(a => a.Id == accountId, verifyCancellation)
            ?? throw new KeyNotFoundException($"Account {accountId} not found.");
        // The Jira email is checked before any network call. A null email throws
        // ArgumentException, and for other providers the email is ignored.
        var secret = account.Provider == ProviderKind.Jira
            ? $"{(jiraEmail ?? throw new ArgumentException("A Jira account needs its email.", nameof(jiraEmail))).Trim()}:{token.Trim()}"
            : token.Trim();
        // Verifies against the URL stored on the row, not against one supplied by the caller.
        var user = await VerifyAsync(account.Provider, secret, account.BaseUrl, verifyCancellation);
        // A token of another user is refused before anything is written.
        if (user.ExternalId != account.UserExternalId)
            throw new AccountMismatchException(account.Provider, account.DisplayName, !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName! : user.Login);

        // A linked account that gets a pasted secret becomes a stored-secret account.
        account.CredentialRef = AccountKey(account.Id);
        account.AuthType = account.Provider == ProviderKind.Jira ? AuthType.BasicAuth : AuthType.Pat;
        ApplyIdentity(account, user);
        // The secret is stored under the account key before the row is saved, so by the time the
        // row points at that key the key holds the new secret.
        await _credentials.SetAsync(account.CredentialRef, secret, verifyCancellation);
        await _db.SaveChangesAsync(verifyCancellation);
        return ToListItem(account);
    }

    /// <summary>
    /// Linear takes no base URL from the caller.
    /// </summary>
    public Task<IntegrationAccountListItem> AddLinearAccountAsync(string apiKey, CancellationToken cancellationToken = default)
        => AddWithSecretAsync(ProviderKind.Linear, apiKey, LinearDefaultBaseUrl, AuthType.Pat, cancellationToken);

    public Task<IntegrationAccountListItem> AddYouTrackAccountAsync(string permanentToken, string baseUrl, CancellationToken cancellationToken = default)
        => AddWithSecretAsync(ProviderKind.YouTrack, permanentToken, baseUrl.Trim().TrimEnd('/'), AuthType.Pat, cancellationToken);

    /// <summary>
    /// The token is resolved from the external source only so that it can be verified. SaveAsync
    /// receives a null secret, so nothing goes to the credential store and CredentialRef holds the
    /// locator text.
    /// </summary>
    public async Task<IntegrationAccountListItem> AddLinkedAccountAsync(ProviderKind kind, string baseUrl, LinkedCredentialLocator locator, CancellationToken verifyCancellation = default)
    {
        var resolver = _linked ?? throw new InvalidOperationException("No linked credential source is registered.");
        var credential = await resolver.ResolveAsync(locator, verifyCancellation);
        var user = await VerifyAsync(kind, credential.Token, baseUrl, verifyCancellation);
        return await SaveAsync(kind, baseUrl, AuthType.Linked, user, secret: null, locator, verifyCancellation);
    }

    public async Task<string?> GetLinkedTokenAsync(string credentialRef, CancellationToken cancellationToken = default)
    {
        // Returns null, without throwing, when the ref is not a locator or no resolver is
        // registered.
        var locator = LinkedCredentialLocator.TryParse(credentialRef);
        if (locator is null || _linked is null)
            return null;
        return (await _linked.ResolveAsync(locator, cancellationToken)).Token;
    }

    public async Task<IReadOnlyList<IntegrationAccountListItem>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Read-only query, oldest account first.
        var accounts = await _db.IntegrationAccounts.AsNoTracking()
            .OrderBy(a => a.CreatedAt)
            .ToListAsync(cancellationToken);
        return accounts.Select(ToListItem).ToList();
    }

    public async Task<IReadOnlyList<IntegrationAccountListItem>> ListForRepositoryAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var repo = await _db.Repositories.AsNoTracking().FirstOrDefaultAsync(r => r.Id == repositoryId, cancellationToken)
            ?? throw new KeyNotFoundException($"Repository {repositoryId} not found.");
        // The repository's chosen remote URL supplies both the host to match and the provider kind
        // that serves it. A repository with no remote gets null for both, and then only CreatedAt
        // orders the list.
        var remoteUrl = PrRemoteUrlHelper.PickRemoteUrl(repo.RemotesJson);
        var host = HostOf(remoteUrl);
        var serving = string.IsNullOrEmpty(remoteUrl) ? null : PrRemoteUrlHelper.IdentifyProvider(remoteUrl);

        var accounts = await _db.IntegrationAccounts.AsNoTracking().ToListAsync(cancellationToken);
        var ordered = accounts
            .Where(a => a.Provider is ProviderKind.GitHub or ProviderKind.GitLab or ProviderKind.AzureDevOps)
            // Accounts on the repository's own host first, then the other code-host accounts.
            .OrderByDescending(a => host is not null && string.Equals(HostOf(a.BaseUrl) is { } h ? WebHost(h) : null, WebHost(host), StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(a => serving is not null && a.Provider == serving)
            .ThenBy(a => a.CreatedAt)
            .ToList();

        var result = new List<IntegrationAccountListItem>();
        foreach (var account in ordered)
        {
            // Accounts whose token can't be read here are left out.
            if (await GetTokenAsync(account.Id, cancellationToken) is null)
                continue;
            result.Add(ToListItem(account));
        }
        return result;
    }

    public async Task RemoveAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        // An unknown id is a silent no-op.
        var account = await _db.IntegrationAccounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);
        if (account is null)
            return;
        // Only secrets this service stored are deleted; for a linked account the external tool
        // keeps its secret. The store delete happens before the row is removed.
        if (!LinkedCredentialLocator.IsLocator(account.CredentialRef) && !string.IsNullOrEmpty(account.CredentialRef))
        {
            await _credentials.DeleteAsync(account.CredentialRef, cancellationToken);
        }
        _db.IntegrationAccounts.Remove(account);
        await _db.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Removed {Provider} account {AccountId}", account.Provider, account.Id);
    }

    public async Task<string?> GetTokenAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        // Projects only CredentialRef, so a missing row and an empty ref both end in null.
        var credentialRef = await _db.IntegrationAccounts
            .Where(a => a.Id == accountId)
            .Select(a => a.CredentialRef)
            .FirstOrDefaultAsync(cancellationToken);
        if (string.IsNullOrEmpty(credentialRef))
            return null;
        if (LinkedCredentialLocator.IsLocator(credentialRef))
            return await GetLinkedTokenAsync(credentialRef, cancellationToken);
        return await _credentials.GetAsync(credentialRef, cancellationToken);
    }

    public async Task EnsureUserLoginAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var account = await _db.IntegrationAccounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
            ?? throw new KeyNotFoundException($"Account {accountId} not found.");
        // Only GitHub accounts with no stored login are filled in; every other case returns
        // without a network call.
        if (account.Provider != ProviderKind.GitHub || !string.IsNullOrEmpty(account.UserLogin))
            return;
        var token = await GetTokenAsync(accountId, cancellationToken)
            ?? throw new InvalidOperationException("Credentials are missing for the selected account. Reconnect it in Settings > Accounts.");
        // Calls the provider directly rather than VerifyAsync, so a failure surfaces as the
        // provider's own exception, not as AccountConnectException.
        var user = await ProviderFor(account.Provider).VerifyAsync(token, account.BaseUrl, cancellationToken);
        account.UserLogin = user.Login;
        await _db.SaveChangesAsync(cancellationToken);
    }

    private async Task<IntegrationAccountListItem> AddWithSecretAsync(ProviderKind kind, string secret, string baseUrl, AuthType authType, CancellationToken cancellationToken)
    {
        // The trimmed value is used for both verification and storage, so the stored secret is
        // exactly the one that was verified.
        var trimmed = secret.Trim();
        var user = await VerifyAsync(kind, trimmed, baseUrl, cancellationToken);
        return await SaveAsync(kind, baseUrl, authType, user, trimmed, locator: null, cancellationToken);
    }

    private async Task<IntegrationAccountListItem> SaveAsync(
        ProviderKind kind, string baseUrl, AuthType authType, ProviderUser user, string? secret, LinkedCredentialLocator? locator, CancellationToken cancellationToken)
    {
        var account = new IntegrationAccount
        {
            Provider = kind,
            BaseUrl = baseUrl,
            AuthType = authType,
            CreatedAt = DateTime.UtcNow,
        };
        // A linked account's ref is the locator text; any other account gets the "account:{id}"
        // key built from the row's Id.
        account.CredentialRef = locator?.ToString() ?? AccountKey(account.Id);
        ApplyIdentity(account, user);

        if (secret is not null)
        {
            await _credentials.SetAsync(account.CredentialRef, secret, cancellationToken);
        }
        _db.IntegrationAccounts.Add(account);
        await _db.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Connected {Provider} account {AccountId} at {BaseUrl}", kind, account.Id, baseUrl);

        // Missing scopes are computed only when the provider reported scopes, and an empty result
        // becomes null. They go back to the caller but are not stored on the row; ScopesJson keeps
        // the granted list.
        var missing = user.TokenScopes is null ? null : ProviderTokenScopes.MissingScopes(kind, user.TokenScopes);
        return ToListItem(account) with { MissingScopes = missing is { Count: > 0 } ? missing : null };
    }

    private static void ApplyIdentity(IntegrationAccount account, ProviderUser user)
    {
        account.UserExternalId = user.ExternalId;
        // An empty login from the provider keeps whatever login the row already holds, which
        // matters when ReplaceTokenAsync refreshes an existing row.
        account.UserLogin = string.IsNullOrEmpty(user.Login) ? account.UserLogin : user.Login;
        account.UserEmail = user.Email;
        account.DisplayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName! : user.Login;
        // Null scopes are stored as an empty JSON array, never as null.
        account.ScopesJson = JsonSerializer.Serialize(user.TokenScopes ?? []);
        account.Status = IntegrationAccountStatus.Active;
        account.LastVerifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The provider's check of a secret, with a refused token or a host that could not be reached
    /// raised as the <see cref="AccountConnectException"/> the settings pages word for the user.
    /// </summary>
    private async Task<ProviderUser> VerifyAsync(ProviderKind kind, string secret, string? baseUrl, CancellationToken cancellationToken)
    {
        try
        {
            return await ProviderFor(kind).VerifyAsync(secret, baseUrl, cancellationToken);
        }
        catch (Exception failure) when (ConnectFailureOf(failure) is { } reason)
        {
            // A base URL without a readable host is reported with an empty host string.
            throw new AccountConnectException(reason, kind, HostOf(baseUrl) ?? string.Empty, failure);
        }
    }

    /// <summary>
    /// A refusal recognised by the classifier wins. Otherwise an HttpRequestException with no
    /// status code, meaning no HTTP response came back, counts as unreachable, and anything else
    /// yields null.
    /// </summary>
    private AccountConnectFailure? ConnectFailureOf(Exception failure)
        => _failures?.Classify(failure)?.Kind == AccountSyncProblemKind.TokenRefused ? AccountConnectFailure.Refused
           : failure is HttpRequestException { StatusCode: null } ? AccountConnectFailure.Unreachable
           : null;

    /// <summary>
    /// When several providers share a kind, the first one registered is used.
    /// </summary>
    private IProvider ProviderFor(ProviderKind kind)
        => _providers.FirstOrDefault(p => p.Kind == kind)
           ?? throw new InvalidOperationException($"No provider registered for {kind}.");

    private static IntegrationAccountListItem ToListItem(IntegrationAccount a) => new(
        a.Id,
        a.Provider,
        a.DisplayName,
        a.BaseUrl,
        a.UserExternalId,
        a.UserEmail,
        a.Status,
        a.CreatedAt,
        a.LastVerifiedAt,
        LinkedVia: LinkedCredentialLocator.TryParse(a.CredentialRef)?.DisplaySource,
        UserLogin: a.UserLogin);

    /// <summary>
    /// The "D" format writes the Guid as 32 hex digits with hyphens, matching the key the store is
    /// written and read under.
    /// </summary>
    private static string AccountKey(Guid id) => $"account:{id:D}";

    private static string OrDefault(string? url, string fallback)
        => string.IsNullOrWhiteSpace(url) ? fallback : url.Trim().TrimEnd('/');

    private static string? HostOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Absolute URLs yield their host. Anything else falls through to the scp-like form.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) return uri.Host;
        // scp-like ssh remotes: git@host:owner/repo.git
        var at = url.IndexOf('@');
        var colon = url.IndexOf(':', at + 1);
        // Example "git@h:o/r.git": '@' at 3, ':' at 5, giving "h". With no '@', at is -1 and the
        // test fails, so the result is null.
        return at >= 0 && colon > at ? url[(at + 1)..colon] : null;
    }

    // api.github.com and github.com name one host for matching an account to a remote.
    private static string WebHost(string host)
        => host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
}
