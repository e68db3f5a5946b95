using System.Globalization;
using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

/// <summary>
/// History, blame, stash and bisect.
/// </summary>
public partial class CliGitEngine
{
    /// <summary>
    /// The log rows ReflogParser reads in its graph shape: sha, short sha, parents, decorations,
    /// subject, committer date, author.
    /// </summary>
    private const string GraphLogFormat = "--format=%H%x09%h%x09%P%x09%D%x09%s%x09%cI%x09%an";

    // ---- IGitHistory ----

    public async Task<IReadOnlyList<ReflogEntry>> GetReflogAsync(string repoPath, string refName, int max, CancellationToken cancellationToken = default)
    {
        // Reflog rows: sha, commit subject, the reflog's own message, date.
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath,
            ["reflog", "show", $"-n{Math.Max(1, max)}", "--format=%H%x09%s%x09%gs%x09%cI", refName, "--"],
            cancellationToken).ConfigureAwait(false);
        // A count of zero or less is raised to one, and "--" keeps refName a revision. A failure,
        // such as a ref with no reflog, gives an empty list.
        if (result.ExitCode != 0)
        {
            return Array.Empty<ReflogEntry>();
        }
        return ReflogParser.ParseReflog(result.StdOut);
    }

    /// <summary>
    /// The range is "HEAD..baseRef": commits reachable from baseRef but not from HEAD.
    /// </summary>
    public Task<IReadOnlyList<ReflogEntry>> GetCommitsAsync(string worktreePath, string baseRef, int limit, CancellationToken cancellationToken = default)
        => LogRangeAsync(worktreePath, "HEAD", baseRef, limit, cancellationToken);

    /// <summary>
    /// excludeRef is the left side of "..", and includeRef is the right side.
    /// </summary>
    public Task<IReadOnlyList<ReflogEntry>> GetCommitsForRangeAsync(
        string worktreePath, string excludeRef, string includeRef, int limit, CancellationToken cancellationToken = default)
        => LogRangeAsync(worktreePath, excludeRef, includeRef, limit, cancellationToken);

    /// <summary>
    /// The range is "baseRef..HEAD": the commits HEAD has that baseRef lacks.
    /// </summary>
    public Task<IReadOnlyList<ReflogEntry>> GetBranchOwnCommitsAsync(string worktreePath, string baseRef, int limit, CancellationToken cancellationToken = default)
        => LogRangeAsync(worktreePath, baseRef, "HEAD", limit, cancellationToken);

    /// <summary><c>git log exclude..include</c>, newest first; a range git cannot resolve is empty.</summary>
    private async Task<IReadOnlyList<ReflogEntry>> LogRangeAsync(
        string worktreePath, string excludeRef, string includeRef, int limit, CancellationToken cancellationToken)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            ["log", $"-n{Math.Max(1, limit)}", GraphLogFormat, excludeRef + ".." + includeRef, "--"],
            cancellationToken).ConfigureAwait(false);
        // An unresolvable range, including one with an unknown ref, is empty rather than an error.
        if (result.ExitCode != 0)
        {
            return Array.Empty<ReflogEntry>();
        }
        return ReflogParser.ParseLog(result.StdOut);
    }

    public async Task<IReadOnlyList<BlameLine>> BlameAsync(
        string worktreePath, string relativePath, string? rev = null, CancellationToken cancellationToken = default)
    {
        // An unborn HEAD gives no lines instead of a blame failure.
        if (await GetHeadShaAsync(worktreePath, cancellationToken).ConfigureAwait(false) is null)
        {
            return Array.Empty<BlameLine>();
        }
        // A blank rev falls back to HEAD, and "--" keeps relativePath a path.
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            ["blame", "--porcelain", string.IsNullOrWhiteSpace(rev) ? "HEAD" : rev, "--", relativePath],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git blame", worktreePath, result);
        }
        return ParseBlamePorcelain(result.StdOut);
    }

    /// <summary>
    /// Porcelain blame: each line starts with "&lt;sha&gt; &lt;orig&gt; &lt;final&gt; [count]",
    /// the commit's headers follow the first time that commit appears, and the line's text comes
    /// after a tab.
    /// </summary>
    internal static IReadOnlyList<BlameLine> ParseBlamePorcelain(string output)
    {
        var lines = new List<BlameLine>();
        var authors = new Dictionary<string, string>(StringComparer.Ordinal);
        var times = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        var summaries = new Dictionary<string, string>(StringComparer.Ordinal);
        string? sha = null;
        // finalLine is the line's number in the final file, taken from the third field of its
        // header.
        int finalLine = 0;
        long authorTime = 0;
        string authorZone = "+0000";
        foreach (string raw in output.Split('\n'))
        {
            // A tab line is the source text, credited to the most recent header's commit. Text
            // before any header is dropped.
            if (raw.StartsWith('\t'))
            {
                if (sha is not null)
                {
                    // Missing headers give an empty author or summary and default(DateTimeOffset)
                    // for the time.
                    lines.Add(new BlameLine(
                        finalLine,
                        new Sha(sha),
                        authors.GetValueOrDefault(sha, string.Empty),
                        times.GetValueOrDefault(sha),
                        summaries.GetValueOrDefault(sha, string.Empty),
                        raw[1..]));
                }
                continue;
            }
            string[] parts = raw.Split(' ');
            // A header has at least three fields and a first field that is an object id of 40 or
            // more characters. "author …" lines fail the id test.
            if (parts.Length >= 3 && parts[0].Length >= 40 && RawDiffParser.IsObjectId(parts[0]))
            {
                sha = parts[0];
                // int.Parse throws FormatException on a malformed line number, which ends the
                // parse.
                finalLine = int.Parse(parts[2], CultureInfo.InvariantCulture);
                continue;
            }
            if (sha is null)
            {
                continue;
            }
            if (raw.StartsWith("author ", StringComparison.Ordinal))
            {
                // Headers come only with a commit's first appearance, so they are kept per sha for
                // its later lines.
                authors[sha] = raw["author ".Length..];
            }
            else if (raw.StartsWith("author-time ", StringComparison.Ordinal))
            {
                authorTime = long.Parse(raw["author-time ".Length..], CultureInfo.InvariantCulture);
                // The time is stored at UTC first; the author-tz line that follows shifts its
                // offset.
                times[sha] = DateTimeOffset.FromUnixTimeSeconds(authorTime);
            }
            else if (raw.StartsWith("author-tz ", StringComparison.Ordinal))
            {
                authorZone = raw["author-tz ".Length..].Trim();
                // A zone such as "+0530" gives +5:30, and "-0800" gives -8:00; ToOffset keeps the
                // same instant. A zone that is not five characters long, or that arrives before
                // the time, is ignored.
                if (authorZone.Length == 5 && times.TryGetValue(sha, out var at))
                {
                    int sign = authorZone[0] == '-' ? -1 : 1;
                    var offset = new TimeSpan(
                        int.Parse(authorZone.AsSpan(1, 2), CultureInfo.InvariantCulture),
                        int.Parse(authorZone.AsSpan(3, 2), CultureInfo.InvariantCulture),
                        0) * sign;
                    times[sha] = at.ToOffset(offset);
                }
            }
            else if (raw.StartsWith("summary ", StringComparison.Ordinal))
            {
                summaries[sha] = raw["summary ".Length..];
            }
        }
        return lines;
    }

    public async Task<IReadOnlyList<CommitSignatureStatus>> GetSignatureStatusesAsync(string worktreePath, int limit, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath, ["log", $"-n{Math.Max(1, limit)}", "--format=%H%x09%G?", "HEAD", "--"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return Array.Empty<CommitSignatureStatus>();
        }
        return SignatureStatusParser.Parse(result.StdOut);
    }

    public async Task<IReadOnlyList<string>> GetContributorsAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["log", "--format=%ae", "HEAD", "--"], cancellationToken, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return Array.Empty<string>();
        }
        // Addresses are trimmed and deduplicated ignoring case. The first spelling met, which
        // comes from the newest commit, is kept.
        return result.StdOut
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ---- IGitStash ----

    public async Task<IReadOnlyList<StashEntry>> ListStashesAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["stash", "list", "--format=%H%x09%gd%x09%gs%x09%cI"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // Unlike the reflog and log reads, a failed stash list throws.
            throw ReadFailure("git stash list", repoPath, result);
        }
        return StashListParser.Parse(result.StdOut);
    }

    public async Task StashPushAsync(
        string worktreePath, string message, bool includeUntracked, bool keepIndex, CancellationToken cancellationToken = default)
    {
        var args = new List<string> { "stash", "push" };
        if (includeUntracked)
        {
            args.Add("--include-untracked");
        }
        if (keepIndex)
        {
            args.Add("--keep-index");
        }
        if (!string.IsNullOrWhiteSpace(message))
        {
            args.Add("-m");
            args.Add(message);
        }
        await RunOrThrowAsync(worktreePath, args, "git stash push", cancellationToken, LongOpTimeout).ConfigureAwait(false);
    }

    public async Task StashPushPathsAsync(
        string worktreePath, IReadOnlyList<string> paths, string message, bool includeUntracked, CancellationToken cancellationToken = default)
    {
        // Returning here matters, because "stash push --" with no paths would stash every change
        // rather than none.
        if (paths.Count == 0)
        {
            return;
        }
        var args = new List<string> { "stash", "push" };
        if (includeUntracked)
        {
            args.Add("--include-untracked");
        }
        if (!string.IsNullOrWhiteSpace(message))
        {
            args.Add("-m");
            args.Add(message);
        }
        // "--" keeps a path starting with '-' from being read as an option.
        args.Add("--");
        args.AddRange(paths);
        await RunOrThrowAsync(worktreePath, args, "git stash push", cancellationToken, LongOpTimeout).ConfigureAwait(false);
    }

    public Task StashApplyAsync(string worktreePath, string stashRef, CancellationToken cancellationToken = default)
        => StashApplyCoreAsync(worktreePath, "apply", stashRef, cancellationToken);

    public Task StashPopAsync(string worktreePath, string stashRef, CancellationToken cancellationToken = default)
        => StashApplyCoreAsync(worktreePath, "pop", stashRef, cancellationToken);

    private async Task StashApplyCoreAsync(string worktreePath, string verb, string stashRef, CancellationToken cancellationToken)
    {
        // --index also restores what was staged; without it, staged changes come back unstaged.
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath, ["stash", verb, "--index", stashRef], cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            await ThrowPausedOrFailedAsync(
                worktreePath, "git stash " + verb, result, c => new Zensavex.Domain.Exceptions.GitMergeConflictException(c), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task StashDropAsync(string repoPath, string stashRef, CancellationToken cancellationToken = default)
    {
        await RunOrThrowAsync(repoPath, ["stash", "drop", stashRef], "git stash drop", cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> GetStashDiffAsync(string repoPath, string stashRef, CancellationToken cancellationToken = default)
    {
        // --include-untracked adds the stash's untracked files to the diff, and --no-color keeps
        // escape codes out of the text.
        ProcessOutput result = await RunOrThrowAsync(
            repoPath, ["stash", "show", "-p", "--include-untracked", "--no-color", stashRef], "git stash show", cancellationToken)
            .ConfigureAwait(false);
        return result.StdOut;
    }

    // ---- IGitBisect ----

    public Task<BisectStatus> BisectStartAsync(string worktreePath, CancellationToken cancellationToken = default)
        => BisectStepAsync(worktreePath, ["bisect", "start"], cancellationToken);

    /// <summary>
    /// With no sha, git marks the commit currently checked out.
    /// </summary>
    public Task<BisectStatus> BisectGoodAsync(string worktreePath, string? sha = null, CancellationToken cancellationToken = default)
        => BisectStepAsync(worktreePath, sha is null ? ["bisect", "good"] : ["bisect", "good", sha], cancellationToken);

    public Task<BisectStatus> BisectBadAsync(string worktreePath, string? sha = null, CancellationToken cancellationToken = default)
        => BisectStepAsync(worktreePath, sha is null ? ["bisect", "bad"] : ["bisect", "bad", sha], cancellationToken);

    public Task<BisectStatus> BisectSkipAsync(string worktreePath, CancellationToken cancellationToken = default)
        => BisectStepAsync(worktreePath, ["bisect", "skip"], cancellationToken);

    public async Task BisectResetAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        await RunOrThrowAsync(worktreePath, ["bisect", "reset"], "git bisect reset", cancellationToken, LongOpTimeout).ConfigureAwait(false);
    }

    /// <summary>
    /// A plain status read has no step output, so remaining and firstBad are null.
    /// </summary>
    public Task<BisectStatus> GetBisectStatusAsync(string worktreePath, CancellationToken cancellationToken = default)
        => BisectStatusAsync(worktreePath, null, null, cancellationToken);

    private async Task<BisectStatus> BisectStepAsync(string worktreePath, IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        ProcessOutput result = await RunOrThrowAsync(worktreePath, args, "git " + string.Join(' ', args), cancellationToken, LongOpTimeout)
            .ConfigureAwait(false);
        var (remaining, firstBad) = BisectOutputParser.Parse(result.StdOut);
        return await BisectStatusAsync(worktreePath, remaining, firstBad, cancellationToken).ConfigureAwait(false);
    }

    private async Task<BisectStatus> BisectStatusAsync(
        string worktreePath, int? remaining, string? firstBad, CancellationToken cancellationToken)
    {
        string gitDir = await GitDirOfAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        // BISECT_START lives in the common dir for a linked worktree too.
        ProcessOutput common = await RunGitWithArgsListAsync(
            worktreePath, ["rev-parse", "--git-common-dir"], cancellationToken).ConfigureAwait(false);
        // --git-common-dir may print a relative path, so it is resolved against the worktree. On
        // failure, the worktree's own git dir stands in.
        string commonDir = common.ExitCode == 0 ? NormalizePath(common.StdOut.Trim(), worktreePath) : gitDir;
        // In the primary worktree both paths are the same folder, so checking both covers linked
        // worktrees as well.
        bool inProgress = File.Exists(Path.Combine(gitDir, "BISECT_START")) || File.Exists(Path.Combine(commonDir, "BISECT_START"));
        string? head = await GetHeadShaAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        string? subject = null;
        if (head is not null)
        {
            ProcessOutput log = await RunGitWithArgsListAsync(worktreePath, ["log", "-1", "--format=%s", head], cancellationToken)
                .ConfigureAwait(false);
            // A failed subject read leaves the subject null but still returns the status.
            subject = log.ExitCode == 0 ? log.StdOut.Trim() : null;
        }
        return new BisectStatus(inProgress, head, subject, remaining, firstBad);
    }
}
