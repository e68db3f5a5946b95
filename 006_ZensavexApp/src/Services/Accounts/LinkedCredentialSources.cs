using Zensavex.App.Services.Telemetry;
using Zensavex.Application.Services.Accounts;
using Zensavex.Domain.Exceptions;

namespace Zensavex.App.Services.Accounts;

// Written from its callers (Program.cs hands ReadAsync to LinkedCredentialCache; CodeHostCliSignIn
// hides ScrubbedVariables from gh): the reads behind a link: locator, each from the tool's own store.

/// <summary>
/// Reads the credential a <see cref="LinkedCredentialLocator"/> names from the tool that holds it, every
/// time it is asked (the cache in front of it decides how long an answer is believed).
/// </summary>
public sealed class LinkedCredentialSources
{
    /// <summary>
    /// Token variables hidden from a CLI asked for its own login, so an override in Zensavex's
    /// environment is not handed back as the account's credential.
    /// </summary>
    public static readonly IReadOnlyList<string> ScrubbedVariables =
        ["GH_TOKEN", "GITHUB_TOKEN", "GH_ENTERPRISE_TOKEN", "GITHUB_ENTERPRISE_TOKEN", "GITLAB_TOKEN", "GLAB_TOKEN"];

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private const int MaxOutputChars = 64 * 1024;

    private readonly LoginShellEnvironment _shell;

    public LinkedCredentialSources(LoginShellEnvironment shell) => _shell = shell;

    public Task<LinkedCredential> ReadAsync(LinkedCredentialLocator locator, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(locator);
        return locator.Source switch
        {
            LinkedCredentialLocator.Sources.Gh => ReadCliAsync(locator, "gh",
                ["auth", "token", "--hostname", locator["host"] ?? "github.com", .. (locator["user"] is { } user ? new[] { "--user", user } : [])],
                cancellationToken),
            LinkedCredentialLocator.Sources.Glab => ReadCliAsync(locator, "glab",
                ["config", "get", "token", "--host", locator["host"] ?? "gitlab.com"],
                cancellationToken),
            LinkedCredentialLocator.Sources.Env => Task.FromResult(ReadEnvironment(locator)),
            _ => throw new LinkedCredentialUnavailableException(LinkedCredentialFailure.SourceMissing, locator.Source,
                $"Zensavex can't read a credential from {locator.DisplaySource}."),
        };
    }

    private LinkedCredential ReadEnvironment(LinkedCredentialLocator locator)
    {
        var name = locator["name"];
        // The process's own variable first; a GUI started outside a shell only has the login shell's.
        var value = name is null ? null
            : Environment.GetEnvironmentVariable(name) ?? _shell.Environment?.GetValueOrDefault(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new LinkedCredentialUnavailableException(LinkedCredentialFailure.SignedOut, locator.Source,
                $"{name ?? "The environment variable"} isn't set.");
        }
        return new LinkedCredential(value.Trim());
    }

    private static async Task<LinkedCredential> ReadCliAsync(
        LinkedCredentialLocator locator, string cli, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        if (AgentCliLocator.Locate(cli) is not { } path)
        {
            throw new LinkedCredentialUnavailableException(LinkedCredentialFailure.SourceMissing, locator.Source,
                $"The {cli} CLI isn't installed.");
        }
        AgentCliResult result;
        try
        {
            result = await AgentCliRunner.RunAsync(new AgentCliInvocation(
                path,
                arguments,
                WorkingDirectory: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                RequireExecutable: false,
                RemovePrefixes: ScrubbedVariables), Timeout, MaxOutputChars, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new LinkedCredentialUnavailableException(LinkedCredentialFailure.Failed, locator.Source,
                $"The {cli} CLI couldn't be run: {ex.Message}");
        }
        var token = result.StdOut.Trim();
        if (result.ExitCode != 0 || token.Length == 0)
        {
            // The CLI answers but holds no login for this host (or user): the account needs signing in again.
            throw new LinkedCredentialUnavailableException(LinkedCredentialFailure.SignedOut, locator.Source,
                $"{cli} isn't signed in to {locator["host"]}. Run `{cli} auth login` and try again.");
        }
        return new LinkedCredential(token);
    }
}
