/*
 * Runs git's remote, merge, rebase, cherry-pick, revert and conflict-resolution commands against a
 * worktree through the argument-list process runner, most of them with the long timeout. When a
 * command fails, the list returned by UnmergedPathsAsync separates a paused operation from a real
 * failure: unmerged paths raise the operation's conflict exception, and anything else becomes an
 * InvalidOperationException or NetworkFailure carrying git's text. The interactive rebase writes
 * its to-do list and any new commit messages to temporary files, hands them to the sidecar and git
 * through environment variables, and deletes them afterwards. Conflict content is read and written
 * through ConflictFileAccess handles opened from the worktree root, and the paused state is read
 * back from files in the git directory.
 */
using System.Text;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

/// <summary>
/// Remotes, merges, rebases, cherry-picks and reverts, and the conflicts they leave.
/// </summary>
public partial class CliGitEngine
{
    // ---- IGitRemotes ----

    public Task PushAsync(string worktreePath, string remoteName, string branchName, CancellationToken cancellationToken = default)
        => PushCoreAsync(worktreePath, ["push", remoteName, branchName is null ? "HEAD" : "refs/heads/" + branchName], remoteName, cancellationToken);

    /// <summary>
    /// --set-upstream makes git record remoteName/branchName as the local branch's upstream once
    /// the push succeeds.
    /// </summary>
    public Task PushSetUpstreamAsync(string worktreePath, string remoteName, string branchName, CancellationToken cancellationToken = default)
        => PushCoreAsync(worktreePath, ["push", "--set-upstream", remoteName, branchName], remoteName, cancellationToken);

    /// <summary>
    /// The lease check means git refuses the push if the remote branch no longer matches our
    /// remote-tracking ref. As in PushAsync, a null branch pushes HEAD, and a name is widened to a
    /// full ref, so "main" becomes "refs/heads/main".
    /// </summary>
    public Task ForcePushWithLeaseAsync(string worktreePath, string remoteName, string branchName, CancellationToken cancellationToken = default)
        => PushCoreAsync(worktreePath, ["push", "--force-with-lease", remoteName, branchName is null ? "HEAD" : "refs/heads/" + branchName], remoteName, cancellationToken);

