/*
 * Classifies a picked folder and walks it to see what a session of it would hold.
 * ClassifyRootAsync rejects paths it can't use, then asks Git whether the canonical path is a
 * plain folder, a checkout root or a folder inside a checkout. ScanAsync classifies first and
 * walks only plain folders and folders inside a repository. The walk goes depth-first, using an
 * explicit stack of '/'-separated relative paths. A subfolder that holds a Git entry is handed to
 * DiscoverAsync and, when it proves to be a checkout, is not walked further. Links and special
 * files become issues, regular files add to per-directory sizes, and size limits come from
 * settings.
 */
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>Tells what a picked folder is, and walks it to find what a session of it would hold.</summary>
public interface IFolderSessionScanner
{
    /// <summary>
    /// Both the picked path and its canonical form go into every classification; a blocked one also
    /// carries its rejection and a message.
    /// </summary>
    Task<FolderRootClassification> ClassifyRootAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Kinds other than a plain folder or a folder inside a repository come back with no
    /// repositories, issues or sizes.
    /// </summary>
    Task<FolderScanResult> ScanAsync(
        FolderScanRequest request, IProgress<FolderScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Classifies a folder (a plain folder, a repository, a folder inside one) and scans it: every repository
/// checkout in it, its loose files' size, what a session could not carry. Links are never followed; Git's own
/// directories are never walked.
/// </summary>
internal sealed class FolderSessionScanner : IFolderSessionScanner
{
    /// <summary>
    /// Matched ignoring case, and it counts whether the entry is a directory or a file.
    /// </summary>
    private const string GitEntryName = ".git";
    /// <summary>
    /// Issue() keeps at most this many issues and only counts the rest in truncated; DiscoverAsync
    /// and the large-folder warning add to the list directly.
    /// </summary>
    private const int MaxIssues = 200;

    private readonly IGitRepositoryProbe _probe;
    private readonly IGitWorkingCopy _workingCopy;
    private readonly IFolderFileSystem _fileSystem;
    private readonly IAppPaths _appPaths;
    /// <summary>
    /// Read only by LimitsAsync, for the file-count and megabyte warning thresholds.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly ILogger<FolderSessionScanner> _logger;

    public FolderSessionScanner(
        IGitRepositoryProbe probe,
        IGitWorkingCopy workingCopy,
        IFolderFileSystem fileSystem,
        IAppPaths appPaths,
        ISettingsService settings,
        ILogger<FolderSessionScanner> logger)
    {
        _probe = probe;
        _workingCopy = workingCopy;
        _fileSystem = fileSystem;
        _appPaths = appPaths;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>The main checkout a common git directory belongs to: the folder that holds it.</summary>
    internal static string MainRepositoryPath(string commonGitDir) =>
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(commonGitDir))!;

    /// <summary>
    /// Checks run from cheapest to most costly: existence, canonicalization, the filesystem root,
    /// then one Git probe.
    /// </summary>
    public async Task<FolderRootClassification> ClassifyRootAsync(string path, CancellationToken cancellationToken = default)
    {
        // A path that exists as a file gets its own rejection, so its message differs from the one
        // for a missing path.
        if (!Directory.Exists(path))
        {
            return Blocked(path, path, File.Exists(path) ? FolderRejection.NotADirectory : FolderRejection.Missing);
        }

        string canonical;
        // Canonicalize's I/O and access errors become an Unreadable rejection instead of an
        // exception; any other error still propagates.
        try
        {
            canonical = _fileSystem.Canonicalize(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Blocked(path, path, FolderRejection.Unreadable);
        }

        // The path is blocked when it equals its own root after trailing separators are trimmed.
        // For example "C:\" has root "C:\" and is blocked, while "C:\work" has root "C:\" and
        // passes.
        if (Path.GetPathRoot(canonical) is { } root
            && string.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(canonical), StringComparison.Ordinal))
            return Blocked(path, canonical, FolderRejection.FileSystemRoot);

        // Git finds no repository around a plain folder.
        var probe = await _probe.ProbeDiscoveryAsync(canonical, cancellationToken);
        // With no probe result the folder is plain, and its repository path is empty.
        if (probe is null)
            return new FolderRootClassification(FolderRootKind.PlainFolder, path, canonical, string.Empty, null, null,
                "A folder.");
        if (probe.IsInsideGitDir)
            return Blocked(path, canonical, FolderRejection.InsideGitDir);
        // A probe that places the path neither inside a Git directory nor inside a work tree is
        // also treated as a plain folder.
        if (!probe.IsInsideWorkTree)
            return new FolderRootClassification(FolderRootKind.PlainFolder, path, canonical, string.Empty, null, null,
                "A folder.");
        // A checkout root is classified but not scanned. For a linked worktree the repository
        // reported is the main checkout: a common git dir "/src/app/.git" gives "/src/app".
        if (probe.IsWorkTreeRoot)
        {
            var kind = probe.IsLinkedWorktree ? FolderRootKind.LinkedWorktreeRoot : FolderRootKind.RepositoryRoot;
            var repository = probe.IsLinkedWorktree ? MainRepositoryPath(probe.CommonGitDir) : canonical;
            return new FolderRootClassification(kind, path, canonical, repository, null, null,
                "This folder is a repository. Add it as a repository instead.");
        }

        // The repository top is found by climbing one level per segment of the probe's prefix
        // within the work tree.
        var top = TopOf(canonical, probe.WorkTreePrefix);
        return new FolderRootClassification(FolderRootKind.InsideRepository, path, canonical, top, null, null,
            "This folder is inside a repository.");
    }

    public async Task<FolderScanResult> ScanAsync(
        FolderScanRequest request, IProgress<FolderScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Taken before classification, so Duration covers every step, including a rejected root.
        var started = DateTime.UtcNow;
        var root = await ClassifyRootAsync(request.RootPath, cancellationToken);
        // Limits are read even for a root that won't be walked, so every result carries them.
        var limits = await LimitsAsync(cancellationToken);
        if (root.Kind is not (FolderRootKind.PlainFolder or FolderRootKind.InsideRepository))
        {
            return new FolderScanResult(root, request.UseFolderModeInsideRepository, [], [], 0,
                FolderSizeEstimate.Empty, [], request.Exclusions, true, true, started)
            { Limits = limits, Duration = DateTime.UtcNow - started };
        }

        var source = root.CanonicalPath;
        // Case sensitivity is probed read-only from the names at the top of the source. When the
        // probe returns null, it falls back to insensitive on Windows and macOS and sensitive
        // elsewhere.
        var sourceCaseSensitive = FolderVolumeProbe.IsCaseSensitiveReadOnly(
            _fileSystem, source, Directory.GetFileSystemEntries(source).Select(Path.GetFileName).ToList()!)
            ?? !(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS());
        var dataRoot = FolderSessionDataRoot.Resolve(_fileSystem, _appPaths.DataRoot);
        // The sessions root must exist before its own case sensitivity can be probed.
        Directory.CreateDirectory(dataRoot.SessionsRoot);
        var sessionCaseSensitive = FolderVolumeProbe.IsCaseSensitive(dataRoot.SessionsRoot);

        // Exclusions are normalized to the walk's own path form: "\docs\build\" becomes
        // "docs/build", and blank entries are dropped. On a case-insensitive source "Docs/Build"
        // matches the same entry.
        var exclusions = request.Exclusions
            .Select(e => e.Replace('\\', '/').Trim('/'))
            .Where(e => e.Length > 0)
            .ToHashSet(sourceCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        var issues = new List<FolderScanIssue>();
        var truncated = 0;
        var repositories = new List<DiscoveredRepository>();
        // Keyed by a directory's relative path (the root is ""); each entry counts only the files
        // directly in that directory.
        var sizes = new Dictionary<string, FolderDirectorySize>(StringComparer.Ordinal);
        int files = 0, directories = 0, links = 0, maxPath = 0;
        long bytes = 0;

        void Issue(FolderScanIssue issue)
        {
            if (issues.Count < MaxIssues) issues.Add(issue);
            else truncated++;
        }

        // The root is pushed as the empty relative path, and children are joined to it with '/'.
        var pending = new Stack<string>();
        pending.Push(string.Empty);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = pending.Pop();
            var full = relative.Length == 0 ? source : Path.Combine(source, relative);
            List<FileSystemInfo> entries;
            try
            {
                // Entries are sorted by ordinal name, so what the walk finds does not depend on
                // the order the filesystem returns.
                entries = new DirectoryInfo(full).EnumerateFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be listed is reported as blocking and skipped; it is not
                // counted among the directories.
                Issue(new FolderScanIssue(FolderScanIssueKind.UnreadableEntry, FolderScanIssueSeverity.Blocking,
                    relative, "Zensavex can't read this folder.", true));
                continue;
            }

            // A folder holding Git's entry is a checkout: it goes into the session as a worktree, not as files.
            if (relative.Length > 0 && entries.Any(e => string.Equals(e.Name, GitEntryName, StringComparison.OrdinalIgnoreCase)))
            {
                var found = await DiscoverAsync(relative, full, issues, cancellationToken);
                if (found is not null)
                {
                    repositories.Add(found);
                    progress?.Report(new FolderScanProgress(FolderScanPhase.CheckingRepositories, directories, files,
                        bytes, repositories.Count, relative));
                    // A discovered checkout is neither walked nor counted as a directory; its
                    // files are counted through ReadCheckoutSizeAsync instead. When discovery
                    // returns null, the folder is walked as ordinary files.
                    continue;
                }
            }

            // Counts every folder actually walked, the root included.
            directories++;
            foreach (var entry in entries)
            {
                // Git's entry is never walked or counted, even in a folder whose discovery failed.
                if (string.Equals(entry.Name, GitEntryName, StringComparison.OrdinalIgnoreCase))
                    continue;
                var child = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;
                // The match is on the full relative path, so "docs/build" excludes only that
                // subtree and not a "build" folder elsewhere. Excluded entries count toward
                // nothing.
                if (exclusions.Contains(child))
                    continue;
                // The longest relative path seen, in characters, measured before links and files
                // are sorted out.
                maxPath = Math.Max(maxPath, child.Length);
                // Links are checked before directories, so a link to a folder is never followed.
                // Every link is counted, but only the Recreate verdict passes without an issue.
                if (entry.LinkTarget is { } target)
                {
                    links++;
                    var verdict = FolderLinkPolicy.Classify(_fileSystem, source, entry.FullName, FolderObjectType.Symlink,
                        target, FolderPathComparer.For(sourceCaseSensitive));
                    if (verdict != FolderLinkVerdict.Recreate)
                    {
                        Issue(new FolderScanIssue(
                            verdict switch
                            {
                                FolderLinkVerdict.Absolute => FolderScanIssueKind.AbsoluteLink,
                                FolderLinkVerdict.EscapesRoot => FolderScanIssueKind.LinkEscapesRoot,
                                _ => FolderScanIssueKind.LinkNotRepresentable,
                            },
                            FolderScanIssueSeverity.Blocking, child,
                            "This link points outside the folder, so a session can't carry it.", true));
                    }
                    continue;
                }

                // Pushed rather than walked at once; the stack gives the depth-first order.
                if (entry is DirectoryInfo)
                {
                    pending.Push(child);
                    continue;
                }

                // Only a regular file counts: device and reparse-point attributes exclude it. For
                // example, if "src" holds (2 files, 300 bytes), a 100-byte file there makes its
                // entry (3, 400).
                if (entry is FileInfo file && (file.Attributes & (FileAttributes.Device | FileAttributes.ReparsePoint)) == 0)
                {
                    files++;
                    bytes += file.Length;
                    var parent = relative;
                    sizes[parent] = sizes.TryGetValue(parent, out var size)
                        ? size with { FileCount = size.FileCount + 1, TotalBytes = size.TotalBytes + file.Length }
                        : new FolderDirectorySize(parent, 1, file.Length);
                }
                else
                {
                    // Whatever is neither a link, a folder nor a regular file blocks the session.
                    Issue(new FolderScanIssue(FolderScanIssueKind.SpecialFile, FolderScanIssueSeverity.Blocking, child,
                        "This is not a file or a folder, so a session can't carry it.", true));
                }
            }

            // Reported once per walked folder, carrying the running totals.
            progress?.Report(new FolderScanProgress(FolderScanPhase.Walking, directories, files, bytes,
                repositories.Count, relative));
        }

        progress?.Report(new FolderScanProgress(FolderScanPhase.Finishing, directories, files, bytes,
            repositories.Count, string.Empty));
        // The loose-file totals and the repositories' summed counts are kept apart in the
        // estimate.
        var estimate = new FolderSizeEstimate(files, directories, links, bytes, maxPath,
            repositories.Sum(r => r.FileCount), repositories.Sum(r => r.TotalBytes));
        var result = new FolderScanResult(root, request.UseFolderModeInsideRepository, repositories, issues, truncated,
            estimate, FolderLargestDirectories.Select(sizes.Values), exclusions.Order(StringComparer.Ordinal).ToList(),
            sourceCaseSensitive, sessionCaseSensitive, started)
        {
            Limits = limits,
            Duration = DateTime.UtcNow - started,
        };
        // Added after the result is built, because ExceedsLimits is read from the result. It is a
        // warning, not blocking, and does not pass through Issue().
        if (result.ExceedsLimits)
        {
            issues.Add(new FolderScanIssue(FolderScanIssueKind.LargeFolder, FolderScanIssueSeverity.Warning, string.Empty,
                "This folder is large. Copying it into a session takes time and space.", false));
        }
        return result;
    }

    /// <summary>
    /// Returns null after adding exactly one blocking issue when Git sees no checkout root here,
    /// the folder is a submodule's git dir, HEAD is unborn, or any read fails. Cancellation still
    /// propagates.
    /// </summary>
    private async Task<DiscoveredRepository?> DiscoverAsync(
        string relative, string full, List<FolderScanIssue> issues, CancellationToken cancellationToken)
    {
        try
        {
            var probe = await _probe.ProbeDiscoveryAsync(full, cancellationToken);
            // The probe must report this very folder as a work tree root; an entry that Git
            // resolves otherwise is reported as corrupt.
            if (probe is null || !probe.IsWorkTreeRoot || probe.IsSubmoduleGitDir)
            {
                issues.Add(new FolderScanIssue(
                    probe?.IsSubmoduleGitDir == true ? FolderScanIssueKind.SubmoduleCheckout : FolderScanIssueKind.CorruptGitEntry,
                    FolderScanIssueSeverity.Blocking, relative, "Git doesn't see a checkout here.", true));
                return null;
            }

            var state = await _workingCopy.ReadCheckoutStateAsync(full, cancellationToken);
            // Without a HEAD commit there is no baseline for a session worktree.
            if (state.HeadSha is not { } head)
            {
                issues.Add(new FolderScanIssue(FolderScanIssueKind.UnbornRepository, FolderScanIssueSeverity.Blocking,
                    relative, FolderSessionPreparationException.MessageFor(FolderPreparationFailure.UnbornRepository), true));
                return null;
            }

            var size = await _workingCopy.ReadCheckoutSizeAsync(full, cancellationToken);
            // A linked worktree registers under its main checkout; any other checkout registers as
            // itself.
            var registration = probe.IsLinkedWorktree ? MainRepositoryPath(probe.CommonGitDir) : full;
            return new DiscoveredRepository(relative, full, registration, probe.GitDir, probe.CommonGitDir,
                probe.IsLinkedWorktree, state.BranchName ?? string.Empty, head, state.ChangedEntryCount,
                size.FileCount, size.TotalBytes, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Reading a repository found in a scanned folder failed");
            issues.Add(new FolderScanIssue(FolderScanIssueKind.GitReadFailed, FolderScanIssueSeverity.Blocking, relative,
                "Zensavex couldn't read this repository.", true));
            return null;
        }
    }

    /// <summary>
    /// Any failure other than cancellation, whether in reading or parsing, falls back to
    /// FolderScanLimits.Default.
    /// </summary>
    private async Task<FolderScanLimits> LimitsAsync(CancellationToken cancellationToken)
    {
        try
        {
            var files = await _settings.GetAsync(SettingsKeys.FolderSessionWarnFileCount, cancellationToken);
            var megabytes = await _settings.GetAsync(SettingsKeys.FolderSessionWarnTotalMegabytes, cancellationToken);
            return new FolderScanLimits(FolderSessionLimits.ParseWarnFileCount(files),
                FolderSessionLimits.ParseWarnTotalMegabytes(megabytes));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "The folder-session size limits could not be read; the defaults apply");
            return FolderScanLimits.Default;
        }
    }

    /// <summary>
    /// Climbs one directory per segment of the prefix: canonical "/src/app/docs/api" with prefix
    /// "docs/api/" gives "/src/app".
    /// </summary>
    private static string TopOf(string canonical, string prefix)
    {
        var trimmed = prefix.Replace('\\', '/').Trim('/');
        var top = canonical;
        foreach (var _ in trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries))
            top = Path.GetDirectoryName(top)!;
        return top;
    }

    /// <summary>
    /// A blocked classification has an empty repository path, and its message comes from the
    /// rejection.
    /// </summary>
    private static FolderRootClassification Blocked(string picked, string canonical, FolderRejection rejection) =>
        new(FolderRootKind.Blocked, picked, canonical, string.Empty, null, rejection,
            FolderRejectedException.MessageFor(rejection));
}
