using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Stubs.CodeHostServer;
using Zensavex.Tests.App.Repos;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Inbox;

/// <summary>
/// "Create pull request" as the app runs it: the worktree detail's CreatePr raises the request the main window
/// answers with the Create pull request dialog, the dialog's Create gives the request, and the detail's submit
/// publishes the branch and opens the PR at the code-host stand-in, which the repository's PR list then holds and
/// the worktree's PR state shows, with its checks asked for (the detail's clock was never set: the checks throttle
/// threw and the lookup swallowed it).
/// </summary>
public sealed class CreatePrTests
{
    private static string Data => """
    { "routes": [
      { "method": "GET", "path": "/api/v3/user", "headers": { "X-OAuth-Scopes": "repo, read:org" },
        "body": { "id": 42, "login": "ada", "name": "Ada Lovelace" } },
      { "method": "POST", "path": "/api/v3/repos/acme/app/pulls", "status": 201,
        "body": { "id": 501, "number": 6, "title": "Add a feature", "body": "", "state": "open",
          "html_url": "http://127.0.0.1/acme/app/pull/6", "user": { "id": 42, "login": "ada" },
          "head": { "ref": "feature", "sha": "0123456789abcdef0123456789abcdef01234567" },
          "base": { "ref": "main", "sha": "0123456789abcdef0123456789abcdef01234567" },
          "created_at": "2026-12-03T10:00:00Z", "updated_at": "2026-12-03T10:00:00Z", "draft": false, "merged": false } },
      { "method": "GET", "path": "/api/v3/repos/acme/app/commits/**", "body": { "total_count": 0, "check_runs": [], "statuses": [], "state": "success" } }
    ] }
    """;

    [Fact]
    public async Task Create_pull_request_opens_the_pr_at_the_code_host_from_the_dialogs_request()
    {
        using var server = CodeHostStandIn.Start(Data);
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var remote = Path.Combine(host.Root, "remote.git");
        RepoFixtures.Git(host.Root, "init", "-q", "--bare", remote);
        // The code host's URL names the repository; pushes go to a local bare repository (the stand-in serves no git).
        RepoFixtures.Git(path, "remote", "add", "origin", server.BaseUrl + "acme/app.git");
        RepoFixtures.Git(path, "remote", "set-url", "--push", "origin", remote);
        RepoFixtures.Git(path, "push", "-q", remote, "main");
        RepoFixtures.Git(path, "checkout", "-q", "-b", "feature");
        File.WriteAllText(Path.Combine(path, "feature.txt"), "feature\n");
        RepoFixtures.Git(path, "add", "feature.txt");
        RepoFixtures.Git(path, "commit", "-q", "-m", "Add a feature");
        using (var scope = host.Scopes.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>().AddGitHubPatAsync("ghp_test_token", server.BaseUrl);
        var (repositoryId, worktreeId) = await RepoFixtures.AddAsync(host, path);
        WorktreeNodeViewModel node;
        using (var scope = host.Scopes.CreateScope())
            node = new WorktreeNodeViewModel((await scope.ServiceProvider.GetRequiredService<IRepoService>().ListWorktreesAsync(repositoryId)).Single(w => w.Id == worktreeId));
        var detail = new WorktreeDetailViewModel(node, host.Scopes, false, true);
        CreatePrRequestedEventArgs? requested = null;
        detail.CreatePrRequested += (_, e) => requested = e;

        await detail.CreatePrCommand.ExecuteAsync(null);

        Assert.True(requested is not null, detail.CreatePrMessage);
        var dialog = new CreatePrDialogViewModel(requested.HeadBranch, requested.DefaultBaseBranch!, requested.Title, requested.Body, null, requested.BaseBranchNote);
        dialog.Title = "Add a feature";
        dialog.CreateCommand.Execute(null);
        await detail.SubmitCreatePrAsync(requested.Account, dialog.Result!);

        Assert.False(detail.CreatePrIsError, detail.CreatePrMessage);
        var post = Assert.Single(server.Requests, r => r.Method == "POST");
        Assert.Contains("\"head\":\"feature\"", post.Body);
        Assert.Contains("\"base\":\"main\"", post.Body);
        Assert.Equal("Add a feature", RepoFixtures.Git(remote, "log", "-1", "--format=%s", "feature"));
        using (var scope = host.Scopes.CreateScope())
            Assert.Contains(await scope.ServiceProvider.GetRequiredService<IPrService>().ListAsync(repositoryId, Zensavex.Domain.Dto.PrFilter.All),
                pr => pr.ExternalId == "6" && pr.Title == "Add a feature");

        await detail.LoadBranchPrAsync();
        Assert.Equal("6", detail.BranchPr?.ExternalId);
        Assert.NotNull(detail.BranchPrChecksLoad);
    }
}
