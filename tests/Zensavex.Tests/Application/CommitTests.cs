/*
 * Checks ICommitService.CommitAllAsync against a real git repository created in the host's temp
 * folder. The test makes one commit with the git command line and saves a Repository row and its
 * main Worktree row in one scope. It then changes the working tree, commits through the service in
 * a new scope, and checks the result with git itself. The Git helper is shared with WorktreeTests.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using Zensavex.Persistence;

namespace Zensavex.Tests.Application;

public sealed class CommitTests
{
    [Fact]
    public async Task Commit_all_commits_every_change_of_the_worktree_and_reports_a_clean_tree()
    {
        await using var host = await AppCoreHost.StartAsync();
        var repoPath = Path.Combine(host.Root, "repo");
        Directory.CreateDirectory(repoPath);
        Git(repoPath, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(repoPath, "README.md"), "hello\n");
        Git(repoPath, "add", "README.md");
        Git(repoPath, "commit", "-q", "-m", "initial");

        Guid worktreeId;
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            var repo = new Repository { CanonicalPath = repoPath, GitDir = Path.Combine(repoPath, ".git"), Fingerprint = "test", DefaultBranch = "main" };
            db.Repositories.Add(repo);
            var worktree = Worktree.Create(repo.Id, repoPath, "main", null, WorktreePurpose.Main, "main", null, null, null, null, null, null, null, DateTime.UtcNow);
            db.Worktrees.Add(worktree);
            // The rows are saved and the scope disposed before the service runs, so the second
            // scope reads the worktree from the database.
            await db.SaveChangesAsync();
            worktreeId = worktree.Id;
        }

        File.WriteAllText(Path.Combine(repoPath, "README.md"), "hello again\n");
        // This gives one modified tracked file and one untracked file. The clean status asserted
        // later shows that both went into the commit.
        File.WriteAllText(Path.Combine(repoPath, "new.txt"), "new\n");
        using (var scope = host.Services.CreateScope())
        {
            var commits = scope.ServiceProvider.GetRequiredService<ICommitService>();
            Assert.True(await commits.CommitAllAsync(worktreeId, "Update readme, add new.txt"));
            Assert.Equal("Update readme, add new.txt", (await commits.GetLastCommitMessageAsync(worktreeId)).Trim());
            // Nothing left to commit.
            Assert.False(await commits.CommitAllAsync(worktreeId, "empty"));
        }

        Assert.Equal("", Git(repoPath, "status", "--porcelain"));
        // HEAD has two commits: the initial one and the service's. So the call that returned false
        // for the empty commit added none.
        Assert.Equal("2", Git(repoPath, "rev-list", "--count", "HEAD"));
    }

    /// <summary>
    /// Runs git in cwd with a committer identity and signing turned off, passed as -c options ahead
    /// of the arguments. It fails the test on a non-zero exit, with stderr in the message, and
    /// returns trimmed stdout, so an empty result means git printed nothing.
    /// </summary>
    internal static string Git(string cwd, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-c", "user.name=Test", "-c", "user.email=test@example.invalid", "-c", "commit.gpgsign=false" }.Concat(args))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"git {string.Join(' ', args)} failed: {error}");
        return output.Trim();
    }
}
