/*
 * Two tests build a real Git repository whose origin remote points at a local server started by
 * CodeHostStandIn, then add a GitHub account for that server and sync the repository's one pull
 * request through SyncedPrAsync. The first drives PrCommentsWindowViewModel through Sync and Load
 * and checks the listed comments. The second calls ICommentSyncService directly twice, restarting
 * the server on the same port in between, so a comment appears only on the second sync.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Stubs.CodeHostServer;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Inbox;

/// <summary>
/// A pull request's comments window as the app opens it (<see cref="PrCommentsWindowViewModel"/> over the
/// program's scope factory): the PR is synced from the code-host stand-in for a local repository whose
/// origin points there, the window's Sync pulls its comments, and they are listed.
/// </summary>
public sealed class PrCommentsTests
{
    /// <summary>
    /// Forty hex characters, the length of a Git commit id; it fills every SHA placeholder in Data.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef01234567";

    /// <summary>
    /// A property because of the Replace call, so each read builds a fresh string. It serves one
    /// open pull request number 5, one issue comment, one review comment on a file line, no
    /// reviews, and through the ** pattern an empty check answer for any commit path.
    /// </summary>
    private static string Data => """
    { "routes": [
      { "method": "GET", "path": "/api/v3/user", "headers": { "X-OAuth-Scopes": "repo, read:org" },
        "body": { "id": 42, "login": "ada", "name": "Ada Lovelace" } },
      { "method": "GET", "path": "/api/v3/repos/acme/app/pulls",
        "body": [ { "id": 500, "number": 5, "title": "Fix the empty inbox", "body": "Closes #7.", "state": "open",
          "html_url": "http://127.0.0.1/acme/app/pull/5", "user": { "id": 42, "login": "ada" },
          "head": { "ref": "fix-inbox", "sha": "SHA" }, "base": { "ref": "main", "sha": "SHA" },
          "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-02T10:00:00Z", "draft": false, "merged": false } ] },
      { "method": "GET", "path": "/api/v3/repos/acme/app/issues/5/comments",
        "body": [ { "id": 7001, "body": "Looks good, one question below.", "user": { "id": 9, "login": "grace" },
          "created_at": "2026-12-02T11:00:00Z", "updated_at": "2026-12-02T11:00:00Z", "html_url": "http://127.0.0.1/acme/app/pull/5#issuecomment-7001" } ] },
      { "method": "GET", "path": "/api/v3/repos/acme/app/pulls/5/comments",
        "body": [ { "id": 7002, "body": "Why is this null here?", "user": { "id": 9, "login": "grace" }, "path": "src/Inbox.cs", "line": 12, "position": 12,
          "created_at": "2026-12-02T11:05:00Z", "updated_at": "2026-12-02T11:05:00Z", "html_url": "http://127.0.0.1/acme/app/pull/5#discussion_r7002" } ] },
      { "method": "GET", "path": "/api/v3/repos/acme/app/pulls/5/reviews", "body": [] },
      { "method": "GET", "path": "/api/v3/repos/acme/app/commits/**", "body": { "total_count": 0, "check_runs": [], "statuses": [], "state": "success" } }
    ] }
    """.Replace("SHA", Sha);

    [Fact]
    public async Task The_comments_window_syncs_and_lists_the_pull_requests_comments()
    {
        using var server = CodeHostStandIn.Start(Data);
        await using var host = await AppCoreHost.StartAsync(s => s.AddSingleton<IEventLogService>(new EventLogService()));
        var prId = await SyncedPrAsync(host, server);

        var window = new PrCommentsWindowViewModel(prId, "5", "Fix the empty inbox", host.Scopes);
        // Sync pulls the comments from the server first; Load then fills Comments, which the
        // asserts read.
        await window.SyncCommand.ExecuteAsync(null);
        Assert.Null(window.ErrorMessage);
        await window.LoadCommand.ExecuteAsync(null);

        Assert.Null(window.ErrorMessage);
        // Two: the issue comment and the review comment, served by separate routes.
        Assert.Equal("2 comments", window.CommentCountLabel);
        // Only the review comment has a path and line, shown as path:line.
        var inline = Assert.Single(window.Comments, c => c.HasFileLine);
        Assert.Equal("src/Inbox.cs:12", inline.FileLineDisplay);
        Assert.Contains(window.Comments, c => c.Item.Body == "Looks good, one question below.");
    }

    [Fact]
    public async Task The_first_comment_on_a_pull_request_synced_before_with_none_is_reported_new()
    {
        // The first match wins, so routes put in front answer the comment listings.
        static string With(string issueComments) => Data.Replace("{ \"routes\": [", $$"""
            { "routes": [
              { "method": "GET", "path": "/api/v3/repos/acme/app/issues/5/comments", "body": {{issueComments}} },
              { "method": "GET", "path": "/api/v3/repos/acme/app/pulls/5/comments", "body": [] },
            """);
        await using var host = await AppCoreHost.StartAsync();
        // Not in a using block, because it is disposed by hand below to free the port for the
        // second server.
        var server = CodeHostStandIn.Start(With("[]"));
        var prId = await SyncedPrAsync(host, server);
        using (var scope = host.Services.CreateScope())
            Assert.Empty((await scope.ServiceProvider.GetRequiredService<ICommentSyncService>().SyncForPullRequestAsync(prId)).NewComments);
        var port = new Uri(server.BaseUrl).Port;
        server.Dispose();

        // Same port, so the saved account and origin still reach it; the comment is stamped with
        // the current UTC time in round-trip format.
        using var later = CodeHostStandIn.Start(With($$"""
            [ { "id": 7003, "body": "One more thing.", "user": { "id": 9, "login": "grace" }, "created_at": "{{DateTime.UtcNow:O}}",
                "updated_at": "{{DateTime.UtcNow:O}}", "html_url": "http://127.0.0.1/acme/app/pull/5#issuecomment-7003" } ]
            """), port);
        using (var scope = host.Services.CreateScope())
        {
            var report = await scope.ServiceProvider.GetRequiredService<ICommentSyncService>().SyncForPullRequestAsync(prId);
            Assert.Equal("One more thing.", Assert.Single(report.NewComments).BodySnippet);
        }
    }

    /// <summary>A local repository whose origin is the stand-in, its account added and its one PR synced.</summary>
    private static async Task<Guid> SyncedPrAsync(AppCoreHost host, CodeHostStandIn server)
    {
        var repoPath = Path.Combine(host.Root, "app");
        // With a target path, git init creates the repository at host.Root/app with main as its
        // first branch.
        Git(host.Root, "init", "-q", "-b", "main", repoPath);
        // The identity is passed with -c so the empty commit needs no user-level Git
        // configuration.
        Git(repoPath, "-c", "user.name=t", "-c", "user.email=t@example.invalid", "commit", "-q", "--allow-empty", "-m", "init");
        // The origin is the server's base URL plus the owner and repository path the pull request
        // routes use.
        Git(repoPath, "remote", "add", "origin", server.BaseUrl + "acme/app.git");

        using var scope = host.Services.CreateScope();
        var account = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
            .AddGitHubPatAsync("ghp_test_token", server.BaseUrl);
        var repo = await scope.ServiceProvider.GetRequiredService<IRepoService>().AddLocalRepositoryAsync(repoPath);
        var prs = scope.ServiceProvider.GetRequiredService<IPrService>();
        // The single pull request route makes the listing below hold exactly one entry.
        await prs.SyncForRepositoryAsync(repo.Id, account.Id);
        return Assert.Single(await prs.ListAsync(repo.Id, Zensavex.Domain.Dto.PrFilter.All)).Id;
    }

    private static void Git(string workDir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = workDir, RedirectStandardError = true, RedirectStandardOutput = true };
        // ArgumentList passes each argument as is, with no quoting to handle.
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        p.WaitForExit();
        // A non-zero exit fails the test with Git's error output as the message.
        Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd());
    }
}
