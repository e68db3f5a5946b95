using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class WorktreeCommitTests
{
    [Fact]
    public async Task A_new_file_staged_and_committed_in_the_worktree_detail_shows_in_its_history()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);

        // As MainWindowViewModel builds the detail for the selected workspace and loads its status.
        var detail = await RepoFixtures.DetailAsync(host, path);
        // The untracked file is the only change, so it is the single status row.
        File.WriteAllText(Path.Combine(path, "notes.md"), "# Notes\n");
        await detail.LoadStatusCommand.ExecuteAsync(null);
        var row = Assert.Single(detail.StatusRows);
        Assert.Equal("notes.md", row.Path);
        // Commit is not yet enabled: nothing is staged and there is no summary.
        Assert.False(detail.CommitCommand.CanExecute(null));

        await detail.ToggleStageAllCommand.ExecuteAsync(null);
        // Status is loaded again so the row reflects the staging.
        await detail.LoadStatusCommand.ExecuteAsync(null);
        Assert.True(Assert.Single(detail.StatusRows).IsStaged);

        detail.CommitSummary = "Add notes";
        Assert.True(detail.CommitCommand.CanExecute(null));
        await detail.CommitCommand.ExecuteAsync(null);

        Assert.Null(detail.CommitError);
        Assert.Empty(detail.StatusRows);
        // The history reloads after the commit (a later reload supersedes an earlier one).
        await RepoFixtures.WaitUntil(() => detail.HistoryRows.Count == 2 && !detail.IsLoadingHistory);
        Assert.Null(detail.HistoryError);
        // The newest commit comes first.
        Assert.Equal("Add notes", detail.HistoryRows.First().Subject);
        Assert.Equal("Add notes", RepoFixtures.Git(path, "log", "-1", "--format=%s"));
        // The summary is cleared once the commit succeeds.
        Assert.Equal(string.Empty, detail.CommitSummary);
    }

    [Fact]
    public async Task Selecting_a_changed_file_shows_its_diff_and_a_typed_summary_enables_commit()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var detail = await RepoFixtures.DetailAsync(host, path);
        // The appended line must appear as "+again" in the diff.
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello\nagain\n");
        await detail.LoadStatusCommand.ExecuteAsync(null);

        // The list box sets SelectedFile; its change handler loads the diff the pane shows.
        detail.SelectedFile = Assert.Single(detail.StatusRows);
        // The diff loads without being awaited, hence the wait.
        await RepoFixtures.WaitUntil(() => detail.EffectiveDiffLines.Any(l => l.Text == "+again"));

        // The Commit button follows CanExecuteChanged, raised as the summary is typed.
        var raised = false;
        // The handler is subscribed before typing, so only the summary change can raise it.
        detail.CommitCommand.CanExecuteChanged += (_, _) => raised = true;
        detail.CommitSummary = "Say it again";
        Assert.True(raised);
    }

    [Fact]
    public async Task A_file_a_commit_added_shows_as_added_in_the_history_file_list()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        File.WriteAllText(Path.Combine(path, "notes.md"), "# Notes\n");
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello\nagain\n");
        RepoFixtures.Git(path, "add", ".");
        RepoFixtures.Git(path, "commit", "-q", "-m", "Add notes");
        var detail = await RepoFixtures.DetailAsync(host, path);

        // The History tab loads the history; selecting a commit loads its files.
        detail.SelectedTabIndex = 1;
        await RepoFixtures.WaitUntil(() => detail.HistoryRows.Count == 2 && !detail.IsLoadingHistory);
        detail.SelectedHistoryItem = detail.HistoryRows.First();
        await RepoFixtures.WaitUntil(() => detail.CommitChangedFiles.Count == 2 && !detail.IsLoadingCommitFiles);

        // "A" marks the file the commit added, "M" the one it modified.
        Assert.Equal("A", detail.CommitChangedFiles.Single(f => f.FilePath == "notes.md").StatusBadge);
        Assert.Equal("M", detail.CommitChangedFiles.Single(f => f.FilePath == "greeting.txt").StatusBadge);
    }
}
