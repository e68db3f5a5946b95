using Zensavex.Application.Bootstrap;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Accounts;
using Zensavex.Domain.Enums;

namespace Zensavex.App.Services.Accounts;

/// <summary>
/// The found-accounts helper's look: the GitHub CLI's logins (<c>gh auth status --json hosts</c>) and the
/// token variables the environment carries, each offered as a linked account that re-reads its
/// credential from where it was found. Written from the callers of <see cref="IAccountDiscoveryService"/>
/// and the pieces beside it (<see cref="GhAccount"/>, <see cref="LinkedCredentialSources"/>,
/// <see cref="CodeHostCliSignIn"/>).
/// </summary>
public sealed class AccountDiscoveryService : IAccountDiscoveryService
{
    /// <summary>The variables a found account can be linked to, per provider, in the order they are offered.</summary>
    private static readonly (string Name, ProviderKind Kind)[] TokenVariables =
    [
        ("GH_TOKEN", ProviderKind.GitHub),
        ("GITHUB_TOKEN", ProviderKind.GitHub),
        ("GITLAB_TOKEN", ProviderKind.GitLab),
    ];

    private readonly IIntegrationAccountService _accounts;
    private readonly Func<string, string?> _locate;
    private readonly AgentCliInvoke _run;
    private readonly Func<string, string?> _environment;

    public AccountDiscoveryService(IIntegrationAccountService accounts)
        : this(accounts, AgentCliLocator.Locate,
            (invocation, ct) => AgentCliRunner.RunAsync(invocation, CodeHostCliSignIn.Timeout, CodeHostCliSignIn.MaxOutputChars, ct),
            Environment.GetEnvironmentVariable)
    {
    }

    internal AccountDiscoveryService(
        IIntegrationAccountService accounts, Func<string, string?> locate, AgentCliInvoke run, Func<string, string?> environment)
    {
        _accounts = accounts;
        _locate = locate;
        _run = run;
        _environment = environment;
    }

    public async Task<IReadOnlyList<DiscoveredAccount>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var existing = await _accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        var found = new List<DiscoveredAccount>();

        foreach (var login in await GhLoginsAsync(cancellationToken).ConfigureAwait(false))
        {
            var baseUrl = string.Equals(login.Host, "github.com", StringComparison.OrdinalIgnoreCase) ? null : "https://" + login.Host;
            var locator = LinkedCredentialLocator.Create(LinkedCredentialLocator.Sources.Gh, ("host", login.Host), ("user", login.Login));
            found.Add(new DiscoveredAccount(
                ProviderKind.GitHub, login.Login, baseUrl, LinkedCredentialLocator.Sources.Gh,
                login.IsValid ? FoundSignInState.Ready : FoundSignInState.SignedOut,
                new FoundSignIn(LinkedCredentialLocator.Sources.Gh, login.Host, locator),
                Note: login.IsValid ? null : "Signed out of the GitHub CLI",
                ConnectedAccountId: Connected(existing, ProviderKind.GitHub, login.Host, login.Login)));
        }

        foreach (var (name, kind) in TokenVariables)
        {
            if (string.IsNullOrWhiteSpace(_environment(name)))
                continue;
            var host = kind == ProviderKind.GitHub ? "github.com" : "gitlab.com";
            var locator = LinkedCredentialLocator.Create(LinkedCredentialLocator.Sources.Env, ("name", name));
            found.Add(new DiscoveredAccount(
                kind, Login: null, BaseUrl: null, Source: name, FoundSignInState.Ready,
                new FoundSignIn(LinkedCredentialLocator.Sources.Env, host, locator),
                ConnectedAccountId: Connected(existing, kind, host, login: null)));
        }

        return found;
    }

    public Task<IntegrationAccountListItem> ConnectAsync(
        DiscoveredAccount account, string? organizationUrl, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        if (account.Found.Locator is not { } locator)
            throw new InvalidOperationException($"Zensavex can't read a credential from {account.Source}.");
        var baseUrl = string.IsNullOrWhiteSpace(organizationUrl) ? account.BaseUrl : organizationUrl.Trim();
        return _accounts.AddLinkedAccountAsync(account.Kind, baseUrl!, locator, cancellationToken);
    }

    /// <summary>The logins the GitHub CLI holds; none when it is missing or its status can't be read.</summary>
    private async Task<IReadOnlyList<GhAccount>> GhLoginsAsync(CancellationToken cancellationToken)
    {
        if (_locate("gh") is not { } gh)
            return [];
        try
        {
            var result = await _run(new AgentCliInvocation(
                gh,
                ["auth", "status", "--json", "hosts"],
                WorkingDirectory: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                RequireExecutable: false,
                RemovePrefixes: LinkedCredentialSources.ScrubbedVariables), cancellationToken).ConfigureAwait(false);
            return GhAccount.ParseStatus(result.StdOut);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return [];
        }
    }

    /// <summary>The integration account already connected for this provider, host and login, if any.</summary>
    private static Guid? Connected(IReadOnlyList<IntegrationAccountListItem> existing, ProviderKind kind, string host, string? login)
        => existing.FirstOrDefault(a => a.Provider == kind
                                        && string.Equals(HostOf(a.BaseUrl, kind), host, StringComparison.OrdinalIgnoreCase)
                                        && (login is null || string.Equals(a.UserLogin, login, StringComparison.OrdinalIgnoreCase)))?.Id;

    private static string HostOf(string? baseUrl, ProviderKind kind)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return kind == ProviderKind.GitHub ? "github.com" : "gitlab.com";
        var host = uri.IsDefaultPort ? uri.Host : uri.Authority;
        return string.Equals(host, "api.github.com", StringComparison.OrdinalIgnoreCase) ? "github.com" : host;
    }
}
