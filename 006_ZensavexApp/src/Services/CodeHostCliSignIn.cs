using Zensavex.App.Services.Accounts;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Accounts;
using Zensavex.Application.Services.CodeHosts;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;

namespace Zensavex.App.Services;

/// <summary>
/// Signs a code host account in by running the host's own CLI (<c>gh</c>/<c>glab</c>).
///
/// That is a separate authentication surface from the OAuth device flow: some tenants accept the tool's own
/// client where a generic client is conditionally blocked, others are the inverse, so having both matters. Crucially
/// the token never reaches Zensavex - the CLI stores it, and Zensavex records only <c>host</c>/<c>user</c> and re-resolves
/// it from the CLI's own store on every use. The login itself is run interactively by the CLI in the user's own
/// terminal (it opens a browser and prompts 2FA), so Zensavex neither sees nor handles the secret.
///
/// When the CLI holds more than one session on the host the GitHub API cannot reliably say which is in use, so the
/// caller is asked to choose rather than Zensavex guessing - a wrong account would be worse than asking.
/// </summary>
internal sealed class CodeHostCliSignIn
{
    /// <summary>
    /// The default wiring runs every CLI call under the shared timeout and output cap; tests use
    /// the internal constructor to swap in a fake locator and runner.
    /// </summary>
    public CodeHostCliSignIn()
        : this(AgentCliLocator.Locate,
            (invocation, ct) => AgentCliRunner.RunAsync(invocation, Timeout, MaxOutputChars, ct))
    {
    }

    internal CodeHostCliSignIn(Func<string, string?> locate, AgentCliInvoke run)
    {
        _locate = locate;
        _run = run;
    }

    private readonly Func<string, string?> _locate;
    private readonly AgentCliInvoke _run;

    /// <summary>Bounds a lookup that should be instant; a hung CLI must not stall the account list on open.</summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Caps captured CLI output at 65,536 characters, far more than an auth status or model listing
    /// needs, so a runaway process cannot grow memory without bound.
    /// </summary>
    internal const int MaxOutputChars = 64 * 1024;

    public static string? CliFor(ProviderKind kind) => kind switch
    {
        ProviderKind.GitHub => "gh",
        ProviderKind.GitLab => "glab",
        _ => null,
    };

    /// <summary>
    /// False both for a provider with no CLI and for a CLI that cannot be found on this machine, so
    /// the surface can hide the option in either case.
    /// </summary>
    public bool IsAvailable(ProviderKind kind) => CliFor(kind) is { } cli && _locate(cli) is not null;

    /// <summary>
    /// Looks up the CLI's active login and registers it. Returning normally means the account is now usable; a
    /// <see cref="CodeHostCliSignInException"/> carries a sentence fit to show the user as-is.
    /// </summary>
    public async Task<IntegrationAccountListItem> ImportAsync(
        ProviderKind kind,
        string? serverUrl,
        IIntegrationAccountService accounts,
        CancellationToken cancellationToken)
    {
        // An unsupported provider is a programming error rather than a user mistake, so it throws
        // an argument exception instead of the user-facing sign-in exception.
        if (CliFor(kind) is not { } cli)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "No CLI sign-in for this provider.");
        }

        var name = CodeHostKinds.NameOf(kind);
        var path = _locate(cli) ?? throw new CodeHostCliSignInException(
            $"{name} CLI ({cli}) isn't installed. Paste a token below instead.");

        // Blank or whitespace-only input means the public host; any other value is trimmed before
        // it is parsed and stored.
        var server = string.IsNullOrWhiteSpace(serverUrl) ? null : serverUrl.Trim();
        var host = HostFor(kind, server);

        LinkedCredentialLocator locator;
        if (kind == ProviderKind.GitHub)
        {
            // "host" alone cannot say WHICH account the integration is bound to once the CLI holds more than one
            // session there: every probe and every git push would silently resolve to whichever one happens to be
            // active, and a push would write somebody else's identity into the user's commits. The login is what
            // distinguishes them, so it is captured now and checked on every resolution.
            var user = await ActiveGitHubUserAsync(path, host!, cancellationToken).ConfigureAwait(false);
            // The user may be null when no active login could be read; the account is then bound
            // to the host alone.
            locator = LinkedCredentialLocator.Create(
                "gh", ("host", host), ("user", user));
        }
        else
        {
            // GitLab is pinned by host only; no user lookup is made for it.
            locator = LinkedCredentialLocator.Create(
                "glab", ("host", host));
        }

        try
        {
            // Only the host and user reach the account service; the token stays in the CLI's own
            // store.
            return await accounts.AddLinkedAccountAsync(kind, server, locator, cancellationToken).ConfigureAwait(false);
        }
        catch (LinkedCredentialUnavailableException ex)
        {
            // The message is passed on as is, so the account service's wording must already be fit
            // to show the user.
            throw new CodeHostCliSignInException(ex.Message);
        }
    }

    /// <summary>
    /// The active login for one host. There is at most one active login per host however many are stored, so this
    /// is exactly the account the credential would resolve to - which is what makes it stable enough to pin.
    ///
    /// Read from <c>hosts[]</c> of the JSON form rather than the human text, which has no stable grammar.
    /// </summary>
    async Task<string?> ActiveGitHubUserAsync(string gh, string host, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _run(new AgentCliInvocation(
                gh,
                ["auth", "status", "--hostname", host, "--json", "hosts"],
                StandardInput: null,
                WorkingDirectory: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                RequireExecutable: false,
                SettingsPath: null,
                // The user's own credential - never handed to an agent worker, trust root, or MCP server.
                RemovePrefixes: LinkedCredentialSources.ScrubbedVariables), cancellationToken).ConfigureAwait(false);
            // A non-zero exit, for example when there is no login on this host, is read as no
            // active user rather than as an error.
            if (result.ExitCode != 0)
            {
                return null;
            }

            // Host names are matched case-insensitively, because the lookup key is lower-cased
            // while the CLI's own spelling may differ.
            var accounts = GhAccount.ParseStatus(result.StdOut).Where(a => string.Equals(
                a.Host, host, StringComparison.OrdinalIgnoreCase)).ToList();

            // A valid active account is preferred over one that is merely active.
            return (accounts.FirstOrDefault(a => a.IsActive && a.IsValid) ?? accounts.FirstOrDefault(a => a.IsActive))?.Login;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // An unreadable status is treated as "no active account here". The user can still paste a token; a
            // refusal to import from a CLI that is otherwise working would be worse than binding to the host alone.
            return null;
        }
    }

    internal static string? HostFor(ProviderKind kind, string? serverUrl)
    {
        if (serverUrl is null)
        {
            return kind == ProviderKind.GitHub ? "github.com" : "gitlab.com";
        }

        // Only https addresses are accepted, and embedded user info is refused so a credential
        // typed into the address is never carried into the host key.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new CodeHostCliSignInException(
                "Enter the server as an https:// address, like https://git.example.com.");
        }

        // The CLI's host key is the host name (plus a non-default port, no path) and is stored lower-case. The stored
        // integration record keeps the user's own spelling, so this is a lookup key and never the persisted value.
        var host = (uri.IsDefaultPort ? uri.Host : uri.Authority).ToLowerInvariant();

        // The pinned host for the public API is "api.github.com", which the CLI stores as github.com.
        return string.Equals(host, "api.github.com", StringComparison.Ordinal)
            ? "github.com"
            : host;
    }
}

/// <summary>A failure the surface can show as-is.</summary>
internal sealed class CodeHostCliSignInException : Exception
{
    public CodeHostCliSignInException(string message) : base(message)
    {
    }
}
