/*
 * Runs the account-adding and issue-sync services end to end. CodeHostStandIn serves the JSON
 * routes in Data, and AppCoreHost supplies the Application services. Each phase resolves its
 * services from its own scope: the first adds a GitHub account from a token and the server URL,
 * and the second syncs that account's issues and lists them. Only the account id carries state
 * from one phase to the next.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Stubs.CodeHostServer;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.Gui;

/// <summary>
/// The integrations page's "add a GitHub account with a token" and the inbox's issue sync, through the
/// Application services those view models call, against the code-host stand-in serving a GitHub
/// Enterprise-style API from the run's data: an assigned pull request is no task.
/// </summary>
public sealed class InboxFromCodeHostTests
{
    /// <summary>
    /// Two routes. The user lookup supplies the name that becomes the account's display name. The
    /// assigned-issues query returns two entries, and the second carries a pull_request object, so
    /// it must stay out of the inbox and leave a single row.
    /// </summary>
    private const string Data = """
    { "routes": [
      { "method": "GET", "path": "/api/v3/user", "headers": { "X-OAuth-Scopes": "repo, read:org" },
        "body": { "id": 42, "login": "ada", "name": "Ada Lovelace", "email": "ada@example.invalid" } },
      { "method": "GET", "path": "/api/v3/issues", "query": "filter=assigned&state=open",
        "body": [
          { "id": 9001, "number": 7, "title": "Crash on empty inbox", "body": "Steps inside.", "state": "open",
            "html_url": "http://127.0.0.1/acme/app/issues/7", "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-02T10:00:00Z",
            "labels": [ { "id": 1, "name": "bug" } ],
            "repository": { "id": 5, "name": "app", "full_name": "acme/app", "html_url": "http://127.0.0.1/acme/app" } },
          { "id": 9002, "number": 8, "title": "A pull request, not an issue", "state": "open",
            "html_url": "http://127.0.0.1/acme/app/pull/8", "created_at": "2026-12-01T10:00:00Z",
            "pull_request": { "url": "http://127.0.0.1/api/v3/repos/acme/app/pulls/8" } }
        ] }
    ] }
    """;

    [Fact]
    public async Task A_GitHub_account_added_with_a_token_fills_the_inbox_with_its_assigned_issues_but_not_its_pull_requests()
    {
        using var server = CodeHostStandIn.Start(Data);
        await using var host = await AppCoreHost.StartAsync();

        // Declared outside both scopes because the sync in the second scope needs the id the first
        // scope created.
        Guid accountId;
        using (var scope = host.Services.CreateScope())
        {
            var account = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                .AddGitHubPatAsync("ghp_test_token", server.BaseUrl);
            accountId = account.Id;
            Assert.Equal(ProviderKind.GitHub, account.Provider);
            Assert.Equal("Ada Lovelace", account.DisplayName);
            // Reading the token back shows the account kept it, which the sync below depends on
            // since it is given only the account id.
            Assert.Equal("ghp_test_token", await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>().GetTokenAsync(accountId));
        }

        using (var scope = host.Services.CreateScope())
        {
            var issues = scope.ServiceProvider.GetRequiredService<IIssueService>();
            var report = await issues.SyncForAccountAsync(accountId);
            Assert.Empty(report.Failures);
            // The only row is issue 7. Entry 8, the one with pull_request, is dropped somewhere
            // between syncing and listing.
            var row = Assert.Single(await issues.ListAssignedAsync());
            Assert.Equal(7, row.Number);
            Assert.Equal("Crash on empty inbox", row.Title);
            Assert.Equal("acme/app", row.RepositoryName);
        }
    }
}
