using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Copies the files a worktree engine renders under a pattern into the artifacts folder, and returns
/// what was copied.
/// </summary>
/// <remarks>
/// <para>
/// The worktree is left unchanged. The destination folders are created owner-only, and the paths
/// come back relative to the artifacts folder.
/// </para>
/// </remarks>
public sealed class RunArtifactCollector
{
    /// <summary>The most bytes one run's artifacts folder is allowed to grow to.</summary>
    public const long MaxBytesPerRun = 50L << 20;

    /// <summary>The most worktree entries one collection considers.</summary>
    public const int MaxFilesScanned = 50_000;

    /// <summary>
    /// Copy into <paramref name="artifactsFolder"/> the files each source's worktree renders under
    /// its pattern.
    /// </summary>
    /// <param name="artifactsFolder">The run's own artifacts folder; copies land in a per-node
    /// subfolder.</param>
    /// <param name="sources">One source per worktree engine that rendered one.</param>
    /// <returns>
    /// A map with <c>files</c>, one <c>{ from, path, bytes }</c> map per copied file, and
    /// <c>skipped</c>, the number of files the run's byte budget left behind.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="artifactsFolder"/> or
    /// <paramref name="sources"/> is null.</exception>
    public RunValue Collect(string artifactsFolder, IReadOnlyList<RunArtifactSource> sources)
    {
        ArgumentNullException.ThrowIfNull(artifactsFolder);
        ArgumentNullException.ThrowIfNull(sources);

        // Files already in the folder count against the budget, so repeated collections share one
        // 50 MiB limit of 52,428,800 bytes.
        var copied = Size(artifactsFolder);
        var files = new List<RunValue>();
        var skipped = 0;
        foreach (var source in sources)
        {
            var worktree = source.WorktreePath;
            // A missing worktree is passed over and does not add to skipped.
            if (worktree is null || !Directory.Exists(worktree))
            {
                continue;
            }

            var matcher = Glob(source.Pattern);
            foreach (var (full, relative) in Walk(worktree))
            {
                if (!matcher.IsMatch(relative))
                {
                    continue;
                }

                var size = new FileInfo(full).Length;
                // An oversized file is skipped but later files may still fit. With 49 MiB used, a
                // 2 MiB file is skipped and a 0.5 MiB file is copied.
                if (copied + size > MaxBytesPerRun)
                {
                    skipped++;
                    continue;
                }

                // Every node whose id Safe rejects shares the "other" folder. A copy with the same
                // destination replaces the earlier one.
                var destination = Path.Combine(artifactsFolder, Safe(source.FromNodeId),
                    relative.Replace('/', Path.DirectorySeparatorChar));
                RunFiles.CreatePrivateDirectory(Path.GetDirectoryName(destination));
                File.Copy(full, destination, overwrite: true);
                copied += size;
                files.Add(RunValue.Map(("from", RunValue.Of(source.FromNodeId)),
                    ("path", RunValue.Of(Path.GetRelativePath(artifactsFolder, destination)
                        .Replace(Path.DirectorySeparatorChar, '/'))), ("bytes", RunValue.Of(size))));
            }
        }

        return RunValue.Map(("files", RunValue.List(files)), ("skipped", RunValue.Of((long)skipped)));
    }

    /// <summary>
    /// The regex a glob pattern compiles to, matched against a path relative to the worktree root.
    /// </summary>
    internal static Regex Glob(string pattern)
    {
        var glob = pattern.Replace('\\', '/').TrimStart('/');
        if (glob.StartsWith("./", StringComparison.Ordinal))
        {
            glob = glob[2..];
        }

        var out_ = new StringBuilder("^");
        for (var i = 0; i < glob.Length; i++)
        {
            var c = glob[i];
            if (c == '*' && i + 1 < glob.Length && glob[i + 1] == '*')
            {
                // A globstar followed by a slash matches zero or more whole path segments; without a
                // slash after it, it crosses them.
                var slashed = i + 2 < glob.Length && glob[i + 2] == '/';
                out_.Append(slashed ? "(?:.*/)?" : ".*");
                i += slashed ? 2 : 1;
                continue;
            }

            if (c == '*')
            {
                out_.Append("[^/]*");
                continue;
            }

            if (c == '?')
            {
                out_.Append("[^/]");
                continue;
            }

            // Every other character is literal, so "[ab]" matches only the text "[ab]".
            out_.Append(Regex.Escape(c.ToString()));
        }

        out_.Append('$');

        // Matching is case-sensitive. A match that runs longer than one second throws
        // RegexMatchTimeoutException, which Collect does not catch.
        return new Regex(out_.ToString(), RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    private static IEnumerable<(string Full, string Relative)> Walk(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        var scanned = 0;
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            try
            {
                // ToList forces the lazy enumeration inside the try, since yield return cannot sit
                // in a try with a catch. An unreadable folder is skipped along with everything
                // under it.
                entries = new DirectoryInfo(current).EnumerateFileSystemInfos().ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var entry in entries)
            {
                // Links are never followed, whether to a folder or to a file.
                if (entry.LinkTarget is not null)
                {
                    continue;
                }

                if (entry is DirectoryInfo folder)
                {
                    // ".git" folders are skipped at every depth.
                    if (!string.Equals(folder.Name, ".git", StringComparison.Ordinal))
                    {
                        pending.Push(folder.FullName);
                    }

                    continue;
                }

                // Only files count toward the limit, and the count restarts for each worktree
                // walked.
                if (++scanned > MaxFilesScanned)
                {
                    yield break;
                }

                yield return (entry.FullName,
                    Path.GetRelativePath(root, entry.FullName).Replace(Path.DirectorySeparatorChar, '/'));
            }
        }
    }

    private static long Size(string folder)
    {
        // A missing or unreadable folder counts as empty, so the budget starts from zero.
        if (!Directory.Exists(folder))
        {
            return 0;
        }

        try
        {
            return new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static string Safe(string nodeId)
        => nodeId.Length > 0 && nodeId.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? nodeId : "other";
}
