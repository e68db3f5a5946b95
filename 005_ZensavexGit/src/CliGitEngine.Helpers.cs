using System.Text;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;

namespace Zensavex.Git;

/// <summary>
/// The argument lists, constants and small helpers the engine's calls share.
/// </summary>
public partial class CliGitEngine
{
    /// <summary>
    /// One <c>rev-parse</c> answering, a line each: inside the git dir, bare, inside a work tree,
    /// the prefix of the folder below the work tree's top, the git dir and the common dir.
    /// </summary>
    private static readonly string[] DiscoveryProbeArgs =
    [
        "rev-parse",
        "--is-inside-git-dir",
        "--is-bare-repository",
        "--is-inside-work-tree",
        "--show-prefix",
        "--git-dir",
        "--git-common-dir",
    ];

    /// <summary>Branch headers and every uncommitted entry, NUL-separated.</summary>
    private static readonly string[] CheckoutStateArgs =
        ["--no-optional-locks", "status", "--porcelain=v2", "--branch", "-z"];

    private static readonly string[] CheckoutFileCountArgs = ["ls-files", "-z"];

    /// <summary>Every blob of HEAD's tree with its size.</summary>
    private static readonly string[] CheckoutTreeSizeArgs = ["ls-tree", "-r", "-l", "-z", "HEAD"];

    /// <summary>On a partial clone sizes would need the blobs, so the tree is listed without them.</summary>
    private static readonly string[] CheckoutTreeListArgs = ["ls-tree", "-r", "-z", "HEAD"];

    private static readonly string[] PartialCloneProbeArgs =
        ["config", "--get-regexp", @"^remote\..*\.promisor$"];

    /// <summary>Tracked changes between a ref and the working tree, in the raw form RawDiffParser reads.</summary>
    private static readonly string[] ChangedPathsDiffArgs =
        ["diff", "--raw", "-z", "--no-abbrev", "-M", "--no-ext-diff", "--no-textconv"];

    /// <summary>Reads of the source checkout take no optional lock and ask no filesystem monitor.</summary>
    private static readonly string[] CarryoverSourceReadPrefix =
        ["--no-optional-locks", "-c", "core.fsmonitor=false"];

    /// <summary>A hooks path with no hooks in it.</summary>
    private static string SnapshotNoHooksPath => OperatingSystem.IsWindows() ? "NUL" : "/dev/null";

    /// <summary>The identity the snapshot baseline commits carry.</summary>
    private const string SnapshotIdentityName = "Zensavex";
    private const string SnapshotIdentityEmail = "snapshot@zensavex.invalid";

    /// <summary>Git prints a rev-parse boolean as <c>true</c> or <c>false</c>.</summary>
    private static bool IsTrueValue(string field) =>
        string.Equals(field.Trim(), "true", StringComparison.Ordinal) || field.Trim() == "1";

