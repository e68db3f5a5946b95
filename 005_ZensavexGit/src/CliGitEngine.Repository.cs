/*
 * Runs the git command line for repository layout, remotes, config, branches, tags and submodules.
 * Each method passes an argument list to RunGitWithArgsListAsync and reads the exit code and
 * standard output. A failure either becomes an exception (through ReadFailure, NetworkFailure,
 * RunOrThrowAsync or an InvalidOperationException) or maps to null, false or an empty result,
 * depending on the method. ProbeRepositoryAsync chains several of these reads into one snapshot.
 * Clone, push, fetch, switch and submodule-update calls get LongOpTimeout, and many commands put
 * "--" before user-supplied names so a name starting with '-' isn't read as an option.
 */
using System.Globalization;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Git;

/// <summary>
/// Repository layout, remotes, config, branches and refs.
/// </summary>
public partial class CliGitEngine
{
    // ---- IGitRepositoryProbe ----

    public async Task<RepositoryProbe> ProbeRepositoryAsync(string path, CancellationToken cancellationToken = default)
    {
        // Checks the folder first so a missing path gives DirectoryNotFoundException rather than a
        // git error.
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException($"The folder {path} does not exist.");
        }
        // One rev-parse prints three lines in the order the flags are given, and the parsing below
        // depends on that order.
        ProcessOutput result = await RunGitWithArgsListAsync(
            path,
            ["rev-parse", "--is-bare-repository", "--absolute-git-dir", "--git-common-dir"],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git rev-parse", path, result);
        }
        string[] lines = result.StdOut.Split('\n');
        bool isBare = IsTrueValue(lines[0]);
        // Each directory is passed to NormalizePath together with path, since rev-parse may print
        // these relative to the folder it ran in.
        string gitDir = NormalizePath(lines[1].Trim(), path);
        string commonDir = NormalizePath(lines[2].Trim(), path);
        // A bare repository has no working tree, so its canonical path is the common directory.
        // Otherwise it is the working tree's top level.
        string canonical = isBare ? commonDir : await TopLevelAsync(path, cancellationToken).ConfigureAwait(false);
        // GetDefaultBranchAsync returns null only when HEAD is detached, origin has no HEAD and
        // neither main nor master exists; in that case "main" is assumed.
        string defaultBranch = await GetDefaultBranchAsync(path, cancellationToken).ConfigureAwait(false) ?? "main";
        IReadOnlyList<GitRemote> remotes = await GetRemotesAsync(path, cancellationToken).ConfigureAwait(false);
        return new RepositoryProbe(
            canonical,
            gitDir,
            commonDir,
            isBare,
            !isBare && IsLinkedWorktree(gitDir, commonDir),
            defaultBranch,
            remotes);
    }

    private async Task<string> TopLevelAsync(string path, CancellationToken cancellationToken)
    {
        ProcessOutput top = await RunGitWithArgsListAsync(path, ["rev-parse", "--show-toplevel"], cancellationToken)
            .ConfigureAwait(false);
        // If show-toplevel fails, the given folder's full path stands in as the top level.
        return top.ExitCode == 0 ? NormalizePath(top.StdOut.Trim(), path) : Path.GetFullPath(path);
    }

    /// <summary>
    /// The branch origin's HEAD names; else main or master where one exists; else the branch
    /// HEAD points at (which may be unborn).
    /// </summary>
    public async Task<string?> GetDefaultBranchAsync(string path, CancellationToken cancellationToken = default)
    {
        // With -q, a missing or non-symbolic origin HEAD just exits non-zero, with no error text
        // to handle.
        ProcessOutput remoteHead = await RunGitWithArgsListAsync(
            path, ["symbolic-ref", "-q", "--short", "refs/remotes/origin/HEAD"], cancellationToken).ConfigureAwait(false);
        if (remoteHead.ExitCode == 0)
        {
            string name = remoteHead.StdOut.Trim();
            // Everything after the first slash is kept, so "origin/feature/x" yields "feature/x".
            // A name ending in a slash, or with no slash at all, falls through to the local
            // checks.
            int slash = name.IndexOf('/');
            if (slash > 0 && slash < name.Length - 1)
            {
                return name[(slash + 1)..];
            }
        }
        // main is tried before master, so a repository with both reports main.
        foreach (string candidate in new[] { "main", "master" })
        {
            ProcessOutput exists = await RunGitWithArgsListAsync(
                path, ["show-ref", "--verify", "-q", "refs/heads/" + candidate], cancellationToken).ConfigureAwait(false);
            if (exists.ExitCode == 0)
            {
                return candidate;
            }
        }
        // A detached HEAD makes symbolic-ref exit non-zero, so the method returns null. An unborn
        // branch still returns its name.
        ProcessOutput head = await RunGitWithArgsListAsync(
            path, ["symbolic-ref", "-q", "--short", "HEAD"], cancellationToken).ConfigureAwait(false);
        string current = head.StdOut.Trim();
        return head.ExitCode == 0 && current.Length > 0 ? current : null;
    }

    public async Task<IReadOnlyList<GitRemote>> GetRemotesAsync(string path, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(path, ["remote", "-v"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git remote", path, result);
        }
        // "<name>\t<url> (fetch)" and "<name>\t<url> (push)", a pair per remote.
        var order = new List<string>();
        var fetch = new Dictionary<string, string?>(StringComparer.Ordinal);
        var push = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Empty lines are dropped and any trailing '\r' is removed, so output with CRLF endings
        // parses the same.
        foreach (string raw in result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = raw.TrimEnd('\r');
            int tab = line.IndexOf('\t');
            // A line with no tab, or with a tab as its first character, has no remote name and is
            // skipped.
            if (tab <= 0)
            {
                continue;
            }
            string name = line[..tab];
            string rest = line[(tab + 1)..];
            // A remote's name is recorded the first time it appears, so the result keeps git's
            // listing order and holds no duplicates.
            if (!fetch.ContainsKey(name) && !push.ContainsKey(name))
            {
                order.Add(name);
            }
            // Example: "origin\tgit@h:o/r.git (fetch)" stores "git@h:o/r.git" as origin's fetch
            // URL. A line with neither suffix still registers the name but stores no URL.
            if (rest.EndsWith(" (fetch)", StringComparison.Ordinal))
            {
                fetch[name] = rest[..^" (fetch)".Length];
            }
            else if (rest.EndsWith(" (push)", StringComparison.Ordinal))
            {
                push[name] = rest[..^" (push)".Length];
            }
        }
        // A remote missing one direction gets null for that URL.
        return order
            .Select(name => new GitRemote(name, fetch.GetValueOrDefault(name), push.GetValueOrDefault(name)))
            .ToList();
    }

    public async Task CloneBareAsync(string sourcePath, string targetBarePath, CancellationToken cancellationToken = default)
    {
        // The target's parent folder is created so git can create the bare repository inside it.
        string? parent = Path.GetDirectoryName(Path.GetFullPath(targetBarePath));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
        // Runs from the parent, or from the temp folder when the target has no parent. The "--"
        // keeps a source path starting with '-' from being read as an option.
        ProcessOutput result = await RunGitWithArgsListAsync(
            parent ?? Path.GetTempPath(),
            ["clone", "--bare", "--", sourcePath, targetBarePath],
            cancellationToken,
            LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw NetworkFailure("git clone --bare", sourcePath, result);
        }
        // A bare clone keeps no remote-tracking branches: give origin its fetch refspec, fetch, and let the
        // default branch track origin's, so worktrees on it can pull and push.
        await RunGitWithArgsListAsync(targetBarePath, ["config", "remote.origin.fetch", "+refs/heads/*:refs/remotes/origin/*"], cancellationToken).ConfigureAwait(false);
        // Exit codes of the config, fetch and upstream steps are not checked, so only the clone
        // itself can throw.
        await RunGitWithArgsListAsync(targetBarePath, ["fetch", "origin"], cancellationToken, LongOpTimeout).ConfigureAwait(false);
        ProcessOutput head = await RunGitWithArgsListAsync(targetBarePath, ["symbolic-ref", "--short", "HEAD"], cancellationToken).ConfigureAwait(false);
        if (head.ExitCode == 0 && head.StdOut.Trim() is { Length: > 0 } branch)
        {
            // Makes the bare repository's HEAD branch track the same branch on origin, using the
            // refs the fetch just created.
            await RunGitWithArgsListAsync(targetBarePath, ["branch", "--set-upstream-to=origin/" + branch, branch], cancellationToken).ConfigureAwait(false);
        }
    }

    // ---- IGitConfig ----

    public async Task<GitUserConfig> GetGitUserAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        // No scope flag: the value git would use in this repository, local over global.
        ProcessOutput name = await RunGitWithArgsListAsync(repoPath ?? Path.GetTempPath(), ["config", "--get", "user.name"], cancellationToken)
            .ConfigureAwait(false);
        // A null repoPath runs git in the temp folder, so repository-local values play no part.
        ProcessOutput email = await RunGitWithArgsListAsync(repoPath ?? Path.GetTempPath(), ["config", "--get", "user.email"], cancellationToken)
            .ConfigureAwait(false);
        // An unset key (git exits 1) and an empty value both become null.
        return new GitUserConfig(
            name.ExitCode == 0 && name.StdOut.Trim().Length > 0 ? name.StdOut.Trim() : null,
            email.ExitCode == 0 && email.StdOut.Trim().Length > 0 ? email.StdOut.Trim() : null);
    }

    public async Task SetGitUserAsync(string repoPath, GitUserConfig config, bool global, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Both keys go through the same rules. A global write passes the value as given, even when
        // blank, while a local write with a blank value removes the key instead.
        foreach (var (key, value) in new[] { ("user.name", config.Name), ("user.email", config.Email) })
        {
            if (global)
            {
                await SetGlobalConfigAsync(key, value, cancellationToken).ConfigureAwait(false);
            }
            else if (string.IsNullOrWhiteSpace(value))
            {
                await UnsetConfigAsync(repoPath, key, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await SetConfigAsync(repoPath, key, value, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task<IReadOnlyList<(string Key, string Value)>> ListConfigAsync(
        string repoPath, string? regexp, CancellationToken cancellationToken = default, bool localOnly = false)
    {
        // -z: "key\nvalue\0", so values holding newlines survive.
        string[] scope = localOnly ? ["--local"] : [];
        // Without a pattern every visible entry is listed; with one, only keys matching the
        // regular expression. localOnly restricts both to the repository's own config file.
        IReadOnlyList<string> args = regexp is null
            ? ["config", .. scope, "-z", "-l"]
            : ["config", .. scope, "-z", "--get-regexp", regexp];
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath ?? Path.GetTempPath(), args, cancellationToken).ConfigureAwait(false);
        // git config exits 1 when --get-regexp matches no key, which is returned as an empty list
        // rather than an error.
        if (result.ExitCode == 1)
        {
            return Array.Empty<(string, string)>();
        }
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git config -l failed: {Detail(result)}");
        }
        var entries = new List<(string Key, string Value)>();
        foreach (string record in SplitNulSeparated(result.StdOut))
        {
            int newline = record.IndexOf('\n');
            // Each record splits at its first newline, so newlines inside the value are kept. A
            // record with no newline becomes a key with an empty value.
            entries.Add(newline < 0 ? (record, string.Empty) : (record[..newline], record[(newline + 1)..]));
        }
        return entries;
    }

    public async Task UnsetConfigAsync(string repoPath, string key, CancellationToken cancellationToken = default)
    {
        // --unset-all removes every value of a multi-valued key, not only the first.
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["config", "--unset-all", key], cancellationToken).ConfigureAwait(false);
        // Exit 5: the key was not set, which is what was asked for.
        if (result.ExitCode != 0 && result.ExitCode != 5)
        {
            throw new InvalidOperationException($"git config --unset-all {key} failed: {Detail(result)}");
        }
    }

    // ---- IGitBranches ----

    public async Task<IReadOnlyList<string>> ListBranchesAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["for-each-ref", "--format=%(refname:short)", "refs/heads"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git for-each-ref", repoPath, result);
        }
        // The short names printed for refs/heads are turned into the list by BranchListParser.
        return BranchListParser.Parse(result.StdOut);
    }

    public async Task RenameBranchAsync(string repoPath, string oldName, string newName, CancellationToken cancellationToken = default)
    {
        // The "--" keeps a branch name starting with '-' from being read as an option.
        await RunOrThrowAsync(repoPath, ["branch", "-m", "--", oldName, newName], "git branch -m", cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task DeleteBranchAsync(string repoPath, string branchName, bool force, CancellationToken cancellationToken = default)
    {
        // -D deletes even unmerged branches, while -d refuses them. Both report failure under the
        // label "git branch -d".
        await RunOrThrowAsync(repoPath, ["branch", force ? "-D" : "-d", "--", branchName], "git branch -d", cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<bool> IsBranchMergedAsync(string repoPath, string branchName, string baseRef, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["merge-base", "--is-ancestor", branchName, baseRef], cancellationToken).ConfigureAwait(false);
        // --is-ancestor exits 0 when branchName is already contained in baseRef, and 1 when it is
        // not. Any other code, such as an unknown ref, throws.
        return result.ExitCode switch
        {
            0 => true,
            1 => false,
            _ => throw new InvalidOperationException($"git merge-base --is-ancestor failed: {Detail(result)}"),
        };
    }

    public async Task<string> GetCurrentBranchAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        ProcessOutput branch = await RunGitWithArgsListAsync(
            worktreePath, ["symbolic-ref", "-q", "--short", "HEAD"], cancellationToken).ConfigureAwait(false);
        // On a detached HEAD symbolic-ref fails, and the 7-character short SHA is returned in
        // place of a branch name.
        if (branch.ExitCode == 0 && branch.StdOut.Trim().Length > 0)
        {
            return branch.StdOut.Trim();
        }
        ProcessOutput sha = await RunGitWithArgsListAsync(
            worktreePath, ["rev-parse", "--short=7", "HEAD"], cancellationToken).ConfigureAwait(false);
        if (sha.ExitCode != 0)
        {
            throw ReadFailure("git rev-parse", worktreePath, sha);
        }
        return sha.StdOut.Trim();
    }

    public async Task CreateBranchAtAsync(string repoPath, string branchName, string sha, CancellationToken cancellationToken = default)
    {
        // update-ref creates the branch at sha, or moves an existing one there, without touching
        // any working tree.
        await RunOrThrowAsync(repoPath, ["update-ref", "refs/heads/" + branchName, sha], "git update-ref", cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task CreateInitialCommitAsync(string repoPath, string message, CancellationToken cancellationToken = default)
    {
        // --allow-empty lets the commit succeed with nothing staged, as in a freshly created
        // repository.
        await RunOrThrowAsync(repoPath, ["commit", "--allow-empty", "-q", "-m", message], "git commit", cancellationToken, CommitTimeout)
            .ConfigureAwait(false);
    }

    public async Task SwitchBranchAsync(string worktreePath, string branchName, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath, ["switch", "--", branchName], cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // The switch error is classified from stderr into a typed exception for the branch.
            throw SwitchFailureClassifier.Classify(branchName, result.StdErr);
        }
    }

    public async Task<string?> GetHeadShaAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath, ["rev-parse", "--verify", "-q", "HEAD"], cancellationToken).ConfigureAwait(false);
        // An unborn HEAD fails --verify quietly and gives null, not an exception.
        return result.ExitCode == 0 && result.StdOut.Trim().Length > 0 ? result.StdOut.Trim() : null;
    }

    public async Task<string?> ResolveRefShaAsync(string repoPath, string refName, CancellationToken cancellationToken = default)
    {
        // Blank names and names starting with '-' are rejected before git runs, because refName is
        // passed to rev-parse without a "--".
        if (string.IsNullOrWhiteSpace(refName) || refName.StartsWith('-'))
        {
            return null;
        }
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["rev-parse", "--verify", "-q", refName + "^{commit}"], cancellationToken).ConfigureAwait(false);
        return result.ExitCode == 0 && result.StdOut.Trim().Length > 0 ? result.StdOut.Trim() : null;
    }

    public async Task<DateTimeOffset?> GetHeadCommitTimeAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath, ["log", "-1", "--format=%cI", "HEAD"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return null;
        }
        return DateTimeOffset.TryParse(result.StdOut.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at
            : null;
    }

    public async Task<AheadBehind> GetAheadBehindAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        ProcessOutput upstream = await RunGitWithArgsListAsync(
            worktreePath, ["rev-parse", "--verify", "-q", "@{upstream}"], cancellationToken).ConfigureAwait(false);
        if (upstream.ExitCode != 0)
        {
            // A branch with no upstream reports zero counts and false instead of throwing.
            return new AheadBehind(0, 0, false);
        }
        var counts = await CountLeftRightAsync(worktreePath, "@{upstream}", "HEAD", cancellationToken).ConfigureAwait(false);
        // Left counts upstream-only commits and Right counts HEAD-only commits, and Right is
        // passed first. Example: output "2\t5" gives AheadBehind(5, 2, true).
        return new AheadBehind(counts.Right, counts.Left, true);
    }

    public async Task<BranchUpstream> GetBranchUpstreamAsync(string repoPath, string branchName, CancellationToken cancellationToken = default)
    {
        string? remote = await GetConfigValueAsync(repoPath, $"branch.{branchName}.remote", cancellationToken).ConfigureAwait(false);
        string? merge = await GetConfigValueAsync(repoPath, $"branch.{branchName}.merge", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(remote) || string.IsNullOrEmpty(merge))
        {
            // No upstream recorded for the branch.
            return null!;
        }
        const string heads = "refs/heads/";
        // "refs/heads/feature" becomes "feature". A merge value in any other form is kept as it
        // is.
        return new BranchUpstream(remote, merge.StartsWith(heads, StringComparison.Ordinal) ? merge[heads.Length..] : merge);
    }

    /// <summary>One key as git resolves it in this repository (every scope), or null.</summary>
    private async Task<string?> GetConfigValueAsync(string repoPath, string key, CancellationToken cancellationToken)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath, ["config", "--get", key], cancellationToken)
            .ConfigureAwait(false);
        string value = result.StdOut.Trim();
        // An unset key exits non-zero and gives null, as does an empty value.
        return result.ExitCode == 0 && value.Length > 0 ? value : null;
    }

    public async Task<AheadBehind> GetAheadBehindBetweenAsync(string repoPath, string baseRef, string headRef, CancellationToken cancellationToken = default)
    {
        var counts = await CountLeftRightAsync(repoPath, baseRef, headRef, cancellationToken).ConfigureAwait(false);
        // Commits only in headRef go first, as in GetAheadBehindAsync.
        return new AheadBehind(counts.Right, counts.Left, true);
    }

    /// <summary><c>rev-list --left-right --count left...right</c>: commits only in left, only in right.</summary>
    private async Task<(int Left, int Right)> CountLeftRightAsync(string path, string left, string right, CancellationToken cancellationToken)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            path, ["rev-list", "--left-right", "--count", left + "..." + right, "--"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"git rev-list --count failed: {Detail(result)}");
        }
        // Splitting on tab or space and taking the first and last fields handles either separator.
        // Example: "3\t0" gives (3, 0).
        string[] parts = result.StdOut.Trim().Split('\t', ' ');
        return (int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[^1], CultureInfo.InvariantCulture));
    }

    public async Task<string?> GetMergeBaseAsync(string repoPath, string refA, string refB, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath, ["merge-base", refA, refB], cancellationToken)
            .ConfigureAwait(false);
        // Refs with no common ancestor make merge-base exit 1, which gives null.
        return result.ExitCode == 0 && result.StdOut.Trim().Length > 0 ? result.StdOut.Trim() : null;
    }

    // ---- IGitTags ----

    public async Task<IReadOnlyList<TagInfo>> ListTagsAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        // Tags are listed newest first by creator date, one line each with six tab-separated
        // fields. %(*objectname) is the peeled target, empty for lightweight tags.
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath,
            [
                "for-each-ref",
                "--sort=-creatordate",
                "--format=%(refname:short)%09%(objecttype)%09%(objectname)%09%(*objectname)%09%(creatordate:iso-strict)%09%(contents:subject)",
                "refs/tags",
            ],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git for-each-ref", repoPath, result);
        }
        return TagListParser.Parse(result.StdOut);
    }

    public async Task CreateTagAsync(string repoPath, string tagName, string targetSha, string? message, CancellationToken cancellationToken = default)
    {
        // A null message makes a lightweight tag and any other message an annotated one. A null
        // target falls back to HEAD.
        IReadOnlyList<string> args = message is null
            ? ["tag", "--", tagName, targetSha ?? "HEAD"]
            : ["tag", "-a", "-m", message, "--", tagName, targetSha ?? "HEAD"];
        await RunOrThrowAsync(repoPath, args, "git tag", cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteTagAsync(string repoPath, string tagName, CancellationToken cancellationToken = default)
    {
        await RunOrThrowAsync(repoPath, ["tag", "-d", tagName], "git tag -d", cancellationToken).ConfigureAwait(false);
    }

    public async Task PushTagAsync(string repoPath, string remoteName, string tagName, CancellationToken cancellationToken = default)
    {
        // Pushing the full refs/tags/ name keeps a tag from being confused with a branch of the
        // same name.
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["push", remoteName, "refs/tags/" + tagName], cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw NetworkFailure("git push", remoteName, result);
        }
    }

    public async Task PushAllTagsAsync(string repoPath, string remoteName, CancellationToken cancellationToken = default)
    {
        // --tags pushes every local tag in one call.
        ProcessOutput result = await RunGitWithArgsListAsync(
            repoPath, ["push", "--tags", remoteName], cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw NetworkFailure("git push --tags", remoteName, result);
        }
    }

    // ---- IGitSubmodules ----

    public async Task<IReadOnlyList<SubmoduleInfo>> GetSubmodulesAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath, ["submodule", "status"], cancellationToken)
            .ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git submodule status", repoPath, result);
        }
        // Each line of submodule status is parsed by SubmoduleStatusParser.
        return SubmoduleStatusParser.Parse(result.StdOut);
    }

    public async Task InitSubmodulesAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        await RunOrThrowAsync(repoPath, ["submodule", "init"], "git submodule init", cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateSubmodulesAsync(string repoPath, bool init, bool recursive, CancellationToken cancellationToken = default)
    {
        // --init also registers submodules not yet initialized, and --recursive descends into
        // nested submodules.
        var args = new List<string> { "submodule", "update" };
        if (init)
        {
            args.Add("--init");
        }
        if (recursive)
        {
            args.Add("--recursive");
        }
        ProcessOutput result = await RunGitWithArgsListAsync(repoPath, args, cancellationToken, LongOpTimeout).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // Failures are reported under the fixed target label "submodule", not a path.
            throw NetworkFailure("git submodule update", "submodule", result);
        }
    }

    public async Task SyncSubmodulesAsync(string repoPath, CancellationToken cancellationToken = default)
    {
        // Copies submodule URLs from .gitmodules into the repository config, nested submodules
        // included.
        await RunOrThrowAsync(repoPath, ["submodule", "sync", "--recursive"], "git submodule sync", cancellationToken)
            .ConfigureAwait(false);
    }
}
