/*
 * Runs git against a separate snapshot repository whose git dir sits apart from the session's work
 * tree. InitSnapshotAsync lays out the git dir, isolation and scratch folders, an empty global
 * config and the excludes file, then creates a bare repository and reconfigures it to use the work
 * tree. InspectSnapshotAsync classifies whatever is found at the git dir. Chosen paths are added
 * to a dedicated baseline index and committed with a caller-given date. Later, a scratch index is
 * rebuilt from that baseline commit, updated with removed and present paths, and diffed or patched
 * against the commit. Most runs go through RunSnapshotAsync, which puts SnapshotPrefix ahead of
 * the command and applies SnapshotEnvironment.
 */
using System.Globalization;
using System.Text;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Git;

/// <summary>
/// The session-boundary snapshot repository: a git dir of its own with the session's work tree
/// beside it, run with no hooks, no user or system config and its own excludes.
/// </summary>
public partial class CliGitEngine
{
    /// <summary>
    /// The arguments that aim git at the snapshot repository and pin its configuration. A read
    /// also takes no optional lock, so it never rewrites the index.
    /// </summary>
    private static IReadOnlyList<string> SnapshotPrefix(SnapshotRepoLocation location, SnapshotAccess access)
    {
        // Every entry is a global git option, so the list must come before the subcommand;
        // RunSnapshotAsync prepends it for exactly that reason.
        var args = new List<string>();
        if (access == SnapshotAccess.Read)
        {
            args.Add("--no-optional-locks");
        }
        // core.ignoreCase follows the work tree: a case-sensitive work tree gets false. autocrlf
        // and safecrlf are off so file bytes are stored unconverted. The fixed identity lets
        // commits run with no user config at all.
        args.AddRange(
        [
            "--git-dir=" + location.GitDir,
            "--work-tree=" + location.WorkTree,
            "-c", $"core.hooksPath={SnapshotNoHooksPath}",
            "-c", "core.fsmonitor=false",
            "-c", "core.autocrlf=false",
            "-c", "core.safecrlf=false",
            "-c", "core.excludesFile=" + location.ExcludesFile,
            "-c", "core.ignoreCase=" + (location.WorkTreeCaseSensitive ? "false" : "true"),
            "-c", "user.name=" + SnapshotIdentityName,
            "-c", "user.email=" + SnapshotIdentityEmail,
            "-c", "commit.gpgSign=false",
        ]);
        return args;
    }

    /// <summary>The user's and the system's config stay out; an index file may be named.</summary>
    private static Action<IDictionary<string, string>> SnapshotEnvironment(SnapshotRepoLocation location, string? indexFile = null) =>
        env =>
        {
            // GIT_CONFIG_GLOBAL points at the snapshot's own file, which InitSnapshotAsync creates
            // empty, and the system file is switched off.
            env["GIT_CONFIG_GLOBAL"] = location.GlobalConfigFile;
            env["GIT_CONFIG_NOSYSTEM"] = "1";
            // With no index file, git uses the git dir's default index. Callers pass the baseline
            // or scratch index so the two never share entries.
            if (indexFile is not null)
            {
                env[GitChildEnvironment.IndexFileVariable] = indexFile;
            }
        };

    /// <summary>Time for a run over a workload: a minute, plus a second per thousand files and per 50 MB.</summary>
    private static TimeSpan SnapshotTimeout(SnapshotWorkload workload) =>
        TimeSpan.FromMinutes(1) + TimeSpan.FromSeconds(workload.Files / 1000.0 + workload.Bytes / 50_000_000.0);

    /// <summary>
    /// Joins the pinned prefix with the caller's arguments, runs the command from the work tree,
    /// and returns the raw exit code, stdout bytes and stderr for the caller to judge.
    /// </summary>
    private async Task<(int ExitCode, byte[] StdOut, string StdErr)> RunSnapshotAsync(
        SnapshotRepoLocation location,
        SnapshotAccess access,
        IReadOnlyList<string> args,
        CancellationToken cancellationToken,
        string? stdin = null,
        string? indexFile = null,
        TimeSpan? timeout = null)
    {
        return await RunGitBinaryAsync(
            location.WorkTree,
            [.. SnapshotPrefix(location, access), .. args],
            stdin,
            timeout,
            SnapshotEnvironment(location, indexFile),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any nonzero exit becomes an InvalidOperationException that carries the trimmed stderr;
    /// stdout is not looked at.
    /// </summary>
    private static void ThrowIfFailed(string what, (int ExitCode, byte[] StdOut, string StdErr) result)
    {
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"{what} failed in the snapshot repository: {result.StdErr.Trim()}");
        }
    }

