/*
 * Integration tests for the git engine on real repositories created under a temp root, a separate
 * root for each test class instance. NewRepoAsync is the usual starting point. It makes a
 * repository on main with identity and signing set locally, plus one commit of a three-line a.txt
 * that later tests edit, merge and diff against. Every test drives git through IGitEngine alone
 * and reads results back through the same engine or the file system. Dispose removes the temp
 * root.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Git;

namespace Zensavex.Tests.Git;

/// <summary>
/// The engine on real repositories made in a temp folder, everything through CliGitEngine as
/// the program registers it (one instance behind IGitEngine).
/// </summary>
public sealed class CliGitEngineTests : IDisposable
{
    /// <summary>
    /// A full GUID in the folder name gives each instance its own root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zensavex-git-" + Guid.NewGuid().ToString("N"));
    private readonly IGitEngine _git = new CliGitEngine();

    public CliGitEngineTests()
    {
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        try
        {
            // Attributes are reset to Normal first, so read-only files do not stop the recursive
            // delete.
            foreach (var file in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>A repository on branch main with one commit holding a.txt.</summary>
    private async Task<string> NewRepoAsync(string name = "repo")
    {
        var repo = Path.Combine(_root, name);
        await _git.InitRepositoryAsync(repo, "main");
        // Identity and signing live in the repository's own config, so commits do not depend on
        // the machine's git setup.
        await _git.SetConfigAsync(repo, "user.name", "Test");
        await _git.SetConfigAsync(repo, "user.email", "test@example.invalid");
        await _git.SetConfigAsync(repo, "commit.gpgsign", "false");
        // Three lines, so later tests can change the middle line on its own.
        await File.WriteAllTextAsync(Path.Combine(repo, "a.txt"), "one\ntwo\nthree\n");
        await _git.StageAllAsync(repo);
        await _git.CommitAsync(repo, "first");
        return repo;
    }

    [Fact]
    public async Task Worktree_add_list_and_remove()
    {
        var repo = await NewRepoAsync();
        var head = await _git.GetHeadShaAsync(repo);
        var target = Path.Combine(_root, "wt-feature");

        // createBranch true creates feature from main at the new path.
        await _git.CreateWorktreeAsync(repo, target, "feature", createBranch: true, "main");

        var listed = await _git.ListWorktreesAsync(repo);
        // The primary checkout counts as one of the two entries.
        Assert.Equal(2, listed.Count);
        var added = Assert.Single(listed, w => !w.IsPrimary);
        // Both sides go through GetFullPath, so differences between relative and absolute forms do
        // not matter.
        Assert.Equal(Path.GetFullPath(target), Path.GetFullPath(added.Path));
        Assert.Equal("feature", added.BranchName);
        // A branch newly made from main starts at main's head sha.
        Assert.Equal(head, added.HeadSha);
        Assert.Equal("feature", await _git.GetCurrentBranchAsync(target));

        await _git.RemoveWorktreeAsync(repo, target, force: false);

        Assert.Single(await _git.ListWorktreesAsync(repo));
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public async Task Adding_a_worktree_for_a_branch_checked_out_elsewhere_names_that_worktree()
    {
        var repo = await NewRepoAsync();

        // main is already checked out in the primary worktree, so a second worktree on it is
        // refused with an exception that names the branch.
        var ex = await Assert.ThrowsAsync<GitBranchCheckedOutElsewhereException>(
            () => _git.CreateWorktreeAsync(repo, Path.Combine(_root, "again"), "main", createBranch: false, null));

        Assert.Equal("main", ex.Branch);
    }

    [Fact]
    public async Task Status_reports_a_changed_and_an_untracked_file()
    {
        var repo = await NewRepoAsync();
        await File.AppendAllTextAsync(Path.Combine(repo, "a.txt"), "four\n");
        Directory.CreateDirectory(Path.Combine(repo, "new"));
        await File.WriteAllTextAsync(Path.Combine(repo, "new", "b.txt"), "b\n");

        var status = await _git.GetStatusAsync(repo);

        var changed = Assert.Single(status, s => s.Path == "a.txt");
        // An unstaged edit reads as Unmodified in the index and Modified in the worktree.
        Assert.Equal(FileStatusCode.Unmodified, changed.IndexStatus);
        Assert.Equal(FileStatusCode.Modified, changed.WorktreeStatus);
        // The untracked file is listed by its full path under new/, not as the directory.
        var untracked = Assert.Single(status, s => s.Path == "new/b.txt");
        Assert.True(untracked.IsUntracked);
        Assert.False(await _git.IsWorkingTreeCleanAsync(repo));
    }

    [Fact]
    public async Task Commit_records_the_staged_change_and_its_message()
    {
        var repo = await NewRepoAsync();
        var before = await _git.GetHeadShaAsync(repo);
        await File.WriteAllTextAsync(Path.Combine(repo, "c.txt"), "c\n");

        // Only c.txt is staged, and it is the only path the new commit reports.
        await _git.StageFilesAsync(repo, ["c.txt"]);
        await _git.CommitAsync(repo, "add c");

        var after = await _git.GetHeadShaAsync(repo);
        Assert.NotEqual(before, after);
        Assert.Equal("add c", await _git.GetCommitMessageAsync(repo, "HEAD"));
        Assert.Equal(["c.txt"], (await _git.GetCommitChangedFilesAsync(repo, after!)).Select(c => c.Path));
        Assert.True(await _git.IsWorkingTreeCleanAsync(repo));
        // Own commits since before, capped at 10: only the new commit is expected.
        var own = await _git.GetBranchOwnCommitsAsync(repo, before!, 10);
        Assert.Equal(after, Assert.Single(own).Sha.Value);
    }

    [Fact]
    public async Task A_conflicting_merge_is_reported_and_its_conflict_read_back()
    {
        var repo = await NewRepoAsync();
        // other starts at the first commit; main and other then each change the same middle line
        // of a.txt, so the two cannot merge cleanly.
        await _git.CreateBranchAtAsync(repo, "other", (await _git.GetHeadShaAsync(repo))!);
        await File.WriteAllTextAsync(Path.Combine(repo, "a.txt"), "one\nmain side\nthree\n");
        await _git.StageAllAsync(repo);
        await _git.CommitAsync(repo, "main change");
        await _git.SwitchBranchAsync(repo, "other");
        await File.WriteAllTextAsync(Path.Combine(repo, "a.txt"), "one\nother side\nthree\n");
        await _git.StageAllAsync(repo);
        await _git.CommitAsync(repo, "other change");

        // main is merged into other, so ours is other's text and theirs is main's, as the stage
        // reads below confirm.
        var ex = await Assert.ThrowsAsync<GitMergeConflictException>(
            () => _git.MergeAsync(repo, "main", new MergeOptions()));
        Assert.Equal(["a.txt"], ex.ConflictedFiles);

        var state = await _git.GetMergeStateAsync(repo);
        Assert.Equal(InProgressOperation.Merge, state.Operation);
        // HeadName is the branch the merge is running on.
        Assert.Equal("other", state.HeadName);
        var conflict = Assert.Single(await _git.GetConflictedFilesAsync(repo));
        Assert.Equal("a.txt", conflict.Path);
        Assert.Equal(ConflictKind.ContentMerge, conflict.Kind);
        Assert.True(conflict.CanEdit);
        Assert.Equal("one\nother side\nthree\n", await _git.GetConflictStageAsync(repo, "a.txt", ConflictStage.Ours));
        Assert.Equal("one\nmain side\nthree\n", await _git.GetConflictStageAsync(repo, "a.txt", ConflictStage.Theirs));
        // The working file holds conflict markers until a resolution is written.
        Assert.Contains("<<<<<<<", await _git.ReadConflictWorkingFileAsync(repo, "a.txt"));

        // Resolving is three steps in order: write the content, mark the file resolved, then
        // continue the merge.
        await _git.WriteResolvedConflictAsync(repo, "a.txt", "one\nboth\nthree\n");
        await _git.MarkResolvedAsync(repo, ["a.txt"]);
        await _git.ContinueMergeAsync(repo);

        // Once the merge is continued, no operation is in progress.
        Assert.Equal(MergeState.None, await _git.GetMergeStateAsync(repo));
        Assert.Equal("one\nboth\nthree\n", await File.ReadAllTextAsync(Path.Combine(repo, "a.txt")));
    }

    [Fact]
    public async Task Stash_push_then_pop_brings_the_change_back()
    {
        var repo = await NewRepoAsync();
        await File.WriteAllTextAsync(Path.Combine(repo, "a.txt"), "changed\n");

        // Untracked files are left out and the index is not kept.
        await _git.StashPushAsync(repo, "wip", includeUntracked: false, keepIndex: false);

        Assert.True(await _git.IsWorkingTreeCleanAsync(repo));
        var entry = Assert.Single(await _git.ListStashesAsync(repo));
        Assert.Equal(0, entry.Index);
        // The newest stash is index 0, addressed as stash@{0}.
        Assert.Equal("stash@{0}", entry.Ref);
        Assert.Contains("wip", entry.Message);
        Assert.Contains("+changed", await _git.GetStashDiffAsync(repo, entry.Ref));

        // Popping by ref removes the entry and puts the edit back in the file.
        await _git.StashPopAsync(repo, entry.Ref);

        Assert.Empty(await _git.ListStashesAsync(repo));
        Assert.Equal("changed\n", await File.ReadAllTextAsync(Path.Combine(repo, "a.txt")));
    }

    [Fact]
    public async Task A_files_diff_shows_the_changed_lines_unstaged_then_staged()
    {
        var repo = await NewRepoAsync();
        await File.WriteAllTextAsync(Path.Combine(repo, "a.txt"), "one\n2\nthree\n");

        var unstaged = await _git.GetFileDiffAsync(repo, "a.txt", cached: false);
        Assert.Contains("-two", unstaged);
        Assert.Contains("+2", unstaged);
        // Before staging, the cached diff is an empty string rather than null.
        Assert.Equal(string.Empty, await _git.GetFileDiffAsync(repo, "a.txt", cached: true));

        await _git.StageFilesAsync(repo, ["a.txt"]);

        Assert.Contains("+2", await _git.GetFileDiffAsync(repo, "a.txt", cached: true));
        // Against HEAD, the staged edit reports status M.
        var changed = Assert.Single(await _git.GetChangedPathsAgainstRefAsync(repo, "HEAD"));
        Assert.Equal('M', changed.Status);
        Assert.Equal("a.txt", changed.Path);
    }

    [Fact]
    public async Task An_untracked_files_diff_shows_it_as_added()
    {
        var repo = await NewRepoAsync();
        await File.WriteAllTextAsync(Path.Combine(repo, "n.txt"), "fresh\n");

        // The unstaged diff of an untracked file shows its lines as added, although git has no
        // record of the file.
        Assert.Contains("+fresh", await _git.GetFileDiffAsync(repo, "n.txt", cached: false));
    }

    [Fact]
    public async Task Discovery_of_a_plain_folder_is_null_and_of_a_linked_worktree_says_linked()
    {
        var repo = await NewRepoAsync();
        var plain = Path.Combine(_root, "plain");
        Directory.CreateDirectory(plain);
        var linked = Path.Combine(_root, "linked");
        // The linked worktree is on the new branch side because main is taken.
        await _git.CreateWorktreeAsync(repo, linked, "side", createBranch: true, null);

        // A folder with no repository gives null rather than throwing.
        Assert.Null(await _git.ProbeDiscoveryAsync(plain));
        var main = await _git.ProbeDiscoveryAsync(repo);
        Assert.True(main!.IsWorkTreeRoot);
        Assert.False(main.IsLinkedWorktree);
        var probe = await _git.ProbeDiscoveryAsync(linked);
        Assert.True(probe!.IsLinkedWorktree);
        // A linked worktree's common git dir is the main repository's .git folder.
        Assert.Equal(Path.Combine(repo, ".git"), probe.CommonGitDir);
    }

    [Fact]
    public async Task An_unset_config_key_reads_as_null_and_an_unborn_repo_has_no_head()
    {
        var fresh = Path.Combine(_root, "fresh");
        // Init on trunk with no commit leaves the repository unborn.
        await _git.InitRepositoryAsync(fresh, "trunk");

        Assert.Null(await _git.GetConfigAsync(fresh, "zensavex.nothing"));
        Assert.Null(await _git.GetHeadShaAsync(fresh));
        var state = await _git.ReadCheckoutStateAsync(fresh);
        Assert.True(state!.IsUnborn);
        Assert.Equal("trunk", state.BranchName);
        // Diffing an unborn repository against HEAD gives an empty list rather than failing.
        Assert.Empty(await _git.GetChangedPathsAgainstRefAsync(fresh, "HEAD"));
    }

    [Fact]
    public async Task A_snapshot_baseline_keeps_exclusions_out_and_a_scratch_index_diffs_against_it()
    {
        // The work folder is not a repository: it holds two top-level files and one file under
        // skip.
        var work = Path.Combine(_root, "work");
        Directory.CreateDirectory(Path.Combine(work, "skip"));
        await File.WriteAllTextAsync(Path.Combine(work, "x.txt"), "x\n");
        await File.WriteAllTextAsync(Path.Combine(work, "gone.txt"), "g\n");
        await File.WriteAllTextAsync(Path.Combine(work, "skip", "z.txt"), "z\n");
        // The snapshot's git dir lives outside the work folder, and the work folder is expected to
        // get no .git of its own.
        var location = new SnapshotRepoLocation(Path.Combine(_root, "snapshot.git"), work, WorkTreeCaseSensitive: true);

        // skip is given to the snapshot as an exclusion.
        await _git.InitSnapshotAsync(location, new SnapshotIsolationRules([], [new SnapshotExclusion("skip", true)]));
        // skip is passed to the add along with the two files, yet the baseline tree holds only the
        // files, so the exclusion takes precedence.
        await _git.AddToSnapshotBaselineAsync(location, ["x.txt", "gone.txt", "skip"], new SnapshotWorkload(3, 6));
        var baseline = await _git.CommitSnapshotBaselineAsync(location, "baseline", DateTimeOffset.UtcNow);

        var state = await _git.InspectSnapshotAsync(location);
        Assert.Equal(SnapshotRepoStateKind.Baselined, state.Kind);
        Assert.Equal(baseline, state.BaselineCommit);
        Assert.False(File.Exists(Path.Combine(work, ".git")));
        var tree = await _git.ListSnapshotTreeAsync(location, baseline);
        // The tree paths are sorted, so the comparison does not depend on listing order.
        Assert.Equal(["gone.txt", "x.txt"], tree!.Select(e => e.Path).Order());

        await File.WriteAllTextAsync(Path.Combine(work, "x.txt"), "x changed\n");
        File.Delete(Path.Combine(work, "gone.txt"));
        // The scratch index is a separate file under the location's scratch dir.
        var scratch = Path.Combine(location.ScratchDir, "index");
        // Deleted and modified paths go in separate lists: gone.txt was removed and x.txt was
        // changed.
        await _git.StageSnapshotScratchAsync(location, scratch, baseline, ["gone.txt"], ["x.txt"], new SnapshotWorkload(1, 10));
        var diff = await _git.DiffSnapshotScratchAsync(location, scratch, baseline);

        // Sorted tuples give D for gone.txt and M for x.txt.
        Assert.Equal([('D', "gone.txt"), ('M', "x.txt")], diff.Entries.Select(e => (e.Status, e.Path)).Order());
        Assert.Contains("+x changed", await _git.GetSnapshotPatchAsync(location, scratch, baseline, ["x.txt"]));
        // The blob id comes from the baseline tree, so it still holds the old contents of x.txt.
        var blob = tree!.Single(e => e.Path == "x.txt").ObjectId;
        Assert.Equal("x\n", System.Text.Encoding.UTF8.GetString(await _git.ReadSnapshotBlobAsync(location, blob, 100)));
        // The blob is "x\n", two bytes: a limit of 100 reads it whole, while a limit of 1 throws
        // instead of returning a cut-off blob.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _git.ReadSnapshotBlobAsync(location, blob, 1));
    }

    [Fact]
    public async Task An_isolated_push_lands_one_commit_on_the_pinned_url_and_refuses_a_non_branch_ref()
    {
        var repo = await NewRepoAsync();
        var remote = Path.Combine(_root, "remote.git");
        // A bare clone of the repository serves as the push target.
        await _git.CloneBareAsync(repo, remote);
        var sha = (await _git.GetHeadShaAsync(repo))!;

        // The commit is pushed directly to refs/heads/agent at the remote path, with _root given
        // as the place for temporary work.
        await _git.PushCommitIsolatedAsync(new IsolatedPushRequest(repo, sha, remote, "refs/heads/agent", _root));

        Assert.Equal(sha, await _git.ResolveRefShaAsync(remote, "agent"));
        // No push-* directory is left under _root after the push.
        Assert.Empty(Directory.GetDirectories(_root, "push-*"));
        // A tag ref is refused with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _git.PushCommitIsolatedAsync(
            new IsolatedPushRequest(repo, sha, remote, "refs/tags/v1", _root)));
    }

    [Fact]
    public async Task A_pull_that_cannot_fast_forward_says_so_in_the_words_the_app_reads()
    {
        var repo = await NewRepoAsync();
        var remote = Path.Combine(_root, "origin.git");
        await _git.CloneBareAsync(repo, remote);
        // origin is set up by hand in config, so the push and pull have a named remote with a
        // fetch refspec.
        await _git.SetConfigAsync(repo, "remote.origin.url", remote);
        await _git.SetConfigAsync(repo, "remote.origin.fetch", "+refs/heads/*:refs/remotes/origin/*");
        await File.WriteAllTextAsync(Path.Combine(repo, "x.txt"), "x\n");
        await _git.StageAllAsync(repo);
        await _git.CommitAsync(repo, "pushed");
        await _git.PushSetUpstreamAsync(repo, "origin", "main");
        // Undoing the pushed commit and committing again under another message leaves main one
        // commit ahead of origin/main and one behind it.
        await _git.UndoLastCommitAsync(repo);
        await _git.CommitAsync(repo, "diverged");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _git.PullAsync(repo, "origin", "main", PullStrategy.FastForwardOnly));

        // The start of the message is checked word for word.
        Assert.StartsWith("Fast-forward pull is not possible", ex.Message);
        Assert.Equal(new AheadBehind(1, 1, true), await _git.GetAheadBehindAsync(repo));
    }
}
