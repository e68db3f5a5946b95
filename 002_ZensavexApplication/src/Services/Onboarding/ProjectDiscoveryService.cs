using System.Collections.Concurrent;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.Automation.Setup;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Onboarding;

/// <summary>
/// <see cref="IProjectDiscoveryService"/> backed by the project history sources, such as Claude
/// Code's transcripts, and by the repositories and folders Zensavex already has.
///
/// Finding the projects is read-only: nothing runs, nothing is installed, and a missing source or a
/// partial history shrinks the list rather than failing it.
///
/// Finding projects is <b>bounded</b> by a <see cref="Deadline">deadline</see>. Reads run off the
/// caller's thread, one at a time per source through <see cref="ProjectHistoryReadGate"/>. A read
/// still running when the deadline passes is told to stop and finishes in the background, but it
/// never overlaps another read of the same source, and the result says which sources were still
/// reading.
/// </summary>
internal sealed class ProjectDiscoveryService(
    IEnumerable<IProjectHistorySource> sources,
    ProjectHistoryReadGate gate,
    IClaudeProfileService profiles,
    IRepoService repositories,
    IFolderService folders,
    IAppPaths appPaths,
    ILogger<ProjectDiscoveryService> logger) : IProjectDiscoveryService
{
    /// <summary>The most files a single source reads.</summary>
    internal const int MaxFilesPerSource = 200;

    /// <summary>The most projects the list offers.</summary>
    internal const int MaxProjects = 50;

    /// <summary>The message for a path that is a file rather than a folder.</summary>
    internal const string NotAFolderMessage = "This is a file, not a folder";

    private readonly IReadOnlyList<IProjectHistorySource> _sources = [.. sources];
    private readonly IAppPaths _appPaths = appPaths;

    /// <summary>
    /// How long the question may wait on history before it answers with what it has. Never an
    /// error: the result says it timed out.
    /// </summary>
    internal TimeSpan Deadline { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>The clock the deadline runs on.</summary>
    internal TimeProvider Time { get; set; } = TimeProvider.System;

    /// <summary>
    /// The user's home folder, which is never offered as a project. Injectable because a test must
    /// not read the machine's real home for it.
    /// </summary>
    internal string? HomeDirectory { get; set; } = UserHome();

    /// <summary>The scratch roots; nothing under them is offered as a project.</summary>
    internal IReadOnlyList<string> ScratchRoots { get; set; } = HistoryProjects.DefaultScratchRoots();

    public async Task<ProjectDiscoveryResult> FindRecentAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_sources.Count == 0) return ProjectDiscoveryResult.Empty;

        // The default Claude configuration and every profile's own, each source reading at most
        // MaxFilesPerSource files.
        var directories = await ClaudeConfigDirectoriesAsync(cancellationToken);
        var request = new ProjectHistoryReadRequest(directories, null, MaxFilesPerSource);

        // Sources report their sightings from their own threads.
        var sink = new ConcurrentQueue<ProjectSighting>();
        var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Each source is read at most once at a time. A read that outlives the deadline keeps
        // going in the background; starting a second one that walks the same directories only
        // contends, and a repeated read on a config where one is wedged accumulates leaked tasks
        // without bound.
        var stillReading = new HashSet<ProjectHistoryKind>();
        var reads = new List<(ProjectHistoryKind Kind, Task<ProjectHistoryReadSummary> Task)>();
        foreach (var source in _sources)
        {
            var kind = source.Kind;
            // A source whose earlier read is still running is skipped rather than waited on, and
            // is reported as still reading with no sightings from this call.
            if (!gate.TryEnter(kind))
            {
                stillReading.Add(kind);
                continue;
            }
            // Task.Run is passed CancellationToken.None so a read always starts once the gate is
            // entered; if it never ran, the continuation that releases the gate would still fire
            // but the source would never see the stop token. Cancellation reaches the read only
            // through stop.Token.
            var task = Task.Run(() => source.Read(request, sink.Enqueue, stop.Token), CancellationToken.None);
            // Every read that entered the gate must leave it exactly once, whether it completes,
            // faults or is cancelled, or later calls would report this source as still reading
            // forever. ExecuteSynchronously releases the gate on the completing thread without
            // queuing more work.
            _ = task.ContinueWith(ended =>
            {
                // Observe the exception, so a failed read never reports UnobservedTaskException.
                _ = ended.Exception;
                gate.Exit(kind);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            reads.Add((kind, task));
        }

        var reading = Task.WhenAll(reads.Select(r => r.Task));
        // stop is disposed only after every read has ended, because reads that outlive the
        // deadline still hold its token. Disposing it at the end of this method would pull the
        // token away from reads still running in the background.
        _ = reading.ContinueWith(_ => stop.Dispose(), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        Task deadline;
        Task<AddedLookup?> added;
        // The timeout source exists only to cancel the Task.Delay once WhenAny returns, so a
        // finished discovery does not leave a pending timer on the clock.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            deadline = Task.Delay(Deadline, Time, timeout.Token);
            // The lookup of added repositories and folders starts before the wait, so it runs
            // alongside the history reads and spends none of the deadline on its own.
            added = AddedLookupAsync(cancellationToken);
            await Task.WhenAny(reading, deadline);
            timeout.Cancel();
        }

        // Cancelled: the lookup already started finishes before the call gives up.
        if (cancellationToken.IsCancellationRequested)
        {
            // The lookup is awaited before throwing, so it does not keep running unobserved after
            // the caller has given up; AddedLookupAsync catches its own exceptions, so this await
            // never throws.
            await added;
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Decided after the wait: with a 3 second deadline, a source still running at that point
        // is reported both in TimedOut and in StillReading, while sources that finished contribute
        // their sightings.
        var unfinished = reads.Where(r => !r.Task.IsCompleted).Select(r => r.Kind).ToList();

        // The answer is handed back now. Reads still running are told to stop, but the answer does
        // not wait for them.
        if (unfinished.Count > 0)
        {
            try
            {
                // A read can finish and trigger the disposal of stop between the IsCompleted check
                // and this call, so Cancel can meet a disposed source. That race is the only
                // reason for the catch.
                stop.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // A read completed in the instant between the check and the cancel.
            }
        }

        // A snapshot of the queue; reads that were told to stop may still enqueue afterwards, and
        // those late sightings are dropped.
        var sightings = sink.ToArray();
        // StillReading combines sources skipped at the gate with sources that missed this
        // deadline, while TimedOut depends only on the latter.
        stillReading.UnionWith(unfinished);

        // The folders and repositories already added only mark the list; whether a project can be
        // added is decided by VerifyAsync.
        var shaped = Shape(sightings, _appPaths.DataRoot, HomeDirectory, ScratchRoots);
        var lookup = await added;

        var projects = shaped.Select(p => p with
        {
            AddedRepositoryId = lookup?.Repository(p.Path),
            AddedFolderId = lookup?.Folder(p.Path)
        }).ToList();

        var (filesRead, filesSkipped, failed) = Totals(reads);
        logger.LogInformation(
            "Project discovery: {SightingCount} sightings from {SourceCount} sources " +
            "({FilesRead} files read, {FilesSkipped} skipped, {FailedCount} failed), {ProjectCount} projects, {AddedCount} already added; "
            + "timed out: {TimedOut}, still reading: {StillReadingCount}",
            sightings.Length, reads.Count, filesRead, filesSkipped, failed, projects.Count,
            projects.Count(p => p.AddedRepositoryId is not null || p.AddedFolderId is not null),
            unfinished.Count > 0, stillReading.Count);

        return new(projects, TimedOut: unfinished.Count > 0, StillReading: stillReading);
    }

    public async Task<ProjectPickVerdict> VerifyAsync(string path, CancellationToken cancellationToken = default)
    {
        // Prior locations are full paths and are picked by them. A relative name would be resolved
        // against whatever the working directory happens to be.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            throw new ArgumentException("A project is picked by its full path.", nameof(path));

        cancellationToken.ThrowIfCancellationRequested();

        // The filesystem's answer comes first, so a path that was moved or deleted since it was
        // last opened reads as gone rather than as something else.
        try
        {
            // Only the attributes are read, and only to turn a missing, forbidden or malformed
            // path into a verdict before the folder service sees it.
            File.GetAttributes(path);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return new(ProjectPickKind.Absent, path, RepositoryPath: null, FolderPath: null, ExistingId: null,
                Rejection: null, Message: null);
        }
        catch (UnauthorizedAccessException)
        {
            return Denied(path, folderPath: null);
        }
        catch (IOException e)
        {
            return new(ProjectPickKind.Blocked, path, RepositoryPath: null, FolderPath: null, ExistingId: null,
                Rejection: null, Message: e.Message);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            // A string that reached this far is not a path on this machine.
            return new(ProjectPickKind.Blocked, path, RepositoryPath: null, FolderPath: null, ExistingId: null,
                Rejection: null, Message: e.Message);
        }

        // The folder service's classification decides the rest, including a folder already added
        // and one Zensavex refuses to open.
        var classified = await folders.ClassifyAsync(path, cancellationToken);
        switch (classified.Kind)
        {
            case FolderRootKind.RepositoryRoot:
            case FolderRootKind.LinkedWorktreeRoot:
            {
                // A linked worktree or a repository root without a separate repository path falls
                // back to its own canonical path, so the repository lookup always has a path.
                var repositoryPath = classified.RepositoryPath ?? classified.CanonicalPath;
                var repositoryId = FindRepository(await repositories.ListRepositoriesAsync(cancellationToken),
                    repositoryPath);

                // A repository Zensavex does not have yet is a new one; one it has answers with its id.
                return repositoryId is null
                    ? new(ProjectPickKind.GitRepository, path, repositoryPath, classified.CanonicalPath,
                        ExistingId: null, Rejection: null, classified.Message)
                    : new(ProjectPickKind.KnownRepository, path, repositoryPath, classified.CanonicalPath,
                        repositoryId.Value, Rejection: null, classified.Message);
            }

            case FolderRootKind.InsideRepository:
                return new(ProjectPickKind.InsideRepository, path, classified.RepositoryPath,
                    classified.CanonicalPath, ExistingId: null, Rejection: null, classified.Message);

            case FolderRootKind.PlainFolder:
                return new(ProjectPickKind.PlainFolder, path, RepositoryPath: null, classified.CanonicalPath,
                    ExistingId: null, Rejection: null, classified.Message);

            case FolderRootKind.AlreadyAdded:
                return new(ProjectPickKind.KnownFolder, path, classified.RepositoryPath, classified.CanonicalPath,
                    classified.ExistingFolderId, Rejection: null, classified.Message);

            default:
                // A rejected folder. Missing and Unreadable read as denied, a file is not a folder,
                // and anything else answers with the rejection's own message.
                return classified.Rejection switch
                {
                    FolderRejection.Missing or FolderRejection.Unreadable => Denied(path, classified.CanonicalPath),
                    FolderRejection.NotADirectory => new(ProjectPickKind.Blocked, path, RepositoryPath: null,
                        classified.CanonicalPath, ExistingId: null, classified.Rejection, NotAFolderMessage),
                    _ => new(ProjectPickKind.Blocked, path, RepositoryPath: null, classified.CanonicalPath,
                        ExistingId: null, classified.Rejection,
                        classified.Message ?? FolderRejectedException.MessageFor(classified.Rejection ?? FolderRejection.Ambiguous)),
                };
        }
    }

    /// <summary>
    /// Turns the sightings into the project list: one row a folder, the latest sighting's path and
    /// time winning, Zensavex's own data, the home folder and scratch space left out, the most recent
    /// first and at most <see cref="MaxProjects"/>.
    /// </summary>
    internal static IReadOnlyList<DiscoveredProject> Shape(
        IEnumerable<ProjectSighting> sightings, string? dataRoot, string? homeDirectory, IReadOnlyList<string> scratchRoots)
    {
        var data = string.IsNullOrWhiteSpace(dataRoot) ? null : HistoryPathRules.Trim(dataRoot);
        var home = string.IsNullOrWhiteSpace(homeDirectory) ? null : HistoryPathRules.Trim(homeDirectory);
        var scratch = scratchRoots.Where(s => !string.IsNullOrWhiteSpace(s)).Select(HistoryPathRules.Trim).ToList();

        var rows = new Dictionary<string, Row>(RepositoryHelpers.PathComparer);
        foreach (var sighting in sightings)
        {
            if (string.IsNullOrWhiteSpace(sighting.Path)) continue;

            var path = HistoryPathRules.Trim(sighting.Path);
            if (!Path.IsPathRooted(path)) continue;

            // Trimmed again after collapsing, so a worktree path and its parent repository end up
            // with one key.
            path = HistoryPathRules.Trim(HistoryPathRules.CollapseNestedWorktree(path));

            // A drive root, Zensavex's own data, the home folder itself and scratch space are never projects.
            if (string.IsNullOrEmpty(Path.GetFileName(path))) continue;
            if (data is not null && HistoryPathRules.IsWithin(path, data)) continue;
            if (home is not null && HistoryPathRules.SamePath(path, home)) continue;
            if (scratch.Any(root => HistoryPathRules.IsWithin(path, root))) continue;

            // The key normalizes separators while the row keeps the path as sighted, so two
            // spellings of one folder share a row and show the most recent spelling.
            var key = HistoryPathRules.OneSeparator(path);
            if (!rows.TryGetValue(key, out var row))
            {
                rows[key] = new Row(path, sighting.At, [sighting.Source]);
                continue;
            }

            row.Sources.Add(sighting.Source);
            // A sighting without a time never replaces the path or time of a row; only a strictly
            // later time does, so ties keep the first spelling seen.
            if (sighting.At is { } at && (row.At is null || at > row.At.Value))
            {
                row.At = at;
                row.Path = path;
            }
        }

        // Rows with a time come first, newest first, then the timeless ones; the ordinal path sort
        // makes ties stable before the cut to MaxProjects.
        return rows.Values
            .OrderBy(r => r.At is null ? 1 : 0)
            .ThenByDescending(r => r.At)
            .ThenBy(r => r.Path, StringComparer.Ordinal)
            .Take(MaxProjects)
            .Select(r => new DiscoveredProject(r.Path, Path.GetFileName(r.Path), r.At, r.Sources,
                AddedRepositoryId: null, AddedFolderId: null))
            .ToList();
    }

    /// <summary>
    /// The Claude configuration directories to read: the default one, as null, and every profile's
    /// own. Profiles that cannot be listed leave the default alone.
    /// </summary>
    private async Task<IReadOnlyList<string?>> ClaudeConfigDirectoriesAsync(CancellationToken cancellationToken)
    {
        // The null entry stands for the default configuration and is always read, even when
        // listing profiles fails.
        List<string?> directories = [null];
        try
        {
            foreach (var profile in await profiles.ListAsync(cancellationToken))
            {
                if (!string.IsNullOrWhiteSpace(profile.ConfigDirectory))
                    directories.Add(profile.ConfigDirectory);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(
                "Project discovery reads only the default Claude: the profiles could not be listed ({ExceptionType})",
                e.GetType().Name);
        }
        return directories;
    }

    /// <summary>
    /// The repositories and folders Zensavex already has, read once beside the history reads so each
    /// project can be marked. A failure leaves the list unmarked rather than failing it.
    /// </summary>
    private async Task<AddedLookup?> AddedLookupAsync(CancellationToken cancellationToken)
    {
        try
        {
            var repositoryList = await repositories.ListRepositoriesAsync(cancellationToken);
            var folderList = await folders.ListAsync(cancellationToken);
            return new(repositoryList, folderList);
        }
        catch (Exception e)
        {
            // A failure caused by the caller's cancellation is not logged as a warning.
            if (!cancellationToken.IsCancellationRequested)
                logger.LogWarning("Project discovery could not read Zensavex's repositories and folders ({ExceptionType})",
                    e.GetType().Name);
            return null;
        }
    }

    private static Guid? FindRepository(IReadOnlyList<RepositoryListItem> repositories, string repositoryPath)
    {
        var wanted = Key(repositoryPath);
        return repositories.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.CanonicalPath)
            && RepositoryHelpers.PathComparer.Equals(Key(r.CanonicalPath), wanted))?.Id;
    }

    private static string Key(string path) => HistoryPathRules.OneSeparator(HistoryPathRules.Trim(path));

    private static ProjectPickVerdict Denied(string path, string? folderPath) =>
        new(ProjectPickKind.Forbidden, path, RepositoryPath: null, folderPath, ExistingId: null,
            FolderRejection.Unreadable, FolderRejectedException.MessageFor(FolderRejection.Unreadable));

    private static (int FilesRead, int FilesSkipped, int Failed) Totals(
        IReadOnlyList<(ProjectHistoryKind Kind, Task<ProjectHistoryReadSummary> Task)> reads)
    {
        int filesRead = 0, filesSkipped = 0, failed = 0;
        foreach (var (_, task) in reads)
        {
            // A cancelled read counts neither as files read nor as failed; a read still running
            // counts in no total.
            if (task.IsCompletedSuccessfully)
            {
                filesRead += task.Result.FilesRead;
                filesSkipped += task.Result.FilesSkipped;
            }
            else if (task.IsFaulted)
            {
                failed++;
            }
        }
        return (filesRead, filesSkipped, failed);
    }

    private static string? UserHome()
    {
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrWhiteSpace(home) ? null : home;
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The repositories and folders already added, by path, so marking the list is one lookup a
    /// project rather than a database read per row.
    /// </summary>
    private sealed class AddedLookup
    {
        private readonly Dictionary<string, Guid> _repositories = new(RepositoryHelpers.PathComparer);
        private readonly Dictionary<string, Guid> _folders = new(RepositoryHelpers.PathComparer);

        public AddedLookup(IReadOnlyList<RepositoryListItem> repositories, IReadOnlyList<FolderSummary> folders)
        {
            // The first entry for a path wins; later duplicates that share a key are ignored.
            foreach (var repository in repositories.Where(r => !string.IsNullOrWhiteSpace(r.CanonicalPath)))
                _repositories.TryAdd(Key(repository.CanonicalPath), repository.Id);

            foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f.SourceRoot)))
                _folders.TryAdd(Key(folder.SourceRoot), folder.Id);
        }

        /// <summary>The repository a folder already is, never presuming one from where it is.</summary>
        public Guid? Repository(string path) =>
            _repositories.TryGetValue(Key(path), out var id) ? id : null;

        /// <summary>The folder already added at the path.</summary>
        public Guid? Folder(string path) =>
            _folders.TryGetValue(Key(path), out var id) ? id : null;
    }

    /// <summary>
    /// One project as sighted so far: the path and time of its latest sighting and every source
    /// that saw it.
    /// </summary>
    private sealed class Row(string path, DateTimeOffset? at, HashSet<ProjectHistoryKind> sources)
    {
        public string Path { get; set; } = path;
        public DateTimeOffset? At { get; set; } = at;
        public HashSet<ProjectHistoryKind> Sources { get; } = sources;
    }
}
