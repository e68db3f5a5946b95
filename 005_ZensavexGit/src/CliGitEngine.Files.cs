/*
 * Answers file-level questions about a checkout by running git and turning its output into lists:
 * which given paths git ignores, which paths differ from a ref, which conflicted files can be
 * edited, and which untracked files match caller patterns. Carryover listing first asks ls-files
 * with a temporary exclude file, then narrows the result through the check-ignore helper with the
 * same argument prefix. The ignore and carryover paths turn any git failure into an empty list,
 * while the diff and push paths throw. The isolated push checks its request, builds a temporary
 * bare repository that reads the source objects through an alternates file, confirms the commit
 * exists, pushes it, and deletes that repository afterwards whatever the outcome.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Git;

/// <summary>
/// Drives the system <c>git</c> CLI for all engine operations.
/// </summary>
public partial class CliGitEngine
    : IGitEngine,
        IGitRepositoryProbe,
        IGitWorkingCopy,
        IGitDiffs,
        IGitBranches,
        IGitWorktrees,
        IGitRemotes,
        IGitIntegration,
        IGitConflicts,
        IGitHistory,
        IGitStash,
        IGitTags,
        IGitConfig,
        IGitSubmodules,
        IGitLfs,
        IGitBisect,
        IGitSnapshot
{
    internal enum SnapshotAccess
    {
        Read = 0,
        Write = 1,
    }

    /// <summary>
    /// The given paths that git ignores in the checkout, asked through
    /// <c>check-ignore</c>; empty when git cannot answer.
    /// </summary>
    private async Task<IReadOnlyList<string>> FilterIgnoredCoreAsync(
        string checkoutPath,
        IReadOnlyList<string> relativePaths,
        string[] prefix,
        CancellationToken cancellationToken
    )
    {
        // An empty path list or a missing checkout returns at once, so git is never started for
        // nothing.
        if (relativePaths.Count == 0 || !Directory.Exists(checkoutPath))
        {
            return Array.Empty<string>();
        }

        try
        {
            // The prefix arguments come before the subcommand. With -z, check-ignore reads
            // NUL-terminated input, so every path gets a NUL, the last one included: ["a.log",
            // "b/c"] becomes "a.log\0b/c\0".
            var output = await RunGitWithStdinAsync(
                checkoutPath,
                [.. prefix, "check-ignore", "--stdin", "-z"],
                string.Join('\0', relativePaths) + "\0",
                cancellationToken
            );
            // check-ignore exits with 1 when none of the paths are ignored and with other non-zero
            // codes on errors, so both cases give an empty list here.
            if (output.ExitCode != 0)
            {
                return Array.Empty<string>();
            }

            // Under -z the ignored paths come back NUL-separated.
            return SplitNulSeparated(output.StdOut);
        }
        catch (Exception)
        {
            // Every exception, cancellation included, becomes an empty list, so callers never see
            // a failure from this helper.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The paths changed between the working copy and <paramref name="refName"/>;
    /// empty for an unborn <c>HEAD</c>.
    /// </summary>
    public async Task<IReadOnlyList<ChangedPath>> GetChangedPathsAgainstRefAsync(
        string worktreePath,
        string refName,
        CancellationToken cancellationToken = default
    )
    {
        if (string.IsNullOrWhiteSpace(refName))
        {
            throw new ArgumentException("Ref must not be empty.", nameof(refName));
        }

        // A leading '-' would make git read the ref as an option. The "--" passed after the ref
        // stops git from taking it as a path.
        if (refName.StartsWith('-'))
        {
            throw new ArgumentException("A ref cannot start with '-'.", nameof(refName));
        }

        // Output is read raw with a 30-second limit and given unchanged to the raw diff parser.
        var (exitCode, stdout, stderr) = await RunGitBinaryAsync(
            worktreePath,
            [.. ChangedPathsDiffArgs, refName, "--"],
            null,
            TimeSpan.FromSeconds(30),
            null,
            cancellationToken
        );
        if (exitCode != 0)
        {
            // Only the exact ref "HEAD" with one of these stderr phrases, matched
            // case-insensitively, counts as an unborn branch. Any other ref that git cannot
            // resolve still throws.
            if (
                refName == "HEAD"
                && (
                    stderr.Contains("bad revision 'HEAD'", StringComparison.OrdinalIgnoreCase)
                    || stderr.Contains("unknown revision", StringComparison.OrdinalIgnoreCase)
                )
            )
            {
                return Array.Empty<ChangedPath>();
            }

            // Only stderr goes into the failure. The stdout of the failed run is dropped.
            throw ReadFailure(
                "git diff",
                worktreePath,
                new ProcessOutput(exitCode, string.Empty, stderr)
            );
        }

        try
        {
            // A parser FormatException is wrapped with the git context. Other exceptions pass
            // through unchanged.
            return RawDiffParser.Parse(stdout);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException(
                "git diff output could not be read: " + ex.Message,
                ex
            );
        }
    }

    /// <summary>
    /// The conflicted files of the working copy, each marked binary when its
    /// content holds a NUL byte, or blocked from editing when it cannot be
    /// read safely.
    /// </summary>
    public async Task<IReadOnlyList<ConflictedFile>> GetConflictedFilesAsync(
        string worktreePath,
        CancellationToken cancellationToken = default
    )
    {
        // The conflict root stays open until the method returns, so every OpenFile call below runs
        // while it is live.
        using var conflictAccess = await ConflictRootAsync(worktreePath, cancellationToken);
        var entries = await ReadConflictIndexAsync(conflictAccess, cancellationToken);
        var files = new List<ConflictedFile>(entries.Count);
        foreach (var file in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries with stages other than regular files are kept but never opened. They only
            // get the blocked reason.
            if (!file.HasOnlyRegularFileStages)
            {
                files.Add(
                    file with
                    {
                        EditingBlockedReason =
                            "This conflict cannot be edited safely. Resolve it with Git, then refresh.",
                    }
                );
                continue;
            }

            try
            {
                using var handle = conflictAccess.OpenFile(file.Path);
                // Only the first 8192 bytes are checked: a NUL anywhere in them marks the file
                // binary. A null read leaves the entry unchanged.
                var head = handle.Read(8192);
                files.Add(
                    head is null || !head.AsSpan().Contains((byte)0)
                        ? file
                        : file with { Kind = ConflictKind.Binary }
                );
            }
            catch (Exception ex)
                when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Only invalid-operation, IO and access errors block the entry. Any other
                // exception ends the whole listing.
                files.Add(
                    file with
                    {
                        EditingBlockedReason =
                            "This conflict cannot be edited safely. Resolve it with Git, then refresh.",
                    }
                );
            }
        }

        return files;
    }

    /// <summary>
    /// The untracked files in the checkout that the given ignore patterns
    /// match and that git itself ignores; empty when git cannot answer.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListCarryoverFilesAsync(
        string checkoutPath,
        IReadOnlyList<string> patterns,
        CancellationToken cancellationToken = default
    )
    {
        if (patterns.Count == 0 || !Directory.Exists(checkoutPath))
        {
            return Array.Empty<string>();
        }

        // The N format gives a 32-digit hex GUID with no hyphens, so parallel calls never share a
        // pattern file.
        var tempFilePath = Path.Combine(
            Path.GetTempPath(),
            $"zensavex-carryover-{Guid.NewGuid():N}"
        );
        try
        {
            // The patterns are written one per line with a trailing newline, in the form git
            // expects for an exclude file.
            await File.WriteAllTextAsync(
                tempFilePath,
                string.Join('\n', patterns) + "\n",
                cancellationToken
            );
            // --others with --ignored lists only untracked files that match the exclude patterns.
            var output = await RunGitWithArgsListAsync(
                checkoutPath,
                [
                    .. CarryoverSourceReadPrefix,
                    "ls-files",
                    "--others",
                    "--ignored",
                    "-z",
                    "--exclude-from=" + tempFilePath,
                ],
                cancellationToken,
                LongOpTimeout
            );
            if (output.ExitCode != 0)
            {
                return Array.Empty<string>();
            }

            var candidates = SplitNulSeparated(output.StdOut);
            // The second pass keeps only those candidates that git's own ignore rules also
            // exclude. If there are no candidates, the helper returns empty without running git.
            return await FilterIgnoredCoreAsync(
                checkoutPath,
                candidates,
                CarryoverSourceReadPrefix,
                cancellationToken
            );
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
        finally
        {
            // The temporary file is removed on every path, and a failed delete is swallowed so it
            // cannot replace the result.
            try
            {
                File.Delete(tempFilePath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Pushes one commit to a branch ref through a throwaway bare repository
    /// that borrows the source repository's objects, so no local hooks or
    /// configuration take part.
    /// </summary>
    public async Task PushCommitIsolatedAsync(
        IsolatedPushRequest request,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        // All four checks run before anything is written to disk, so a rejected request leaves no
        // scratch repository behind.
        if (!IsFullSha(request.Sha))
        {
            throw new ArgumentException(
                "A commit is named by its full lower-case hexadecimal id.",
                nameof(request)
            );
        }

        if (!IsBranchRef(request.RefSpec))
        {
            throw new ArgumentException(
                "The pushed ref must be a plain refs/heads/… name.",
                nameof(request)
            );
        }

        if (!IsPushUrl(request.RemoteUrl))
        {
            throw new ArgumentException(
                "The push URL is not one Zensavex passes to git.",
                nameof(request)
            );
        }

        if (!Directory.Exists(request.ScratchDir))
        {
            throw new ArgumentException("The scratch folder does not exist.", nameof(request));
        }

        var objectsDirectory = ObjectsDirectoryOf(request.ResolvedGitPath);
        var isolatedRepoPath = Path.Combine(
            Path.GetFullPath(request.ScratchDir),
            "push-" + Guid.NewGuid().ToString("N")
        );
        try
        {
            // An empty --template keeps template files such as hooks out of the new bare
            // repository.
            var init = await RunGitWithArgsListAsync(
                request.ScratchDir,
                ["init", "--bare", "-q", "--template=", isolatedRepoPath],
                cancellationToken,
                IsolatedPushTimeout
            );
            if (init.ExitCode != 0)
            {
                throw new InvalidOperationException("git init failed: " + init.StdErr.Trim());
            }

            // This has to follow init, which creates objects/info. The alternates line lets the
            // bare repository read the source objects without copying them.
            await File.WriteAllTextAsync(
                Path.Combine(isolatedRepoPath, "objects", "info", "alternates"),
                objectsDirectory + "\n",
                cancellationToken
            );

            // cat-file -e exits non-zero if the id is missing or does not peel to a commit, so a
            // bad id fails here with a clear message instead of as a push error.
            var probe = await RunGitWithArgsListAsync(
                isolatedRepoPath,
                [.. IsolatedPins, "cat-file", "-e", request.Sha + "^{commit}"],
                cancellationToken,
                IsolatedPushTimeout
            );
            if (probe.ExitCode != 0)
            {
                throw new InvalidOperationException("The commit to push is not in the repository.");
            }

            // --no-verify skips the pre-push hook. The refspec pushes the exact commit, for
            // example "<sha>:refs/heads/main".
            var push = await RunGitWithArgsListAsync(
                isolatedRepoPath,
                [
                    .. IsolatedPins,
                    "push",
                    "--porcelain",
                    "--no-verify",
                    request.RemoteUrl,
                    request.Sha + ":" + request.RefSpec,
                ],
                cancellationToken,
                IsolatedPushTimeout
            );
            if (push.ExitCode != 0)
            {
                var stderr = push.StdErr.Trim();
                // These two phrases are matched case-sensitively and raise an auth error. Any
                // other stderr becomes a generic push failure.
                if (
                    stderr.Contains("Authentication failed", StringComparison.Ordinal)
                    || stderr.Contains("could not read Username", StringComparison.Ordinal)
                )
                {
                    throw new GitAuthException("the pinned push URL", stderr);
                }

                throw new InvalidOperationException("git push failed: " + stderr);
            }
        }
        finally
        {
            // The temporary repository is removed after both success and failure.
            DeleteIsolatedRepository(isolatedRepoPath);
        }
    }
}
