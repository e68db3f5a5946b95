/*
 * Loads the create-workspace dialog over a fixture repository, checks its default base branch and
 * sets a prompt. It then builds a terminal worktree from the result the way the agent panel does
 * and checks the file, the commit and the listing. The dialog itself creates nothing, because
 * CreateTerminalWorktreeAsync makes the worktree.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class CreateWorkspaceTests
{
    [Fact]
    public async Task A_workspace_created_from_the_new_session_dialog_is_a_worktree_of_the_repository_off_its_base_branch()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, path);

        // The dialog over the repository, loaded with its defaults (branches, harness, projects).
        var dialog = new CreateWorkspaceDialogViewModel(repositoryId, host.Scopes);
        bool? closedWith = null;
        dialog.RequestClose = ok => closedWith = ok;
        // SelectedBranch is read only after LoadAsync has filled the branches and defaults.
        await dialog.LoadAsync();
        Assert.Equal("main", dialog.SelectedBranch);
        dialog.Prompt = "Add a README that explains the greeting";
        // With a loaded branch and a prompt set, CanCreate is true, so the command below goes on
        // to produce a result.
        Assert.True(dialog.CanCreate);
        await dialog.CreateCommand.ExecuteAsync(null);

        Assert.True(closedWith);
        var result = Assert.IsType<CreateWorkspaceDialogResult>(dialog.Result);
        Assert.Equal("main", result.BaseBranch);
        Assert.Equal("Add a README that explains the greeting", result.Prompt);

        // What the agent panel does with the choices: a terminal worktree off the base branch.
        string worktreePath;
        using (var scope = host.Scopes.CreateScope())
        {
            worktreePath = await scope.ServiceProvider.GetRequiredService<ITerminalWorktreeService>()
                .CreateTerminalWorktreeAsync(repositoryId, result.BaseBranch, harnessKind: result.HarnessKind,
                    initialPrompt: result.Prompt);
        }

        Assert.True(File.Exists(Path.Combine(worktreePath, "greeting.txt")));
        // The same commit id at main and at the worktree's HEAD shows the worktree was branched
        // off the base with no new commits.
        Assert.Equal(RepoFixtures.Git(path, "rev-parse", "main"), RepoFixtures.Git(worktreePath, "rev-parse", "HEAD"));
        using (var scope = host.Scopes.CreateScope())
        {
            var worktrees = await scope.ServiceProvider.GetRequiredService<IRepoService>().ListWorktreesAsync(repositoryId);
            // Paths are compared as full paths so that differing forms of the same folder still
            // match, and IsPrimary false marks an added worktree rather than the main checkout.
            Assert.Contains(worktrees, w => Path.GetFullPath(w.Path) == Path.GetFullPath(worktreePath) && !w.IsPrimary);
        }
    }
}
