using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Stubs.CodeHostServer;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

/// <summary>
/// A pull request opened from the Git tab's Pull requests list, as the worktree detail loads it: the PR (#7, from the
/// code-host stand-in) adds topic.txt, modifies notes.txt and deletes old.txt against origin/main, while the
/// workspace has its own change in greeting.txt.
/// </summary>
public sealed class WorktreePrDiffTests
{
    private static string Data(string sha) => """
    { "routes": [
      { "method": "GET", "path": "/api/v3/user", "headers": { "X-OAuth-Scopes": "repo, read:org" },
        "body": { "id": 42, "login": "ada", "name": "Ada Lovelace" } },
      { "method": "GET", "path": "/api/v3/repos/acme/app/pulls",
        "body": [ { "id": 700, "number": 7, "title": "Add a topic", "body": "", "state": "open",
          "html_url": "http://127.0.0.1/acme/app/pull/7", "user": { "id": 42, "login": "ada" },
          "head": { "ref": "topic", "sha": "SHA" }, "base": { "ref": "main", "sha": "SHA" },
          "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-02T10:00:00Z", "draft": false, "merged": false } ] },
      { "method": "GET", "path": "/api/v3/repos/acme/app/commits/**", "body": { "total_count": 0, "check_runs": [], "statuses": [], "state": "success" } }
    ] }
    """.Replace("SHA", sha);

    [Fact]
    public async Task A_pull_requests_added_modified_and_deleted_files_show_their_own_status()
    {
        await using var host = await AppCoreHost.StartAsync();
        var (detail, _, server) = await OpenPullRequestAsync(host);
        using var standIn = server;

        Assert.Null(detail.PrFilesError);
        Assert.Equal("A", detail.PrChangedFiles.Single(f => f.FilePath == "topic.txt").StatusBadge);
        Assert.Equal("M", detail.PrChangedFiles.Single(f => f.FilePath == "notes.txt").StatusBadge);
        Assert.Equal("D", detail.PrChangedFiles.Single(f => f.FilePath == "old.txt").StatusBadge);
    }

    [Fact]
    public async Task The_working_copys_discard_hunk_neither_shows_nor_acts_while_a_pr_diff_is_shown()
    {
        await using var host = await AppCoreHost.StartAsync();
        var (detail, path, server) = await OpenPullRequestAsync(host);
        using var standIn = server;
        var hunk = Assert.Single(detail.DiscardableHunks);

        detail.SelectedPrFile = detail.PrChangedFiles.Single(f => f.FilePath == "topic.txt");
        await RepoFixtures.WaitUntil(() => detail.EffectiveDiffDocument is { FilePath: "topic.txt" });
        Assert.False(detail.HasDiscardableHunks);
        await detail.DiscardHunkCommand.ExecuteAsync(hunk);

        Assert.Contains("+local", RepoFixtures.Git(path, "diff"));
        // Back on the working copy's diff, its hunk is offered again.
        detail.BackFromPrCommand.Execute(null);
        Assert.True(detail.HasDiscardableHunks);
    }

    /// <summary>
    /// The repository, the PR and a workspace change in greeting.txt whose diff (one hunk) is shown; then the PR list
    /// loads as the Pull requests expander opens it, Sync fetches #7 and its row is selected.
    /// </summary>
    private static async Task<(WorktreeDetailViewModel Detail, string Path, CodeHostStandIn Server)> OpenPullRequestAsync(AppCoreHost host)
    {
        var path = RepoFixtures.Repository(host.Root);
        File.WriteAllText(Path.Combine(path, "notes.txt"), "notes\n");
        File.WriteAllText(Path.Combine(path, "old.txt"), "old\n");
        RepoFixtures.Git(path, "add", ".");
        RepoFixtures.Git(path, "commit", "-q", "-m", "notes and old");
        RepoFixtures.Git(path, "update-ref", "refs/remotes/origin/main", "main");
        RepoFixtures.Git(path, "checkout", "-q", "-b", "topic");
        File.WriteAllText(Path.Combine(path, "topic.txt"), "topic\n");
        File.AppendAllText(Path.Combine(path, "notes.txt"), "more notes\n");
        RepoFixtures.Git(path, "rm", "-q", "old.txt");
        RepoFixtures.Git(path, "add", ".");
        RepoFixtures.Git(path, "commit", "-q", "-m", "Add a topic");
        var sha = RepoFixtures.Git(path, "rev-parse", "HEAD").Trim();
        RepoFixtures.Git(path, "checkout", "-q", "main");
        File.AppendAllText(Path.Combine(path, "greeting.txt"), "local\n");
        var server = CodeHostStandIn.Start(Data(sha));
        RepoFixtures.Git(path, "remote", "add", "origin", server.BaseUrl + "acme/app.git");
        using (var scope = host.Scopes.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>().AddGitHubPatAsync("ghp_test_token", server.BaseUrl);
        var detail = await RepoFixtures.DetailAsync(host, path);

        await detail.LoadStatusCommand.ExecuteAsync(null);
        detail.SelectedFile = Assert.Single(detail.StatusRows);
        await RepoFixtures.WaitUntil(() => detail.HasDiscardableHunks);
        await detail.LoadPrAccountsAndPrsCommand.ExecuteAsync(null);
        await detail.SyncPrsCommand.ExecuteAsync(null);
        Assert.Null(detail.PrListError);
        detail.SelectedPr = Assert.Single(detail.PullRequests);
        await RepoFixtures.WaitUntil(() => detail.PrChangedFiles.Count == 3 && !detail.IsLoadingPrFiles);
        return (detail, path, server);
    }
}
