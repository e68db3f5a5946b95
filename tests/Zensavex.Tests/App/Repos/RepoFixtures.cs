using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

/// <summary>Real git repositories for the repository screens' tests, added as the add-repository dialog adds them.</summary>
internal static class RepoFixtures
{
    /// <summary>A repository on main with one commit.</summary>
    public static string Repository(string root)
    {
        var path = Path.Combine(root, "repo");
        Directory.CreateDirectory(path);
        Git(path, "init", "-q", "-b", "main");
        // The program's own git calls (merge, commit) need an identity; it is set in this repository only.
        Git(path, "config", "user.name", "Test");
        Git(path, "config", "user.email", "test@example.invalid");
        Git(path, "config", "commit.gpgsign", "false");
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello\n");
        Git(path, "add", "greeting.txt");
        Git(path, "commit", "-q", "-m", "first");
        return path;
    }

    /// <summary>main and feature each change the same line of greeting.txt.</summary>
    public static string RepositoryWithDivergedBranches(string root)
    {
        var path = Repository(root);
        Git(path, "checkout", "-q", "-b", "feature");
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello from feature\n");
        Git(path, "commit", "-q", "-am", "feature greeting");
        Git(path, "checkout", "-q", "main");
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello from main\n");
        Git(path, "commit", "-q", "-am", "main greeting");
        return path;
    }

    /// <summary>Adds the folder as a local repository and returns its id and its main worktree's id.</summary>
    public static async Task<(Guid RepositoryId, Guid WorktreeId)> AddAsync(AppCoreHost host, string path)
    {
        using var scope = host.Scopes.CreateScope();
        var repos = scope.ServiceProvider.GetRequiredService<IRepoService>();
        var repository = await repos.AddLocalRepositoryAsync(path);
        var worktrees = await repos.ListWorktreesAsync(repository.Id);
        return (repository.Id, worktrees.Single(w => w.IsPrimary).Id);
    }

    /// <summary>Adds the folder and builds its main worktree's detail as MainWindowViewModel does for the selected workspace.</summary>
    public static async Task<WorktreeDetailViewModel> DetailAsync(AppCoreHost host, string path)
    {
        var (repositoryId, worktreeId) = await AddAsync(host, path);
        using var scope = host.Scopes.CreateScope();
        var worktrees = await scope.ServiceProvider.GetRequiredService<IRepoService>().ListWorktreesAsync(repositoryId);
        return new WorktreeDetailViewModel(new WorktreeNodeViewModel(worktrees.Single(w => w.Id == worktreeId)), host.Scopes, false, true);
    }

    public static string Git(string cwd, params string[] args) => CommitTests.Git(cwd, args);

    /// <summary>Waits (up to five seconds) for work a view model started without awaiting it.</summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(25);
        }
        Assert.True(condition());
    }
}
