using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

public partial class CliGitEngine : IGitEngine, IGitRepositoryProbe, IGitWorkingCopy, IGitDiffs, IGitBranches,
    IGitWorktrees, IGitRemotes, IGitIntegration, IGitConflicts, IGitHistory, IGitStash, IGitTags, IGitConfig,
    IGitSubmodules, IGitLfs, IGitBisect, IGitSnapshot
{
    /// <summary>
    /// Reads a failed clone's stderr for the phrases git and the common hosts
    /// print when credentials are missing or rejected, and when access is
    /// refused. Returns null when the failure is not about authentication.
    /// </summary>
    internal static GitAuthFailure? ClassifyCloneAuthFailure(string stderr)
    {
        // An empty or null stderr carries no phrase to match, so it can never be classified as an
        // authentication failure.
        if (string.IsNullOrEmpty(stderr))
        {
            return null;
        }
        // Missing or rejected credentials are checked before access denials. When stderr holds
        // phrases from both lists, the result is AuthenticationRequired.
        if (Has("could not read Username") ||
            Has("could not read Password") ||
            Has("terminal prompts disabled") ||
            Has("Authentication failed") ||
            Has("returned error: 401") ||
            Has("Permission denied (publickey") ||
            Has("Invalid username or password"))
        {
            return GitAuthFailure.SignIn;
        }
        // A 403 or "Repository not found" means the host answered but refused access. Hosts also
        // print "Repository not found" for private repositories the credentials cannot see.
        if (Has("returned error: 403") ||
            Has("Repository not found") ||
            Has("HTTP Basic: Access denied"))
        {
            return GitAuthFailure.Denied;
        }
        return null;

        // Matching ignores case, so differences in how hosts capitalise these phrases do not
        // change the result.
        bool Has(string phrase) => stderr.Contains(phrase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Write `url` to remote `remoteName` via `git remote set-url`.
    /// `remoteName` must be non-empty; `url` must be non-empty.
    /// Throws when git exits non-zero.
    /// </summary>
    public async Task SetRemoteUrlAsync(
        string repoPath,
        string remoteName,
        string url,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(remoteName))
        {
            throw new ArgumentException("Remote name must not be empty.", nameof(remoteName));
        }
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("Url must not be empty.", nameof(url));
        }

        // The arguments are passed as a list, so a url containing spaces or shell metacharacters
        // stays a single argument.
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath,
            ["remote", "set-url", remoteName, url],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git remote set-url failed: {result.StdErr.Trim()}");
        }
    }

    public async Task SetConfigAsync(
        string repoPath,
        string key,
        string value,
        CancellationToken cancellationToken = default)
    {
        // Only the key is checked. An empty value is passed through and written as an empty
        // string.
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Config key must not be empty.", nameof(key));
        }

        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath,
            ["config", key, value],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git config {key} failed: {result.StdErr.Trim()}");
        }
    }

    /// <summary>
    /// Read a config value. `repoPath = null` reads the global scope
    /// (`--global`); otherwise reads the local repo config (`--local`) at
    /// `repoPath`. Returns null when the key is unset — git exits 1 in that case
    /// and we treat it as a not-an-error sentinel rather than an exception.
    /// </summary>
    public async Task<string?> GetConfigAsync(
        string? repoPath,
        string key,
        CancellationToken cancellationToken = default)
    {
        // A blank key yields null, the same answer as an unset key, instead of throwing as the
        // setters do.
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        string scope = repoPath is null ? "--global" : "--local";
        // Global config lookups don't need a repo — anchor the cwd at temp so
        // we don't accidentally pull a repo-local override when we asked for
        // global. For --local we still anchor at repoPath, since `--local`
        // outside a repo errors out.
        string cwd = repoPath ?? Path.GetTempPath();
        ProcessOutput result = await RunGitWithArgsListAsync(
            cwd,
            ["config", scope, key],
            cancellationToken).ConfigureAwait(false);

        // git config exits 1 when the key is absent — that's the documented
        // "no value" exit code, not a failure.
        if (result.ExitCode != 0)
        {
            return null;
        }
        string value = result.StdOut.Trim();
        // A key that is set to an empty string is also reported as null, so callers cannot tell it
        // apart from an unset key.
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Write a globally-scoped config value (`--global`). A null or blank
    /// value unsets the key instead.
    /// </summary>
    public async Task SetGlobalConfigAsync(
        string key,
        string? value,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Config key must not be empty.", nameof(key));
        }

        // Global config lookups don't need a repo — anchor the cwd at temp so
        // we don't accidentally pull a repo-local override.
        string cwd = System.IO.Path.GetTempPath();
        // A null or blank value means "remove the key" rather than "store an empty string".
        if (string.IsNullOrWhiteSpace(value))
        {
            ProcessOutput unset = await RunGitWithArgsListAsync(
                cwd,
                ["config", "--global", "--unset", key],
                cancellationToken).ConfigureAwait(false);
            // `--unset` exits 5 exactly when the key had no value — fine.
            // But `--unset` refuses a multi-valued key with the same exit
            // code, and that refusal must surface.
            if (unset.ExitCode != 0 && !IsAbsentKeyUnset(unset))
            {
                throw new InvalidOperationException(
                    $"git config --global --unset {key} failed: {UnsetFailure(key, unset)}");
            }
            return;
        }

        ProcessOutput set = await RunGitWithArgsListAsync(
            cwd,
            ["config", "--global", key, value],
            cancellationToken).ConfigureAwait(false);
        if (set.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"git config --global {key} failed: {set.StdErr.Trim()}");
        }
    }

    /// <summary>
    /// Git's exit 5 names a missing key and a multi-valued one alike. A key
    /// with no value is an intent already satisfied; a key with several
    /// values is one git refused to guess about.
    /// </summary>
    private static bool IsAbsentKeyUnset(ProcessOutput unset) =>
        unset.ExitCode == 5 &&
        !unset.StdErr.Contains("has multiple values", StringComparison.Ordinal);

    /// <summary>
    /// Exit 5 reaching this point can only be the multi-valued case, because the absent-key case
    /// was filtered out earlier. That case gets a message the user can act on instead of git's raw
    /// stderr.
    /// </summary>
    private static string UnsetFailure(string key, ProcessOutput unset) =>
        unset.ExitCode == 5
            ? $"{key} has more than one value; edit them in Git."
            : unset.StdErr.Trim();

    public async Task<bool> IsWorkingTreeCleanAsync(
        string worktreePath,
        CancellationToken cancellationToken = default)
    {
        return (await GetStatusAsync(worktreePath, cancellationToken).ConfigureAwait(false)).Count == 0;
    }

    /// <summary>
    /// A working tree is linked when its git dir differs from the common dir
    /// and sits inside it, as a worktree's `.git/worktrees/&lt;name&gt;` does.
    /// In the main checkout the two are the same directory.
    /// </summary>
    private static bool IsLinkedWorktree(string gitDir, string commonDir)
    {
        // Windows and macOS file systems are usually case-insensitive, so there ".GIT" and ".git"
        // name the same directory.
        StringComparison comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        string common = Path.TrimEndingDirectorySeparator(commonDir);
        // For example, gitDir "/r/.git/worktrees/feat" against commonDir "/r/.git" differs from it
        // and starts with it, so it is linked. "/r/.git" against "/r/.git" is the main checkout.
        return !string.Equals(Path.TrimEndingDirectorySeparator(gitDir), common, comparison)
            && Path.TrimEndingDirectorySeparator(gitDir).StartsWith(common, comparison);
    }

    /// <summary>
    /// `git log --follow --name-status -z --format=%H\x1f%h\x1f%cI\x1f%an\x1f%s
    /// -- path`. A repository with no commits yet has an empty history rather
    /// than a failure.
    /// </summary>
    public async Task<IReadOnlyList<FileHistoryEntry>> GetFileHistoryAsync(
        string worktreePath,
        string relativePath,
        int limit,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ArgumentException("File path required.", nameof(relativePath));
        }

        // -z makes records NUL-terminated, so paths with newlines or odd bytes survive. For that
        // reason the output is read as bytes rather than text.
        var args = new List<string>
        {
            "log",
            "--follow",
            "--name-status",
            "-z",
            $"-n{Math.Max(1, limit)}",
            "--format=%H\u001F%h\u001F%cI\u001F%an\u001F%s",
            "--",
            relativePath,
        };
        (int exitCode, byte[] stdout, string stderr) = await RunGitBinaryAsync(
            worktreePath,
            args,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
        {
            // An unborn branch makes git log fail. That case is mapped to an empty history, while
            // every other failure is thrown.
            if (stderr.Contains("does not have any commits yet", StringComparison.OrdinalIgnoreCase))
            {
                return Array.Empty<FileHistoryEntry>();
            }
            throw ReadFailure("git log", worktreePath, new ProcessOutput(exitCode, string.Empty, stderr));
        }
        return FileHistoryParser.Parse(stdout);
    }

    /// <summary>
    /// Pin git's lazy fetch off. Without it a commit object that is missing
    /// locally makes these plumbing commands reach back to the remote, so a
    /// lookup would turn into a network round trip.
    /// </summary>
    private static void NoLazyFetch(IDictionary<string, string> environment) =>
        environment[NoLazyFetchVariable] = "1";

    public async Task<GitDiscoveryProbe?> ProbeDiscoveryAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // The gate's job is to keep a failure from masquerading as
        // not-a-repository, so it does not trust the caller to have checked
        // anything.
        if (!Directory.Exists(path))
        {
            // A missing folder is answered before git runs. Running git with a nonexistent working
            // directory would fail in a way that is not a "not a repository" message.
            return null;
        }

        // One process answers every question. Git prints booleans as 1/0,
        // followed by the symbolic ref, the git dir and the common dir.
        ProcessOutput result = await RunGitWithArgsListAsync(path, DiscoveryProbeArgs, cancellationToken)
            .ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // Only a folder with no repository behind it gets the benign answer.
            // Other failures exit 128 as well, and reporting them as "no
            // repository" is the defect the probe exists to prevent.
            if (GitFailureClassifier.Classify(result.StdErr) == GitFailureKind.NotARepository)
            {
                return null;
            }
            throw ReadFailure("git rev-parse", path, result);
        }
        string[] fields = result.StdOut.Split('\n');
        // Six lines are the minimum the probe needs. Fewer means the output is not what
        // DiscoveryProbeArgs asks for, and guessing would misreport the folder.
        if (fields.Length < 6)
        {
            throw new InvalidOperationException(
                "git rev-parse gave an unexpected answer while inspecting a folder.");
        }
        bool isRepository = IsTrueValue(fields[0]);
        bool isBare = IsTrueValue(fields[1]);
        bool isShallow = IsTrueValue(fields[2]);
        string symbolicRef = fields[3]; // Not trimmed: a branch name's edges are data.
        // Git may print these directories relative to the probed folder, so they are resolved
        // against `path`.
        string gitDir = NormalizePath(fields[4].Trim(), path);
        string commonDir = NormalizePath(fields[5].Trim(), path);
        return new GitDiscoveryProbe(
            isRepository,
            isBare,
            isShallow,
            symbolicRef,
            gitDir,
            commonDir,
            // A bare repository is never reported as a linked worktree.
            !isBare && IsLinkedWorktree(gitDir, commonDir),
            IsUnderSubmoduleModules(gitDir));
    }

    /// <summary>
    /// One `status` answers which branch is checked out, whether HEAD
    /// resolves and how many entries are uncommitted. An unborn branch comes
    /// back as `(initial)` and a detached HEAD as `(detached)`; both map to
    /// null.
    /// </summary>
    public async Task<GitCheckoutState?> ReadCheckoutStateAsync(
        string checkoutPath,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(checkoutPath))
        {
            // A missing checkout folder has to surface rather than become a
            // state that renders as normal.
            throw new DirectoryNotFoundException("The checkout's folder does not exist.");
        }
        (int exitCode, byte[] stdout, string stderr) = await RunGitBinaryAsync(
            checkoutPath,
            CheckoutStateArgs,
            timeout: CheckoutStateTimeout,
            configure: NoLazyFetch,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
        {
            throw ReadFailure("git status", checkoutPath, new ProcessOutput(exitCode, string.Empty, stderr));
        }
        string text = System.Text.Encoding.UTF8.GetString(stdout);
        string? head = null;
        string? branch = null;
        // Status records are split on NUL. Only "# branch." header lines are read here, and the
        // parser counts the entries separately.
        foreach (string record in text.Split('\0'))
        {
            if (!record.StartsWith("# branch.", StringComparison.Ordinal))
            {
                continue;
            }
            if (record.StartsWith("# branch.oid ", StringComparison.Ordinal))
            {
                string value = record["# branch.oid ".Length..];
                // "(initial)" means no commit exists yet, so HEAD is stored as null and the state
                // reads as unborn.
                head = value == "(initial)" ? null : value;
            }
            else if (record.StartsWith("# branch.head ", StringComparison.Ordinal))
            {
                string value = record["# branch.head ".Length..];
                branch = value == "(detached)" ? null : value;
            }
        }
        var entries = StatusPorcelainV2Parser.Parse(text);
        // The entry count includes every record the parser returns, so tracked changes and
        // untracked files both count as uncommitted.
        return new GitCheckoutState(Sha.FromNullable(head), branch, entries.Count);
    }

    /// <summary>
    /// How large a checkout is, separating what is there from what is
    /// reachable.
    /// </summary>
    /// <remarks>
    /// The working-tree count comes from `ls-files`, the files that are
    /// actually tracked in the checkout.
    /// 
    /// The reachable total is the tree size from `ls-tree -l`, with a
    /// different listing on a partial clone.
    /// </remarks>
    public async Task<GitCheckoutSize?> ReadCheckoutSizeAsync(
        string checkoutPath,
        CancellationToken cancellationToken = default)
    {
        // The working tree can be absent with the clone still recorded, and
        // "zero files" would be a count where the truth is that there is
        // nothing to count.
        if (!Directory.Exists(checkoutPath))
        {
            throw new DirectoryNotFoundException("The checkout's folder does not exist.");
        }
        (int fileExit, byte[] fileOutput, string fileErr) = await RunGitBinaryAsync(
            checkoutPath,
            CheckoutFileCountArgs,
            timeout: CheckoutStateTimeout,
            configure: NoLazyFetch,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (fileExit != 0)
        {
            throw ReadFailure(
                "git ls-files",
                checkoutPath,
                new ProcessOutput(fileExit, string.Empty, fileErr));
        }
        // Empty records between NULs are not counted, so a trailing terminator does not add a
        // phantom file.
        int fileCount = CountRecords(fileOutput);

        // The partial-clone check must come before the tree listing, because the argument set
        // depends on it. Both runs pin lazy fetch off, so a missing blob never triggers a
        // download.
        bool partial = await IsPartialCloneAsync(checkoutPath, cancellationToken).ConfigureAwait(false);
        (int treeExit, byte[] treeOutput, string treeErr) = await RunGitBinaryAsync(
            checkoutPath,
            partial ? CheckoutTreeListArgs : CheckoutTreeSizeArgs,
            timeout: CheckoutStateTimeout,
            configure: NoLazyFetch,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (treeExit != 0)
        {
            // Unborn: a freshly-initialised checkout has no committed tree,
            // and that is genuinely nothing to count rather than an error.
            if (await IsUnbornAsync(checkoutPath, cancellationToken).ConfigureAwait(false))
            {
                // The tracked-file count is kept even on an unborn branch, because staged files
                // are listed by ls-files before any commit exists.
                return new GitCheckoutSize(fileCount, 0, 0);
            }
            throw ReadFailure(
                "git ls-tree",
                checkoutPath,
                new ProcessOutput(treeExit, string.Empty, treeErr));
        }
        var (bytes, unknown) = SumTreeSizes(treeOutput);
        return new GitCheckoutSize(fileCount, bytes, unknown);
    }

    /// <summary>
    /// Whether any promisor remote is configured, which is what turns a
    /// missing blob from corruption into a fetch-on-demand.
    /// </summary>
    private async Task<bool> IsPartialCloneAsync(string checkoutPath, CancellationToken cancellationToken)
    {
        // `git config --get-regexp` exits 1 when nothing matches, which is the
        // documented "no partial clone" answer rather than a failure.
        (int exitCode, byte[] stdout, string stderr) = await RunGitBinaryAsync(
            checkoutPath,
            PartialCloneProbeArgs,
            timeout: CheckoutStateTimeout,
            configure: NoLazyFetch,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Exit 1 from --get-regexp means no key matched, so it is not a failure.
        if (exitCode == 1)
        {
            return false;
        }
        if (exitCode != 0)
        {
            throw ReadFailure(
                "git config",
                checkoutPath,
                new ProcessOutput(exitCode, string.Empty, stderr));
        }
        string text = System.Text.Encoding.UTF8.GetString(stdout);
        // A value of false, no, off or 0 opts that remote out; any other
        // value, or none at all, marks a promisor.
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = line.IndexOf(' ');
            // A line with no space is a key printed without a value. Git treats a valueless
            // boolean as true. For example, "remote.origin.promisor" alone counts as a promisor,
            // while "remote.origin.promisor false" does not.
            string value = separator < 0 ? "true" : line[(separator + 1)..].Trim();
            bool off = value is "false" or "no" or "off" or "0";
            if (!off)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether HEAD resolves to no commit.</summary>
    private async Task<bool> IsUnbornAsync(string checkoutPath, CancellationToken cancellationToken)
    {
        GitCheckoutState? state = await ReadCheckoutStateAsync(checkoutPath, cancellationToken).ConfigureAwait(false);
        // ReadCheckoutStateAsync either returns a state or throws, so the null-forgiving operator
        // cannot hide a null here.
        return state!.IsUnborn;
    }

    private static int CountRecords(byte[] nulSeparated)
    {
        int count = 0;
        int start = 0;
        // Example: the bytes "a\0b\0\0" give two records. A final record with no terminating NUL
        // is not counted.
        for (int i = 0; i < nulSeparated.Length; i++)
        {
            if (nulSeparated[i] != 0)
            {
                continue;
            }
            if (i > start)
            {
                count++;
            }
            start = i + 1;
        }
        return count;
    }

    /// <summary>
    /// Sums the `-z -l` rows of an `ls-tree` listing.
    /// </summary>
    /// <remarks>
    /// Every row has the same shape — `mode SP type SP object SP size TAB
    /// name`. Only blob rows are summed; a blob row whose size cannot be
    /// read is counted as unknown instead of zeroing out the sum.
    /// </remarks>
    private static (long Bytes, int Unknown) SumTreeSizes(byte[] output)
    {
        long bytes = 0;
        int unknown = 0;
        string text = System.Text.Encoding.UTF8.GetString(output);
        foreach (string record in text.Split('\0'))
        {
            // Records with no tab, or with a tab in first position, have no metadata columns and
            // are skipped. This also covers the empty record after the last NUL.
            int tab = record.IndexOf('\t');
            if (tab <= 0)
            {
                continue;
            }
            // ls-tree -l pads the size column with spaces. Removing empty entries keeps "100644
            // blob abc    1234" at four columns.
            string[] columns = record[..tab].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Trees and submodule commits appear as "tree" and "commit" rows with size "-". They
            // are skipped so they neither add bytes nor count as unknown.
            if (columns.Length < 3 || columns[1] != "blob")
            {
                continue;
            }
            // NumberStyles.None accepts digits only, with no sign, whitespace or separators. A
            // blob printed with "-" becomes unknown and leaves the byte sum unchanged.
            if (columns.Length == 4 &&
                long.TryParse(
                    columns[3],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long size))
            {
                bytes += size;
            }
            else
            {
                unknown++;
            }
        }
        return (bytes, unknown);
    }

    /// <summary>
    /// Whether `gitDir` sits under a `modules/` directory whose parent is
    /// itself a git directory — the shape a submodule's git dir takes under
    /// `.git/modules/&lt;name&gt;`. The parent is confirmed to be a git
    /// directory so that any folder merely named `modules` does not pass.
    /// </summary>
    private static bool IsUnderSubmoduleModules(string gitDir)
    {
        // The walk starts at gitDir's parent. For "/r/.git/modules/lib" the first step is
        // "/r/.git/modules", whose parent "/r/.git" must hold HEAD and objects for the check to
        // pass.
        string? current = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(gitDir));
        while (!string.IsNullOrEmpty(current))
        {
            string? parent = Path.GetDirectoryName(current);
            // The name comparison is ordinal even on case-insensitive file systems, so a directory
            // spelled "Modules" does not match.
            if (string.Equals(Path.GetFileName(current), "modules", StringComparison.Ordinal) &&
                !string.IsNullOrEmpty(parent) &&
                LooksLikeGitDir(parent))
            {
                return true;
            }
            current = parent;
        }
        return false;
    }

    private static bool LooksLikeGitDir(string directory) =>
        File.Exists(Path.Combine(directory, "HEAD")) &&
        Directory.Exists(Path.Combine(directory, "objects"));

    /// <summary>
    /// Commits reachable from `<paramref name="includeRef"/>` (or from every
    /// ref when it is blank), with each commit's parent hashes and
    /// ref-decoration list — the inputs needed to lay out a real DAG.
    /// 
    /// Output format is `%H%x09%h%x09%P%x09%D%x09%s%x09%cI%x09%an` (SHA,
    /// short SHA, space-separated parents, comma-separated decorations,
    /// subject, ISO 8601 committer date, author name). `--decorate=full`
    /// produces fully-qualified ref names. A failed read returns an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<ReflogEntry>> GetCommitsWithGraphAsync(
        string worktreePath,
        string? includeRef,
        int skip,
        int limit,
        CancellationToken cancellationToken = default)
    {
        var args = new List<string>
        {
            "log",
            "--decorate=full",
            "--date-order",
            $"--skip={Math.Max(0, skip)}",
            $"-n{Math.Max(1, limit)}",
            "--format=%H%x09%h%x09%P%x09%D%x09%s%x09%cI%x09%an",
        };
        // `--all` is the seed for "show me what is in this repository"; a
        // named ref narrows the history to that ref's ancestry.
        if (string.IsNullOrWhiteSpace(includeRef))
        {
            // Without a ref, --all walks every ref, including remote-tracking branches and tags.
            args.Add("--all");
        }
        else
        {
            // The ref is added as a plain argument after the options. Passing no "--" separator
            // means git reads it as a revision.
            args.Add(includeRef);
        }
        var result = await RunGitWithArgsListAsync(worktreePath, args, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // Any failure, including an unknown ref or an unborn branch, comes back as an empty
            // list. Callers cannot tell it apart from a repository with no matching commits.
            return Array.Empty<ReflogEntry>();
        }
        return ReflogParser.ParseLog(result.StdOut);
    }

    public async Task<WorktreeHealth?> GetWorktreeHealthAsync(
        string worktreePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(worktreePath) || !Directory.Exists(worktreePath))
        {
            return null;
        }
        // `-uall` forces untracked files all the way down — the default
        // collapses a brand-new directory to a single `?` entry, which
        // would mask "3 new files in src/foo/" as "1 new directory."
        var result = await RunGitWithArgsListAsync(
            worktreePath,
            ["status", "--porcelain=v2", "--branch", "-uall"],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return null;
        }
        return HealthPorcelainV2Parser.Parse(result.StdOut);
    }

    /// <summary>
    /// Author-filtered commit timestamps (author date) over the repo's full
    /// history. `since` is passed to git's own `--since=` filter so the
    /// caller doesn't ship every commit back over the wire.
    /// </summary>
    public async Task<IReadOnlyList<DateTimeOffset>> GetCommitTimestampsAsync(
        string repoPath,
        string? authorEmail,
        DateTimeOffset since,
        CancellationToken cancellationToken = default)
    {
        var args = new List<string> { "log", "--all" };
        if (!string.IsNullOrWhiteSpace(authorEmail))
        {
            args.Add("--author=" + authorEmail);
        }
        // The "zzz" specifier writes the offset as "+hh:mm", so git receives an unambiguous
        // instant whatever the local culture is.
        args.Add("--since=" + since.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
        args.Add("--pretty=%aI");

        // This run gets its own 30-second limit, because --all over a long history can take longer
        // than a default lookup.
        var result = await RunGitWithArgsListAsync(repoPath, args, cancellationToken, TimeSpan.FromSeconds(30))
            .ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return Array.Empty<DateTimeOffset>();
        }

        var lines = result.StdOut.Split('\n', StringSplitOptions.None);
        var timestamps = new List<DateTimeOffset>(lines.Length);
        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();
            if (trimmed.Length == 0) continue;
            // Lines that do not parse are dropped rather than failing the whole read.
            if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed))
            {
                timestamps.Add(parsed);
            }
        }
        return timestamps;
    }

    /// <summary>
    /// Configuration pinned onto an isolated push: no hooks, no `ext::` or
    /// `fd::` transports and no filesystem monitor.
    /// </summary>
    private static string[] IsolatedPins =>
    [
        "-c", $"core.hooksPath={SnapshotNoHooksPath}",
        "-c", "protocol.ext.allow=never",
        "-c", "protocol.fd.allow=never",
        "-c", "core.fsmonitor=false",
    ];

    internal static string ObjectsDirectoryOf(string repositoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        // Resolving to an absolute path first lets a relative "gitdir:" or "commondir" resolve
        // against a fixed base.
        string absolute = Path.GetFullPath(repositoryPath);
        string marker = Path.Combine(absolute, ".git");
        string gitDir;
        if (Directory.Exists(marker))
        {
            gitDir = marker;
        }
        else if (File.Exists(marker))
        {
            string? body = File.ReadAllText(marker).Trim();
            if (!body.StartsWith("gitdir:", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The repository's .git file names no git directory.");
            }
            // The cut at 7 removes "gitdir:". A relative target is resolved against the worktree
            // folder, where the .git file lives.
            gitDir = Path.GetFullPath(body[7..].Trim(), absolute);
        }
        else if (File.Exists(Path.Combine(absolute, "HEAD")) &&
            Directory.Exists(Path.Combine(absolute, "objects")))
        {
            // A folder with HEAD and objects but no .git is read as a bare repository and used as
            // its own git dir.
            gitDir = absolute;
        }
        else
        {
            throw new InvalidOperationException(
                "The repository to push from is not a git repository.");
        }
        // A linked worktree's private git dir points at the shared store
        // through `commondir`; the objects live there.
        string commonFile = Path.Combine(gitDir, "commondir");
        if (File.Exists(commonFile))
        {
            // commondir is resolved relative to the private git dir, so the .git file must be
            // followed first. For example, "../.." from "/r/.git/worktrees/x" leads to "/r/.git".
            gitDir = Path.GetFullPath(File.ReadAllText(commonFile).Trim(), gitDir);
        }
        string objects = Path.Combine(gitDir, "objects");
        if (!Directory.Exists(objects))
        {
            throw new InvalidOperationException(
                "The repository to push from has no object store.");
        }
        return objects;
    }

    /// <summary>
    /// Accepts only a full lowercase 40-hex SHA-1 or 64-hex SHA-256 object
    /// identifier; abbreviations are rejected.
    /// </summary>
    internal static bool IsFullSha(string? sha)
        => sha is not null && FullShaPattern().IsMatch(sha);

    internal static bool IsBranchRef(string? reference)
    {
        // The regex requires every path component to start with a letter or digit. It cannot rule
        // out ".." inside a component or a ".lock" suffix, so those two are rejected separately.
        return reference is not null && BranchRefPattern().IsMatch(reference)
            && !reference.Contains("..", StringComparison.Ordinal)
            && !reference.EndsWith(".lock", StringComparison.Ordinal);
    }

    /// <summary>
    /// Rejects empty URLs, URLs that would read as an option (leading `-`),
    /// URLs holding whitespace or control characters, and the `ext::` and
    /// `fd::` transports.
    /// </summary>
    internal static bool IsPushUrl(string? url)
    {
        // A URL starting with '-' would be parsed by git as an option.
        if (string.IsNullOrEmpty(url) || url[0] is '-')
        {
            return false;
        }
        // The transport prefixes are compared ignoring case, so "EXT::" is rejected as well.
        return !url.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))
            && !url.StartsWith("ext::", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("fd::", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Best-effort removal of the isolated bare store. Read-only attributes
    /// git sets on its objects are cleared first; I/O and access failures are
    /// swallowed.
    /// </summary>
    private static void DeleteIsolatedRepository(string bare)
    {
        try
        {
            if (!Directory.Exists(bare))
            {
                return;
            }
            // Windows refuses to delete read-only files, and git marks object files read-only.
            // Attributes must therefore be cleared before the recursive delete.
            foreach (string file in Directory.EnumerateFiles(bare, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(bare, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// \z anchors at the true end of the string. Unlike $, it does not accept a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A(?:[0-9a-f]{40}|[0-9a-f]{64})\z", RegexOptions.CultureInvariant)]
    private static partial Regex FullShaPattern();

    [GeneratedRegex(@"\Arefs/heads/[A-Za-z0-9][A-Za-z0-9._-]*(?:/[A-Za-z0-9][A-Za-z0-9._-]*)*\z", RegexOptions.CultureInvariant)]
    private static partial Regex BranchRefPattern();

    public async Task<bool> IsLfsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Only a definite answer is cached, so a failed launch is retried on the next call.
        if (_lfsAvailable is bool cached)
        {
            return cached;
        }
        ProcessOutput result = await RunGitWithArgsListAsync(
            Path.GetTempPath(),
            ["lfs", "version"],
            cancellationToken).ConfigureAwait(false);
        // A negative exit code means git never gave an answer, so it is not
        // remembered.
        if (result.ExitCode >= 0)
        {
            _lfsAvailable = result.ExitCode == 0;
        }
        return result.ExitCode == 0;
    }

    public async Task<IReadOnlyList<string>> GetLfsTrackedPatternsAsync(
        string repoPath,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(repoPath))
        {
            return Array.Empty<string>();
        }
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath,
            ["lfs", "track"],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return Array.Empty<string>();
        }
        return LfsTrackParser.Parse(result.StdOut);
    }

    public async Task TrackLfsPatternAsync(
        string worktreePath,
        string pattern,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            throw new ArgumentException("LFS pattern must not be empty.", nameof(pattern));
        }
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            ["lfs", "track", pattern],
            cancellationToken,
            LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git lfs track failed: {result.StdErr.Trim()}");
        }
    }

    public async Task<IReadOnlyList<LfsTrackedFile>> ListLfsFilesAsync(
        string worktreePath,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(worktreePath))
        {
            return Array.Empty<LfsTrackedFile>();
        }
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            ["lfs", "ls-files"],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return Array.Empty<LfsTrackedFile>();
        }
        return LfsLsFilesParser.Parse(result.StdOut);
    }

    /// <summary>
    /// Reverse-applies a patch to the working tree, discarding that hunk.
    /// </summary>
    public async Task DiscardHunkAsync(
        string worktreePath,
        string patchContent,
        CancellationToken cancellationToken = default)
    {
        // --recount lets git recompute the hunk line counts, so a patch whose header counts no
        // longer match its body still applies.
        ProcessOutput result = await RunGitWithStdinAsync(
            worktreePath,
            ["apply", "--reverse", "--recount"],
            patchContent,
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git apply --reverse failed: {result.StdErr.Trim()}");
        }
    }

    public async Task InitRepositoryAsync(
        string path,
        string? defaultBranch = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path must not be empty.", nameof(path));
        }
        // The folder is created first because git runs with `path` as its working directory, and a
        // missing folder would fail before init.
        Directory.CreateDirectory(path);
        var args = new List<string> { "init" };
        if (!string.IsNullOrWhiteSpace(defaultBranch))
        {
            args.Add("--initial-branch");
            args.Add(defaultBranch);
        }
        ProcessOutput result = await RunGitWithArgsListAsync(path, args, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git init failed: {result.StdErr.Trim()}");
        }
    }

    public async Task<string?> GetCommitMessageAsync(
        string worktreePath,
        string rev,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(rev))
        {
            throw new ArgumentException("Rev must not be empty.", nameof(rev));
        }
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            ["log", "-1", "--format=%B", rev],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return null;
        }
        // Only line endings are trimmed, so trailing spaces in the message are kept.
        return result.StdOut.TrimEnd('\n', '\r');
    }

    public async Task AmendCommitAsync(
        string worktreePath,
        string message,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Commit message must not be empty.", nameof(message));
        }
        // The message goes through -m as one list argument, so no editor opens and multi-line text
        // stays intact.
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            ["commit", "--amend", "-m", message],
            cancellationToken,
            CommitTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git commit --amend failed: {result.StdErr.Trim()}");
        }
    }

    /// <summary>
    /// Any mode other than the two ignore modes adds no flag, which leaves git's default whitespace
    /// handling in place.
    /// </summary>
    private static string? WhitespaceFlag(WhitespaceMode mode) => mode switch
    {
        WhitespaceMode.IgnoreAllSpace => "-w",
        WhitespaceMode.IgnoreSpaceChange => "-b",
        _ => null,
    };
}
