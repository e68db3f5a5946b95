/*
 * Three tests drive IntegrationsSettingsViewModel the way the accounts form does: choose the
 * GitHub provider, fill in the token and base URL, then run the add command against a local server
 * that CodeHostStandIn starts from JSON routes. Outcomes are checked on the view model and through
 * IIntegrationAccountService resolved from a fresh scope, which reads what was saved rather than
 * the form's state. The third test restarts the server on the same port with a different user to
 * exercise token replacement.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Stubs.CodeHostServer;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Inbox;

/// <summary>
/// Settings > Accounts as the settings window builds it (<see cref="IntegrationsSettingsViewModel"/> over
/// the program's scope factory): a GitHub token typed into the form connects an account against the
/// code-host stand-in and lists it under GitHub.
/// </summary>
public sealed class AccountWithTokenTests
{
    /// <summary>
    /// Routes the server answers: the user lookup, whose X-OAuth-Scopes header names repo and
    /// read:org, plus empty issue and issue-search listings.
    /// </summary>
    private const string Data = """
    { "routes": [
      { "method": "GET", "path": "/api/v3/user", "headers": { "X-OAuth-Scopes": "repo, read:org" },
        "body": { "id": 42, "login": "ada", "name": "Ada Lovelace" } },
      { "method": "GET", "path": "/api/v3/issues", "body": [] },
      { "method": "GET", "path": "/api/v3/search/issues", "body": { "total_count": 0, "incomplete_results": false, "items": [] } }
    ] }
    """;

    [Fact]
    public async Task A_GitHub_token_typed_into_the_accounts_form_connects_the_account()
    {
        using var server = CodeHostStandIn.Start(Data);
        await using var host = await AppCoreHost.StartAsync();
        var accounts = new IntegrationsSettingsViewModel(host.Scopes);

        accounts.SelectProviderCommand.Execute("github");
        accounts.GitHubPat = "ghp_test_token";
        accounts.GitHubBaseUrl = server.BaseUrl;
        await accounts.AddGitHubPatCommand.ExecuteAsync(null);

        Assert.Null(accounts.GitHubConnectError);
        // On success the typed token is cleared from the form; the refused-token test checks that
        // it stays.
        Assert.Equal(string.Empty, accounts.GitHubPat);
        var row = Assert.Single(accounts.GitHub.Accounts);
        Assert.Equal("Ada Lovelace", row.DisplayName);
        using var scope = host.Services.CreateScope();
        // A new scope resolves the service apart from the view model, so this shows the account
        // and its token were stored.
        var saved = Assert.Single(await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>().ListAsync());
        Assert.Equal("ghp_test_token", await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>().GetTokenAsync(saved.Id));
    }

    [Fact]
    public async Task A_token_the_server_refuses_leaves_the_form_filled_with_the_reason()
    {
        // Adds a 401 status to the user route only, matching that route's path with its trailing
        // comma; if Data's text changed so that nothing matched, the server would answer normally
        // and this test would fail.
        using var server = CodeHostStandIn.Start(Data.Replace("\"path\": \"/api/v3/user\",", "\"path\": \"/api/v3/user\", \"status\": 401,"));
        await using var host = await AppCoreHost.StartAsync();
        var accounts = new IntegrationsSettingsViewModel(host.Scopes);

        accounts.SelectProviderCommand.Execute("github");
        accounts.GitHubPat = "ghp_bad";
        accounts.GitHubBaseUrl = server.BaseUrl;
        await accounts.AddGitHubPatCommand.ExecuteAsync(null);

        Assert.Equal("GitHub refused this token. Check it, or create a new one.", accounts.GitHubConnectError);
        Assert.Equal("ghp_bad", accounts.GitHubPat);
        Assert.Empty(accounts.GitHub.Accounts);
    }

    [Fact]
    public async Task A_replacement_token_of_another_user_is_refused_by_name_and_the_stored_token_kept()
    {
        await using var host = await AppCoreHost.StartAsync();
        var accounts = new IntegrationsSettingsViewModel(host.Scopes);
        int port;
        using (var ada = CodeHostStandIn.Start(Data))
        {
            accounts.SelectProviderCommand.Execute("github");
            accounts.GitHubPat = "ghp_ada";
            accounts.GitHubBaseUrl = ada.BaseUrl;
            await accounts.AddGitHubPatCommand.ExecuteAsync(null);
            // The port is kept so the next server listens at the same base URL the saved account
            // points to.
            port = new Uri(ada.BaseUrl).Port;
        }
        // This server answers the user lookup with a different id, login and name, so the token
        // submitted next belongs to another user.
        using var bob = CodeHostStandIn.Start(Data.Replace("\"id\": 42, \"login\": \"ada\", \"name\": \"Ada Lovelace\"", "\"id\": 7, \"login\": \"bob\", \"name\": \"Bob Babbage\""), port);

        var row = Assert.Single(accounts.GitHub.Accounts);
        row.ReplaceToken = "ghp_bob";
        await row.SubmitReplaceTokenCommand.ExecuteAsync(null);

        // StartsWith lets the message carry more text after the two names.
        Assert.StartsWith("This token belongs to Bob Babbage, not Ada Lovelace.", row.ReplaceError);
        using var scope = host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();
        var saved = Assert.Single(await service.ListAsync());
        Assert.Equal("Ada Lovelace", saved.DisplayName);
        Assert.Equal("ghp_ada", await service.GetTokenAsync(saved.Id));
    }
}