    /// <summary>
    /// Any nonzero exit is raised as the NetworkFailure built from the remote name and git's
    /// output, whether git could not reach the remote or the remote rejected the push.
    /// </summary>
    private async Task PushCoreAsync(string worktreePath, IReadOnlyList<string> args, string remoteName, CancellationToken cancellationToken)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw NetworkFailure("git push", remoteName, result);
        }
    }

    /// <summary>
    /// Default adds no strategy flag, so git's own pull configuration chooses between rebase, merge
    /// and fast-forward.
    /// </summary>
    public Task PullAsync(string worktreePath, string remoteName, string branchName, CancellationToken cancellationToken = default)
        => PullAsync(worktreePath, remoteName, branchName, PullStrategy.Default, cancellationToken);

    public async Task PullAsync(
        string worktreePath, string remoteName, string branchName, PullStrategy strategy, CancellationToken cancellationToken = default)
    {
        var args = new List<string> { "pull" };
        // Any value not listed here, Default included, leaves the flag out.
        switch (strategy)
        {
            case PullStrategy.Rebase:
                args.Add("--rebase");
                break;
            case PullStrategy.Merge:
                args.Add("--no-rebase");
                break;
            case PullStrategy.FastForwardOnly:
                args.Add("--ff-only");
                break;
        }
        args.Add(remoteName);
        // With only a remote given, git takes the branch to pull from the current branch's
        // configuration.
        if (branchName is not null) args.Add(branchName);
        ProcessOutput result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode == 0)
        {
            return;
        }
        // Unmerged paths are checked before anything else, because a pull that stopped on
        // conflicts has left a merge or rebase paused rather than failed.
        IReadOnlyList<string> conflicted = await UnmergedPathsAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        if (conflicted.Count > 0)
        {
            // Whichever operation the git directory shows as paused picks the exception, since
            // pull --rebase leaves a rebase behind and the other strategies leave a merge.
            InProgressOperation operation = MergeStateProbe.Detect(await GitDirOfAsync(worktreePath, cancellationToken).ConfigureAwait(false));
            throw operation is InProgressOperation.Rebase or InProgressOperation.InteractiveRebase
                ? new GitRebaseConflictException(conflicted)
                : new GitMergeConflictException(conflicted);
        }
        // A branch that has diverged from its upstream cannot be fast-forwarded; callers tell
        // this refusal apart by the message's opening words.
        if (result.StdErr.Contains("Not possible to fast-forward", StringComparison.OrdinalIgnoreCase)
            || result.StdErr.Contains("divergent branches", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Fast-forward pull is not possible: {Detail(result)}");
        }
        // Anything that is neither a conflict nor a fast-forward refusal is reported as a network
        // failure for this remote.
        throw NetworkFailure("git pull", remoteName, result);
    }

    public async Task FetchAsync(string repoPath, string remoteName, CancellationToken cancellationToken = default)
    {
        // --prune also deletes remote-tracking refs whose branch no longer exists on the remote.
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath, ["fetch", "--prune", remoteName], cancellationToken, LongOpTimeout)
            .ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw NetworkFailure("git fetch", remoteName, result);
        }
    }

    /// <summary>
    /// Fetches only the given refspec, with no pruning, so other remote-tracking refs are left as
    /// they are.
    /// </summary>
    public async Task FetchRefAsync(string repoPath, string remoteName, string refSpec, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath, ["fetch", remoteName, refSpec], cancellationToken, LongOpTimeout)
            .ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw NetworkFailure("git fetch", remoteName, result);
        }
    }

    public async Task<bool> IsCommitOnRemoteAsync(string worktreePath, string sha, CancellationToken cancellationToken = default)
    {
        // An unresolvable ref returns false here instead of letting git fail on an unknown
        // revision.
        if (await ResolveRefShaAsync(worktreePath, sha, cancellationToken).ConfigureAwait(false) is not { } resolved)
        {
            return false;
        }
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath, ["branch", "-r", "--contains", resolved], cancellationToken).ConfigureAwait(false);
        // git lists every remote-tracking branch that contains the commit, so any non-blank output
        // counts as yes. The answer reflects the refs as of the last fetch, not a live query of
        // the remote.
        return result.ExitCode == 0 && result.StdOut.Trim().Length > 0;
    }

    public async Task<bool> RemoteTrackingBranchExistsAsync(string repoPath, string remoteName, string branchName, CancellationToken cancellationToken = default)
    {
        // show-ref --verify exits 0 only when this exact ref exists, and -q keeps it silent. For
        // example, origin and main are checked as refs/remotes/origin/main.
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["show-ref", "--verify", "-q", $"refs/remotes/{remoteName}/{branchName}"], cancellationToken).ConfigureAwait(false);
        return result.ExitCode == 0;
    }

    // ---- IGitIntegration ----

    public async Task MergeAsync(string worktreePath, string sourceRef, MergeOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var args = new List<string> { "merge" };
        // Modes not listed here add no flag, which leaves git's default: fast-forward when
        // possible, otherwise a merge commit.
        switch (options.Mode)
        {
            case MergeMode.FastForwardOnly:
                args.Add("--ff-only");
                break;
            case MergeMode.NoFastForward:
                args.Add("--no-ff");
                break;
            case MergeMode.Squash:
                args.Add("--squash");
                break;
        }
        // A squash merge makes no commit, so a message has no use there. Otherwise --no-edit
        // accepts git's prepared merge message rather than opening an editor.
        if (!string.IsNullOrWhiteSpace(options.Message) && options.Mode != MergeMode.Squash)
        {
            args.Add("-m");
            args.Add(options.Message);
        }
        else if (options.Mode != MergeMode.Squash)
        {
            args.Add("--no-edit");
        }
        args.Add(sourceRef);
        ProcessOutput result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // Conflicts leave the merge paused and raise GitMergeConflictException; any other
            // failure raises InvalidOperationException.
            await ThrowPausedOrFailedAsync(worktreePath, "git merge", result, c => new GitMergeConflictException(c), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task RebaseAsync(string worktreePath, string ontoRef, RebaseOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var args = new List<string> { "rebase" };
        if (options.Autostash)
        {
            // --autostash stashes uncommitted changes before the rebase and reapplies them when it
            // ends.
            args.Add("--autostash");
        }
        if (options.Autosquash)
        {
            // --autosquash only takes effect in an interactive rebase; a sequence editor that
            // keeps the list as git wrote it makes that non-interactive.
            args.Add("-i");
            args.Add("--autosquash");
        }
        args.Add(ontoRef);
        // -c is an option of git itself, not of rebase, so it has to come before the subcommand.
        // That is why it is prepended to args rather than appended.
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            options.Autosquash ? ["-c", "sequence.editor=true", .. args] : args,
            cancellationToken,
            LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            await ThrowPausedOrFailedAsync(worktreePath, "git rebase", result, c => new GitRebaseConflictException(c), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task RebaseInteractiveAsync(
        string worktreePath,
        string baseRef,
        IReadOnlyList<RebaseTodoEntry> todo,
        string editorProxyPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(todo);
        // The to-do list is written where the sidecar reads it; git then runs the sidecar as its
        // sequence editor with two arguments, this list and git's own to-do file, and the
        // sidecar copies the first over the second.
        string todoFile = Path.Combine(Path.GetTempPath(), $"zensavex-rebase-todo-{Guid.NewGuid():N}");
        // Each message file is collected here so the finally block can delete it together with the
        // to-do file.
        var messageFiles = new List<string>();
        var builder = new StringBuilder();
        foreach (RebaseTodoEntry entry in todo)
        {
            // Example: a Reword of abc123 "Fix typo" that carries a new message becomes "pick
            // abc123 Fix typo" followed by "exec git commit --amend -q -F '<temp file>'". A Reword
            // or Squash without a new message falls through to the plain verb below.
            if (entry.Action is RebaseAction.Reword or RebaseAction.Squash && !string.IsNullOrEmpty(entry.NewMessage))
            {
                // The new message goes in through an exec step that amends the commit just
                // picked or squashed, so no editor is needed for it.
                string messageFile = WriteMessageFile(entry.NewMessage);
                messageFiles.Add(messageFile);
                builder.Append(entry.Action == RebaseAction.Squash ? "squash " : "pick ").Append(entry.Sha).Append(' ').Append(entry.Subject).Append('\n');
                builder.Append("exec git commit --amend -q -F ").Append(QuoteForShell(messageFile)).Append('\n');
                continue;
            }
            // The subject only makes the list readable; git identifies each commit by its sha.
            builder.Append(TodoVerb(entry.Action)).Append(' ').Append(entry.Sha).Append(' ').Append(entry.Subject).Append('\n');
        }
        await File.WriteAllTextAsync(todoFile, builder.ToString(), cancellationToken).ConfigureAwait(false);
        try
        {
            (int exitCode, byte[] stdout, string stderr) = await RunGitBinaryAsync(
                worktreePath,
                ["rebase", "-i", baseRef],
                timeout: LongOpTimeout,
                configure: env =>
                {
                    // Git runs this string through the shell and appends its own to-do path as the
                    // last argument, so both paths are quoted to survive spaces.
                    env["GIT_SEQUENCE_EDITOR"] = QuoteForShell(editorProxyPath) + " " + QuoteForShell(todoFile);
                    // "true" exits at once without changing the file, so squash and fixup
                    // messages, and rewords without a new message, keep the text git prepared.
                    env["GIT_EDITOR"] = "true";
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (exitCode != 0)
            {
                // The raw result is wrapped as a ProcessOutput so the shared pause-or-fail check
                // can read it.
                await ThrowPausedOrFailedAsync(
                    worktreePath,
                    "git rebase -i",
                    new ProcessOutput(exitCode, Encoding.UTF8.GetString(stdout), stderr),
                    c => new GitRebaseConflictException(c),
                    cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Deletion runs whether the rebase finished, paused or failed.
            foreach (string file in messageFiles.Append(todoFile))
            {
                try
                {
                    // File.Delete does not throw for a file that is already gone, and an
                    // IOException is ignored, so cleanup never replaces the rebase's own
                    // exception.
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Pick and any unlisted action map to "pick". Reword and Squash reach this method only when
    /// they have no new message.
    /// </summary>
    private static string TodoVerb(RebaseAction action) => action switch
    {
        RebaseAction.Reword => "reword",
        RebaseAction.Squash => "squash",
        RebaseAction.Fixup => "fixup",
        RebaseAction.Drop => "drop",
        RebaseAction.Edit => "edit",
        _ => "pick",
    };

    /// <summary>
    /// Each message gets its own file in the temp folder, named with a fresh GUID in its 32-digit
    /// form, so concurrent rebases never share a file.
    /// </summary>
    private static string WriteMessageFile(string message)
    {
        string path = Path.Combine(Path.GetTempPath(), $"zensavex-reword-{Guid.NewGuid():N}");
        File.WriteAllText(path, message);
        return path;
    }

    /// <summary>Git runs editors through the shell, so a path is single-quoted for it.</summary>
    private static string QuoteForShell(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    public async Task CherryPickAsync(string worktreePath, IReadOnlyList<string> shas, bool noCommit, CancellationToken cancellationToken = default)
    {
        // An empty list returns without starting git.
        if (shas.Count == 0)
        {
            return;
        }
        // The commits are applied in the order given. --no-commit leaves their changes in the
        // index and working tree without committing them.
        IReadOnlyList<string> args = noCommit ? ["cherry-pick", "--no-commit", .. shas] : ["cherry-pick", .. shas];
        ProcessOutput result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            string gitDir = await GitDirOfAsync(worktreePath, cancellationToken).ConfigureAwait(false);
            string headFile = Path.Combine(gitDir, "CHERRY_PICK_HEAD");
            // CHERRY_PICK_HEAD names the commit that stopped, which the exception reports; without
            // that file the first sha stands in. For example, when picking A, B and C stops on B,
            // the file holds B.
            string sha = File.Exists(headFile) ? File.ReadAllText(headFile).Trim() : shas[0];
            await ThrowPausedOrFailedAsync(worktreePath, "git cherry-pick", result, c => new GitCherryPickConflictException(sha, c), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task RevertAsync(string worktreePath, IReadOnlyList<string> shas, bool noCommit, CancellationToken cancellationToken = default)
    {
        if (shas.Count == 0)
        {
            return;
        }
        // Without --no-commit, --no-edit accepts git's generated revert message instead of opening
        // an editor.
        IReadOnlyList<string> args = noCommit ? ["revert", "--no-commit", .. shas] : ["revert", "--no-edit", .. shas];
        ProcessOutput result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // A paused revert is reported with the same exception type as a merge conflict.
            await ThrowPausedOrFailedAsync(worktreePath, "git revert", result, c => new GitMergeConflictException(c), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A run that stopped with unmerged paths left the operation paused: that is raised as its
    /// conflict exception; any other failure with git's text.
    /// </summary>
    private async Task ThrowPausedOrFailedAsync(
        string worktreePath,
        string what,
        ProcessOutput result,
        Func<IReadOnlyList<string>, Exception> conflict,
        CancellationToken cancellationToken)
    {
        // Every path through this method throws; it never returns normally.
        IReadOnlyList<string> conflicted = await UnmergedPathsAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        if (conflicted.Count > 0)
        {
            throw conflict(conflicted);
        }
        throw new InvalidOperationException($"{what} failed: {Detail(result)}");
    }

    // ---- IGitConflicts ----

    public Task ContinueMergeAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["commit", "--no-edit", "-q"], "git commit", cancellationToken);

    /// <summary>
    /// Concluding a merge is a plain commit, which uses the merge state git left behind; abort
    /// hands the work back to git.
    /// </summary>
    public Task AbortMergeAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["merge", "--abort"], "git merge --abort", cancellationToken);

    /// <summary>
    /// Each wrapper supplies the subcommand and the label that appears in a failure message.
    /// </summary>
    public Task RebaseContinueAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["rebase", "--continue"], "git rebase --continue", cancellationToken);

    public Task RebaseAbortAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["rebase", "--abort"], "git rebase --abort", cancellationToken);

    public Task RebaseSkipAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["rebase", "--skip"], "git rebase --skip", cancellationToken);

    public Task CherryPickContinueAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["cherry-pick", "--continue"], "git cherry-pick --continue", cancellationToken);

    public Task CherryPickAbortAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["cherry-pick", "--abort"], "git cherry-pick --abort", cancellationToken);

    public Task RevertContinueAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["revert", "--continue"], "git revert --continue", cancellationToken);

    public Task RevertAbortAsync(string worktreePath, CancellationToken cancellationToken = default)
        => ContinueAsync(worktreePath, ["revert", "--abort"], "git revert --abort", cancellationToken);

    /// <summary>Continue and abort never open an editor: the message git prepared is kept.</summary>
    private async Task ContinueAsync(string worktreePath, IReadOnlyList<string> args, string what, CancellationToken cancellationToken)
    {
        (int exitCode, byte[] stdout, string stderr) = await RunGitBinaryAsync(
            worktreePath,
            args,
            timeout: LongOpTimeout,
            configure: env => env["GIT_EDITOR"] = "true",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // A failed continue or abort is turned into an exception only after the worktree has been
        // checked for unmerged paths.
        if (exitCode != 0)
        {
            var result = new ProcessOutput(exitCode, Encoding.UTF8.GetString(stdout), stderr);
            IReadOnlyList<string> conflicted = await UnmergedPathsAsync(worktreePath, cancellationToken).ConfigureAwait(false);
            // Only rebase commands can apply further commits and stop on fresh conflicts, so only
            // they raise a conflict exception. Every other command fails with git's text, even
            // when paths are still unmerged.
            if (conflicted.Count > 0 && args[0] == "rebase")
            {
                throw new GitRebaseConflictException(conflicted);
            }
            throw new InvalidOperationException($"{what} failed: {Detail(result)}");
        }
    }

    public async Task<string?> GetConflictStageAsync(
        string worktreePath, string relativePath, ConflictStage stage, CancellationToken cancellationToken = default)
    {
        // The path is validated before it is placed into git's :stage:path syntax.
        ConflictFileAccess.ValidateRelativePath(relativePath);
        (int exitCode, byte[] stdout, _) = await RunGitBinaryAsync(
            worktreePath, ["show", $":{(int)stage}:{relativePath}"], cancellationToken: cancellationToken).ConfigureAwait(false);
        // A stage the conflict does not have (a side that deleted the file) has no blob.
        return exitCode == 0 ? Encoding.UTF8.GetString(stdout) : null;
    }

    public async Task<string?> ReadConflictWorkingFileAsync(string worktreePath, string relativePath, CancellationToken cancellationToken = default)
    {
        using ConflictFileAccess root = await ConflictRootAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        using ConflictFileAccess file = root.OpenFile(relativePath);
        // A null read is passed on as null rather than decoded.
        byte[]? content = file.Read();
        return content is null ? null : Encoding.UTF8.GetString(content);
    }

    public async Task WriteResolvedConflictAsync(string worktreePath, string relativePath, string content, CancellationToken cancellationToken = default)
    {
        using ConflictFileAccess root = await ConflictRootAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        // The conflict entry is looked up by an exact, case-sensitive path match.
        IReadOnlyList<ConflictedFile> entries = await ReadConflictIndexAsync(root, cancellationToken).ConfigureAwait(false);
        ConflictedFile? entry = entries.FirstOrDefault(e => string.Equals(e.Path, relativePath, StringComparison.Ordinal));
        // Entries whose stages are not all regular files must be resolved with git itself, so
        // writing text into them is refused.
        if (entry is not null && !entry.HasOnlyRegularFileStages)
        {
            throw new InvalidOperationException(ConflictedFile.ResolveWithGitMessage);
        }
        // The file keeps the executable bit our side had.
        bool executable = entry?.OursMode == "100755" || (entry?.OursMode is null && entry?.TheirsMode == "100755");
        using ConflictFileAccess file = root.OpenFile(relativePath);
        // Worked cases for the flag: ours at 100755 gives an executable file; ours absent with
        // theirs at 100755 gives executable; ours at 100644 gives non-executable whatever theirs
        // is; a path with no conflict entry gives non-executable.
        file.Replace(Encoding.UTF8.GetBytes(content), executable);
    }

    public async Task MarkResolvedAsync(string worktreePath, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default)
    {
        // An empty list returns without starting git.
        if (relativePaths.Count == 0)
        {
            return;
        }
        // add -A also stages deletions, which marks a resolution that removed the file. The "--"
        // stops a path that begins with "-" from being read as an option.
        await RunOrThrowAsync(worktreePath, ["add", "-A", "--", .. relativePaths], "git add", cancellationToken).ConfigureAwait(false);
    }

    public async Task<MergeState> GetMergeStateAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        string gitDir = await GitDirOfAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        InProgressOperation operation = MergeStateProbe.Detect(gitDir);
        // With nothing in progress, the git directory is not read any further.
        if (operation == InProgressOperation.None)
        {
            return MergeState.None;
        }
        string? headName = null;
        string? onto = null;
        // Both rebase folders are checked; if both hold these files, the values from rebase-apply
        // are the ones kept.
        foreach (string folder in new[] { "rebase-merge", "rebase-apply" })
        {
            string dir = Path.Combine(gitDir, folder);
            if (File.Exists(Path.Combine(dir, "head-name")))
            {
                headName = File.ReadAllText(Path.Combine(dir, "head-name")).Trim();
                if (headName.StartsWith("refs/heads/", StringComparison.Ordinal))
                {
                    // During a rebase HEAD is detached, so head-name holds the branch being
                    // rebased. For example, "refs/heads/feature" becomes "feature".
                    headName = headName["refs/heads/".Length..];
                }
            }
            if (File.Exists(Path.Combine(dir, "onto")))
            {
                onto = File.ReadAllText(Path.Combine(dir, "onto")).Trim();
            }
        }
        if (headName is null)
        {
            ProcessOutput branch = await RunGitWithArgsListAsync(
                worktreePath, ["symbolic-ref", "-q", "--short", "HEAD"], cancellationToken).ConfigureAwait(false);
            // For a merge, cherry-pick or revert, HEAD still names the branch. symbolic-ref -q
            // exits nonzero without output when HEAD is detached, which leaves the name null.
            headName = branch.ExitCode == 0 ? branch.StdOut.Trim() : null;
        }
        // The unmerged paths are listed for every in-progress operation, and an empty list means
        // the pause has no open conflicts.
        IReadOnlyList<string> conflicted = await UnmergedPathsAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        return new MergeState(operation, headName, onto, conflicted);
    }
}