    /// <summary>A path git printed, resolved against the folder it ran in.</summary>
    private static string NormalizePath(string value, string basePath) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(value, Path.GetFullPath(basePath)));

    private static IReadOnlyList<string> SplitNulSeparated(string output) =>
        output.Split('\0', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The exception for a read git refused: the classifier's summary with git's own text under
    /// it, raised as an access failure where that is what git reported.
    /// </summary>
    private static Exception ReadFailure(string command, string path, ProcessOutput result)
    {
        GitFailureKind kind = GitFailureClassifier.Classify(result.StdErr);
        string message = GitFailureClassifier.ComposeMessage(kind, command, path, result.ExitCode, result.StdErr);
        return kind == GitFailureKind.AccessDenied
            ? new GitAccessDeniedException(path, message)
            : new InvalidOperationException(message);
    }

    /// <summary>Runs git and throws with git's own message when it exits non-zero.</summary>
    private async Task<ProcessOutput> RunOrThrowAsync(
        string workingDirectory,
        IReadOnlyList<string> args,
        string what,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(workingDirectory, args, cancellationToken, timeout)
            .ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"{what} failed: {Detail(result)}");
        }
        return result;
    }

    /// <summary>Git's stderr, or its stdout when stderr is empty (some commands report there).</summary>
    private static string Detail(ProcessOutput result)
    {
        string err = result.StdErr.Trim();
        return err.Length > 0 ? err : result.StdOut.Trim();
    }

    /// <summary>
    /// A network run that failed: a rejected or missing credential becomes a GitAuthException,
    /// anything else an InvalidOperationException with git's text.
    /// </summary>
    private static Exception NetworkFailure(string what, string remoteName, ProcessOutput result)
    {
        string detail = Detail(result);
        if (ClassifyCloneAuthFailure(result.StdErr) is not null)
        {
            return new GitAuthException(remoteName, detail);
        }
        return new InvalidOperationException($"{what} failed: {detail}");
    }

    /// <summary>Paths with their NUL terminators, for <c>--pathspec-from-file=- --pathspec-file-nul</c>.</summary>
    private static string NulList(IEnumerable<string> paths)
    {
        var builder = new StringBuilder();
        foreach (string path in paths)
        {
            builder.Append(path).Append('\0');
        }
        return builder.ToString();
    }

    /// <summary>The absolute git dir of a worktree (<c>.git/worktrees/&lt;name&gt;</c> for a linked one).</summary>
    private async Task<string> GitDirOfAsync(string worktreePath, CancellationToken cancellationToken)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath, ["rev-parse", "--absolute-git-dir"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw ReadFailure("git rev-parse", worktreePath, result);
        }
        return result.StdOut.Trim();
    }

    /// <summary>The unmerged paths of the index, each once.</summary>
    private async Task<IReadOnlyList<string>> UnmergedPathsAsync(string worktreePath, CancellationToken cancellationToken)
    {
        ProcessOutput result = await RunGitWithArgsListAsync(
            worktreePath,
            ["diff", "--name-only", "--diff-filter=U", "-z"],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return Array.Empty<string>();
        }
        return SplitNulSeparated(result.StdOut).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Opens the worktree's top folder for conflict file access: canonical, walked without
    /// following links.
    /// </summary>
    private static Task<ConflictFileAccess> ConflictRootAsync(string worktreePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string root = ConflictFileAccess.CanonicalRoot(Path.GetFullPath(worktreePath));
        return Task.FromResult(ConflictFileAccess.OpenRepository(root));
    }

    /// <summary>
    /// The conflict entries of the index (<c>ls-files -u -z</c>), run in the pinned folder, one
    /// per path with the mode of each stage present and the kind the stages make.
    /// </summary>
    private static async Task<IReadOnlyList<ConflictedFile>> ReadConflictIndexAsync(
        ConflictFileAccess access,
        CancellationToken cancellationToken)
    {
        (int exitCode, byte[] output, string diagnostics) = OperatingSystem.IsWindows()
            ? await RunWindowsConflictIndexAsync(access.DirectoryPath, cancellationToken).ConfigureAwait(false)
            : await ConflictGitProcess.RunAsync(
                access.DirectoryDescriptor,
                GitExecutable,
                ["ls-files", "-u", "-z"],
                null,
                cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
        {
            throw new InvalidOperationException("git ls-files -u failed: " + diagnostics.Trim());
        }

        var order = new List<string>();
        var stages = new Dictionary<string, string?[]>(StringComparer.Ordinal);
        foreach (string record in Encoding.UTF8.GetString(output).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // "<mode> <object> <stage>\t<path>"
            int tab = record.IndexOf('\t');
            if (tab <= 0)
            {
                continue;
            }
            string[] header = record[..tab].Split(' ');
            string path = record[(tab + 1)..];
            if (header.Length < 3 || !int.TryParse(header[2], out int stage) || stage is < 1 or > 3)
            {
                continue;
            }
            if (!stages.TryGetValue(path, out string?[]? modes))
            {
                modes = new string?[4];
                stages[path] = modes;
                order.Add(path);
            }
            modes[stage] = header[0];
        }

        var files = new List<ConflictedFile>(order.Count);
        foreach (string path in order)
        {
            string?[] modes = stages[path];
            string? baseMode = modes[1];
            string? oursMode = modes[2];
            string? theirsMode = modes[3];
            ConflictKind kind = (baseMode, oursMode, theirsMode) switch
            {
                (null, not null, not null) => ConflictKind.AddAdd,
                (not null, null, _) => ConflictKind.DeletedByUs,
                (not null, _, null) => ConflictKind.DeletedByThem,
                _ => ConflictKind.ContentMerge,
            };
            files.Add(new ConflictedFile(path, kind, baseMode, oursMode, theirsMode));
        }
        return files;
    }

    /// <summary>Windows has no descriptor to start git in, so the pinned folder's path is used.</summary>
    private static async Task<(int ExitCode, byte[] Output, string Diagnostics)> RunWindowsConflictIndexAsync(
        string directory,
        CancellationToken cancellationToken)
    {
        var (exitCode, stdout, stderr) = await RunGitCoreAsync(
            directory, ["ls-files", "-u", "-z"], null, null, null, cancellationToken).ConfigureAwait(false);
        return (exitCode, stdout, stderr);
    }
}