    /// <summary>
    /// The excludes keep nested repositories and exclusions out of the snapshot. A listed path
    /// they cover makes git add exit 1 after adding everything else, which is what is wanted.
    /// </summary>
    private static void ThrowIfAddFailed((int ExitCode, byte[] StdOut, string StdErr) result)
    {
        // Only exit code 1 together with this exact message is let through. Any other failure,
        // including exit 1 with a different message, goes on to ThrowIfFailed.
        if (result.ExitCode == 1 && result.StdErr.Contains("ignored by one of your .gitignore files", StringComparison.Ordinal))
        {
            return;
        }
        ThrowIfFailed("git add", result);
    }

    public async Task<SnapshotRepoState> InspectSnapshotAsync(SnapshotRepoLocation location, CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        // The checks run from cheapest to costliest, and git only runs once the folder looks like
        // a snapshot git dir.
        if (!Directory.Exists(location.GitDir))
        {
            return new SnapshotRepoState(SnapshotRepoStateKind.Absent, null);
        }
        // An existing but empty folder is reported as Empty, which is distinct from Absent.
        if (!Directory.EnumerateFileSystemEntries(location.GitDir).Any())
        {
            return new SnapshotRepoState(SnapshotRepoStateKind.Empty, null);
        }
        // A git dir without Zensavex's isolation folder was not made by InitSnapshotAsync.
        if (!LooksLikeGitDir(location.GitDir) || !Directory.Exists(location.IsolationDir))
        {
            return new SnapshotRepoState(SnapshotRepoStateKind.NotASnapshot, null);
        }
        // -q with ^{commit} makes a missing baseline branch exit nonzero with no output, instead
        // of printing an error.
        var head = await RunSnapshotAsync(
            location,
            SnapshotAccess.Read,
            ["rev-parse", "--verify", "-q", "refs/heads/" + SnapshotRepoLocation.BaselineBranch + "^{commit}"],
            cancellationToken).ConfigureAwait(false);
        string commit = Encoding.UTF8.GetString(head.StdOut).Trim();
        // Baselined needs both a zero exit and a non-blank commit id; anything else means the
        // repository exists but has no baseline commit yet.
        return head.ExitCode == 0 && commit.Length > 0
            ? new SnapshotRepoState(SnapshotRepoStateKind.Baselined, commit)
            : new SnapshotRepoState(SnapshotRepoStateKind.Initialised, null);
    }

