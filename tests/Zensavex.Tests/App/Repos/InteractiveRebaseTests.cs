using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class InteractiveRebaseTests
{
    [Fact]
    public async Task A_commit_reworded_in_the_interactive_rebase_dialog_is_rewritten_through_the_editor_proxy_beside_the_app()
    {
        // The program's AppPaths, which finds git-editor-proxy beside the app's assembly.
        var dataRoot = Path.Combine(Path.GetTempPath(), "zensavex-rebase-" + Guid.NewGuid().ToString("N"));
        await using var host = await AppCoreHost.StartAsync(s => s.AddSingleton<IAppPaths>(new AppPaths(dataRoot)));
        // Using declarations dispose in reverse order, so this folder is deleted before the host
        // is disposed.
        using var cleanup = new DirectoryCleanup(dataRoot);
        var path = RepoFixtures.Repository(host.Root);
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello again\n");
        // The fixture's commit is "first", as the last assert shows, and this adds "second" on top
        // of it.
        RepoFixtures.Git(path, "commit", "-q", "-am", "second");
        var (_, worktreeId) = await RepoFixtures.AddAsync(host, path);

        // As MainWindowViewModel.OpenInteractiveRebaseAsync opens it, then RunInteractiveRebaseDialogAsync applies it.
        // Setting the count (one commit, the repository has two) loads the list, as the dialog's count box does.
        var dialog = new InteractiveRebaseDialogViewModel(worktreeId, "main", host.Scopes) { VisibleCount = 1 };
        // The list loads in the background after the count is set, so the test polls until the
        // dialog is idle and has rows.
        await RepoFixtures.WaitUntil(() => !dialog.IsBusy && dialog.Commits.Count > 0);
        var row = Assert.Single(dialog.Commits);
        row.SelectedAction = RebaseAction.Reword;
        row.EditMessage = "Second, reworded";
        dialog.ApplyCommand.Execute(null);
        using (var scope = host.Scopes.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IInteractiveRebaseService>()
                .ApplyAsync(worktreeId, dialog.Result!.BaseRef, dialog.Result.Todo);
        }

        Assert.Equal("Second, reworded", RepoFixtures.Git(path, "log", "-1", "--format=%s"));
        // HEAD~1 still being "first" shows that only the newest commit was rewritten.
        Assert.Equal("first", RepoFixtures.Git(path, "log", "-1", "--format=%s", "HEAD~1"));
    }

    [Fact]
    public async Task A_commit_squashed_in_the_interactive_rebase_dialog_takes_the_typed_message()
    {
        var dataRoot = Path.Combine(Path.GetTempPath(), "zensavex-rebase-" + Guid.NewGuid().ToString("N"));
        await using var host = await AppCoreHost.StartAsync(s => s.AddSingleton<IAppPaths>(new AppPaths(dataRoot)));
        using var cleanup = new DirectoryCleanup(dataRoot);
        var path = RepoFixtures.Repository(host.Root);
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello again\n");
        RepoFixtures.Git(path, "commit", "-q", "-am", "second");
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello once more\n");
        RepoFixtures.Git(path, "commit", "-q", "-am", "third");
        var (_, worktreeId) = await RepoFixtures.AddAsync(host, path);

        // The oldest row leads; the third commit is squashed into the second under a new message.
        var dialog = new InteractiveRebaseDialogViewModel(worktreeId, "main", host.Scopes) { VisibleCount = 2 };
        await RepoFixtures.WaitUntil(() => !dialog.IsBusy && dialog.Commits.Count == 2);
        dialog.Commits[1].SelectedAction = RebaseAction.Squash;
        dialog.Commits[1].EditMessage = "Second and third";
        dialog.ApplyCommand.Execute(null);
        using (var scope = host.Scopes.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IInteractiveRebaseService>()
                .ApplyAsync(worktreeId, dialog.Result!.BaseRef, dialog.Result.Todo);
        }

        // %B is the full message, so this checks that the typed text alone replaced both original
        // messages.
        Assert.Equal("Second and third", RepoFixtures.Git(path, "log", "-1", "--format=%B"));
        Assert.Equal("first", RepoFixtures.Git(path, "log", "-1", "--format=%s", "HEAD~1"));
        // The squashed commit keeps the tree of "third", so the file holds that commit's content.
        Assert.Equal("hello once more", File.ReadAllText(Path.Combine(path, "greeting.txt")).Trim());
    }
}

/// <summary>
/// Deletes a folder recursively on dispose and ignores a folder that is already gone, while other
/// errors propagate.
/// </summary>
internal sealed class DirectoryCleanup(string path) : IDisposable
{
    public void Dispose()
    {
        try { Directory.Delete(path, recursive: true); } catch (DirectoryNotFoundException) { }
    }
}