    /// <summary>
    /// Folders, the config file and the excludes must all exist before git init, because
    /// SnapshotEnvironment and SnapshotPrefix point git at them on every later run.
    /// </summary>
    public async Task InitSnapshotAsync(SnapshotRepoLocation location, SnapshotIsolationRules rules, CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        ArgumentNullException.ThrowIfNull(rules);
        // CreateDirectory does nothing for a folder that already exists, so a repeated init does
        // not fail here.
        Directory.CreateDirectory(location.GitDir);
        Directory.CreateDirectory(location.IsolationDir);
        Directory.CreateDirectory(location.ScratchDir);
        // An empty global config file: the snapshot never reads the user's.
        if (!File.Exists(location.GlobalConfigFile))
        {
            // An existing file is left as it is; only a missing one is created empty.
            await File.WriteAllTextAsync(location.GlobalConfigFile, string.Empty, cancellationToken).ConfigureAwait(false);
        }

        // Nested repositories and the exclusions stay out of the baseline.
        var excludes = new StringBuilder();
        // Backslashes become forward slashes because gitignore patterns only use '/'. Each
        // repository root is written as an anchored directory line.
        foreach (string root in rules.RepositoryRoots)
        {
            excludes.Append(GitIgnoreEscaping.AnchoredLine(root.Replace('\\', '/'), isDirectory: true)).Append('\n');
        }
        foreach (SnapshotExclusion exclusion in rules.Exclusions)
        {
            excludes.Append(GitIgnoreEscaping.AnchoredLine(exclusion.RelativePath.Replace('\\', '/'), exclusion.IsDirectory)).Append('\n');
        }
        // The file is rewritten on every init, so the current rules replace any earlier ones.
        await File.WriteAllTextAsync(location.ExcludesFile, excludes.ToString(), cancellationToken).ConfigureAwait(false);

        // --template= keeps hooks and sample files out of the new git dir. It is made bare, so
        // nothing is written into the work tree (a .git there would make the user's folder, or a
        // repository already in it, point elsewhere); every run names the work tree instead.
        ThrowIfFailed("git init", await RunGitBinaryAsync(
            location.IsolationDir,
            ["-c", $"core.hooksPath={SnapshotNoHooksPath}", "init", "-q", "--bare", "--template=",
                "--initial-branch=" + SnapshotRepoLocation.BaselineBranch, location.GitDir],
            timeout: DefaultTimeout,
            configure: SnapshotEnvironment(location),
            cancellationToken: cancellationToken).ConfigureAwait(false));
        // Turning core.bare off after init --bare allows work-tree commands such as add and diff
        // --cached. core.worktree also records the work tree in the repository's own config.
        ThrowIfFailed("git config", await RunSnapshotAsync(
            location, SnapshotAccess.Write, ["config", "core.bare", "false"], cancellationToken).ConfigureAwait(false));
        ThrowIfFailed("git config", await RunSnapshotAsync(
            location, SnapshotAccess.Write, ["config", "core.worktree", location.WorkTree], cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// An empty list returns before git runs. Paths go in as NUL-separated literal pathspecs on
    /// stdin, so spaces or glob characters survive. -A also stages deletions, and the baseline
    /// index receives the result.
    /// </summary>
    public async Task AddToSnapshotBaselineAsync(
        SnapshotRepoLocation location, IReadOnlyList<string> relativePaths, SnapshotWorkload workload, CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        if (relativePaths.Count == 0)
        {
            return;
        }
        ThrowIfAddFailed(await RunSnapshotAsync(
            location,
            SnapshotAccess.Write,
            ["add", "-A", "--pathspec-from-file=-", "--pathspec-file-nul", "--"],
            cancellationToken,
            stdin: NulList(relativePaths.Select(LiteralPathspec)),
            indexFile: location.BaselineIndexFile,
            timeout: SnapshotTimeout(workload)).ConfigureAwait(false));
    }

    /// <summary>A path given to git as itself, never read as a glob.</summary>
    private static string LiteralPathspec(string relativePath) => ":(literal)" + relativePath.Replace('\\', '/');

    public async Task<string> CommitSnapshotBaselineAsync(
        SnapshotRepoLocation location, string message, DateTimeOffset committedAt, CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        // The zzz specifier writes the offset as ±hh:mm, and the invariant culture keeps digits
        // and separators fixed whatever the machine's locale.
        string date = committedAt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        // The commit reads the baseline index. --allow-empty still yields a commit when nothing
        // was added, and --no-verify skips hooks.
        var commit = await RunGitBinaryAsync(
            location.WorkTree,
            [.. SnapshotPrefix(location, SnapshotAccess.Write), "commit", "-q", "--allow-empty", "--no-verify", "-m", message],
            timeout: CommitTimeout,
            configure: env =>
            {
                // The shared environment is applied first, then both dates are set from
                // committedAt instead of the clock.
                SnapshotEnvironment(location, location.BaselineIndexFile)(env);
                env["GIT_AUTHOR_DATE"] = date;
                env["GIT_COMMITTER_DATE"] = date;
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        ThrowIfFailed("git commit", commit);
        // HEAD is read after the commit so the new commit's full id can be returned.
        var head = await RunSnapshotAsync(location, SnapshotAccess.Read, ["rev-parse", "--verify", "HEAD"], cancellationToken)
            .ConfigureAwait(false);
        ThrowIfFailed("git rev-parse", head);
        return Encoding.UTF8.GetString(head.StdOut).Trim();
    }

    public async Task<IReadOnlyList<SnapshotTreeEntry>?> ListSnapshotTreeAsync(
        SnapshotRepoLocation location, string commit, CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        // A commit that fails IsFullSha returns null without running git.
        if (!IsFullSha(commit))
        {
            return null;
        }
        // -r recurses, -t also lists the tree entries themselves, -l adds blob sizes, and -z
        // separates records with NUL for SnapshotTreeParser.
        var result = await RunSnapshotAsync(
            location, SnapshotAccess.Read, ["ls-tree", "-r", "-t", "-l", "-z", commit], cancellationToken).ConfigureAwait(false);
        // A commit the repository does not hold is skipped, not an error.
        if (result.ExitCode != 0)
        {
            return null;
        }
        return SnapshotTreeParser.Parse(result.StdOut);
    }

    public async Task StageSnapshotScratchAsync(
        SnapshotRepoLocation location,
        string scratchIndexPath,
        string baselineCommit,
        IReadOnlyList<string> removedPaths,
        IReadOnlyList<string> presentPaths,
        SnapshotWorkload workload,
        CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        // A single timeout is computed from the workload and applied to each of the up to three
        // git runs.
        TimeSpan timeout = SnapshotTimeout(workload);
        // read-tree resets the scratch index to the baseline commit first, so removals and
        // additions always start from the baseline, not from a previous scratch state.
        ThrowIfFailed("git read-tree", await RunSnapshotAsync(
            location, SnapshotAccess.Write, ["read-tree", baselineCommit], cancellationToken,
            indexFile: scratchIndexPath, timeout: timeout).ConfigureAwait(false));
        if (removedPaths.Count > 0)
        {
            // --ignore-unmatch keeps a path that is missing from the baseline from causing an
            // error, and -r lets a directory path remove everything beneath it.
            ThrowIfFailed("git rm --cached", await RunSnapshotAsync(
                location,
                SnapshotAccess.Write,
                ["rm", "--cached", "-r", "-q", "--ignore-unmatch", "--pathspec-from-file=-", "--pathspec-file-nul", "--"],
                cancellationToken,
                stdin: NulList(removedPaths.Select(LiteralPathspec)),
                indexFile: scratchIndexPath,
                timeout: timeout).ConfigureAwait(false));
        }
        if (presentPaths.Count > 0)
        {
            // Additions run last, so a path that appears in both lists ends up staged from the
            // work tree.
            ThrowIfAddFailed(await RunSnapshotAsync(
                location,
                SnapshotAccess.Write,
                ["add", "-A", "--pathspec-from-file=-", "--pathspec-file-nul", "--"],
                cancellationToken,
                stdin: NulList(presentPaths.Select(LiteralPathspec)),
                indexFile: scratchIndexPath,
                timeout: timeout).ConfigureAwait(false));
        }
    }

    public async Task<SnapshotDiff> DiffSnapshotScratchAsync(
        SnapshotRepoLocation location, string scratchIndexPath, string baselineCommit, CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        // The scratch index is compared with the baseline commit. -M turns deletion-plus-addition
        // pairs into renames, and --no-abbrev gives full object ids that ReadSnapshotBlobAsync
        // accepts.
        var result = await RunSnapshotAsync(
            location,
            SnapshotAccess.Read,
            ["diff", "--cached", "--raw", "-z", "--no-abbrev", "-M", "--no-ext-diff", "--no-textconv", baselineCommit, "--"],
            cancellationToken,
            indexFile: scratchIndexPath,
            timeout: LongOpTimeout).ConfigureAwait(false);
        ThrowIfFailed("git diff --cached", result);
        // Git warns when there were too many files for inexact rename detection.
        bool limited = result.StdErr.Contains("rename detection was skipped", StringComparison.OrdinalIgnoreCase)
            || result.StdErr.Contains("diff.renameLimit", StringComparison.OrdinalIgnoreCase);
        // Limited tells the caller that rename pairing may be incomplete, even though the raw
        // records were still parsed.
        return new SnapshotDiff(RawDiffParser.Parse(result.StdOut), limited);
    }

    public async Task<string> GetSnapshotPatchAsync(
        SnapshotRepoLocation location,
        string scratchIndexPath,
        string baselineCommit,
        IReadOnlyList<string> relativePaths,
        CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        // An empty path list leaves nothing after "--", so the patch covers every staged
        // difference.
        var result = await RunSnapshotAsync(
            location,
            SnapshotAccess.Read,
            ["diff", "--cached", "-M", "--no-color", "--no-ext-diff", "--no-textconv", baselineCommit, "--",
                .. relativePaths.Select(LiteralPathspec)],
            cancellationToken,
            indexFile: scratchIndexPath,
            timeout: LongOpTimeout).ConfigureAwait(false);
        ThrowIfFailed("git diff --cached", result);
        return Encoding.UTF8.GetString(result.StdOut);
    }

    /// <summary>
    /// The size is read first so that a blob over maxBytes is refused before its content is loaded.
    /// </summary>
    public async Task<byte[]> ReadSnapshotBlobAsync(
        SnapshotRepoLocation location, string objectId, long maxBytes, CancellationToken cancellationToken = default)
    {
        SnapshotRepoLocation.Validate(location);
        if (!IsFullSha(objectId))
        {
            throw new ArgumentException("A blob is named by its full object id.", nameof(objectId));
        }
        var size = await RunSnapshotAsync(location, SnapshotAccess.Read, ["cat-file", "-s", objectId], cancellationToken)
            .ConfigureAwait(false);
        ThrowIfFailed("git cat-file -s", size);
        // long.Parse throws if git prints anything other than a plain integer.
        long bytes = long.Parse(Encoding.UTF8.GetString(size.StdOut).Trim(), CultureInfo.InvariantCulture);
        if (bytes > maxBytes)
        {
            throw new InvalidOperationException($"The snapshot blob is {bytes} bytes, over the {maxBytes}-byte limit.");
        }
        var blob = await RunSnapshotAsync(location, SnapshotAccess.Read, ["cat-file", "blob", objectId], cancellationToken)
            .ConfigureAwait(false);
        ThrowIfFailed("git cat-file blob", blob);
        return blob.StdOut;
    }
}
