using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Where a folder session's three records meet: its row, its manifest and its journal. Every service that
/// changes a session opens it here and gets a <see cref="FolderSessionContext"/> holding the session's slot in
/// this process and its lease across processes; the read paths read the manifest without either.
/// </summary>
internal sealed class FolderSessionStore
{
    private readonly FolderSessionGate _gate;
    private readonly IFolderSessionRepository _sessions;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IFolderSessionChangeNotifier _notifier;
    private readonly IFolderFileSystem _fileSystem;
    private readonly IAppPaths _appPaths;
    private readonly IRootSnapshotRepository _snapshots;
    private readonly ILogger<FolderSessionStore> _logger;
    private FolderSessionDataRoot? _dataRoot;

    public FolderSessionStore(
        FolderSessionGate gate,
        IFolderSessionRepository sessions,
        IUnitOfWork unitOfWork,
        IFolderSessionChangeNotifier notifier,
        IFolderFileSystem fileSystem,
        IAppPaths appPaths,
        IRootSnapshotRepository snapshots,
        ILogger<FolderSessionStore> logger)
    {
        _gate = gate;
        _sessions = sessions;
        _unitOfWork = unitOfWork;
        _notifier = notifier;
        _fileSystem = fileSystem;
        _appPaths = appPaths;
        _snapshots = snapshots;
        _logger = logger;
    }

    /// <summary>The data folder the sessions live under, resolved once per store.</summary>
    public FolderSessionDataRoot DataRoot => _dataRoot ??= FolderSessionDataRoot.Resolve(_fileSystem, _appPaths.DataRoot);

    /// <summary>The waits between attempts to delete a session's files that something still holds.</summary>
    internal IReadOnlyList<TimeSpan> RetryDelays { get; set; } =
        [TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1)];

    /// <summary>Where a session's files are, whether or not they exist.</summary>
    public FolderSessionPaths PathsFor(Guid sessionId) => FolderSessionLayout.For(DataRoot, sessionId);

    /// <summary>Reads the manifest without the lease: what the session's files say it is.</summary>
    public ManifestReadResult TryReadManifest(Guid sessionId) =>
        FolderSessionFiles.ReadManifest(PathsFor(sessionId), DataRoot, _fileSystem, sessionId);

    /// <summary>Reads the manifest without the lease, refusing one that can't be trusted.</summary>
    public Task<FolderSessionManifest> ReadManifestAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var read = TryReadManifest(sessionId);
        return read.Manifest is { } manifest
            ? Task.FromResult(manifest)
            : throw new FolderSessionManifestException(read.Problem ?? FolderSessionManifestProblem.Unreadable);
    }

    /// <summary>
    /// Makes a new session's row and files: the manifest is written first, the row saved last, so a row never
    /// names a session with no record on disk.
    /// </summary>
    public async Task<FolderSessionContext> CreateAsync(
        FolderSessionBeginRequest request, string sourceRoot, string? insideRepositoryRoot,
        CancellationToken cancellationToken = default)
    {
        var paths = FolderSessionLayout.Allocate(DataRoot, request.SessionId);
        var now = DateTime.UtcNow;
        var session = FolderSession.Begin(request.SessionId, request.FolderId, request.DisplayName,
            paths.WorkspaceRoot, request.HarnessKind, request.HarnessCommand, request.ClaudeProfileId,
            request.InitialPrompt, now);
        var manifest = new FolderSessionManifest
        {
            SchemaVersion = FolderSessionManifest.CurrentSchemaVersion,
            SessionId = session.Id,
            SessionKey = session.SessionKey,
            FolderId = session.FolderId,
            DisplayName = session.DisplayName,
            Platform = FolderSessionManifest.CurrentPlatform,
            CreatedAt = now,
            State = session.State,
            StateChangedAt = session.StateChangedAt,
            SourceRoot = sourceRoot,
            InsideRepositoryRoot = insideRepositoryRoot,
            SessionRoot = paths.SessionRoot,
            WorkspaceRoot = paths.WorkspaceRoot,
            MetadataRoot = paths.MetadataRoot,
            Launch = new ManifestLaunch
            {
                HarnessKind = session.HarnessKind,
                HarnessCommand = request.HarnessCommand,
                ClaudeProfileId = request.ClaudeProfileId,
            },
            SourceCaseSensitive = request.SourceCaseSensitive,
            SessionCaseSensitive = request.SessionCaseSensitive,
            AncestorGitRepository = insideRepositoryRoot is not null,
            ExcludedPaths = request.Exclusions,
            Repositories = request.PlannedRepositories,
            AppliedChanges = [],
        };

        var ticket = await _gate.EnterAsync(session.Id, FolderSessionLeasePurpose.Prepare,
            FolderSessionGate.DefaultEnterTimeout, cancellationToken);
        FolderSessionLeaseHandle? lease = null;
        FolderSessionJournal? journal = null;
        try
        {
            Directory.CreateDirectory(paths.WorkspaceRoot);
            Directory.CreateDirectory(paths.MetadataRoot);
            lease = _gate.AcquireLease(paths, FolderSessionLeasePurpose.Prepare);
            FolderSessionFiles.WriteManifest(paths, manifest, isFirstWrite: true, _fileSystem);
            journal = FolderSessionJournal.Open(paths.Journal);
            journal.Append(new PrepareBeginJournalRecord(sourceRoot));
            _sessions.Add(session);
            await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        }
        catch
        {
            journal?.Dispose();
            lease?.Dispose();
            ticket.Dispose();
            throw;
        }

        _logger.LogInformation("Folder session {SessionId} created", session.Id);
        Notify();
        return NewContext(session, manifest, paths, FolderSessionLeasePurpose.Prepare, lease, ticket, journal);
    }

    /// <summary>
    /// Opens a session to change it: its slot in this process, then its lease, then its manifest under the lease.
    /// </summary>
    public async Task<FolderSessionContext> OpenAsync(
        Guid sessionId, FolderSessionLeasePurpose purpose, CancellationToken cancellationToken = default,
        TimeSpan? initialHeartbeatDelay = null)
    {
        var session = await _sessions.FindAsync(sessionId, cancellationToken)
            ?? throw new FolderSessionNotFoundException(sessionId);
        var paths = PathsFor(sessionId);
        var ticket = await _gate.EnterAsync(sessionId, purpose, FolderSessionGate.DefaultEnterTimeout, cancellationToken);
        FolderSessionLeaseHandle? lease = null;
        try
        {
            lease = _gate.AcquireLease(paths, purpose);
            var read = FolderSessionFiles.ReadManifest(paths, DataRoot, _fileSystem, sessionId);
            if (read.Manifest is not { } manifest)
                throw new FolderSessionManifestException(read.Problem ?? FolderSessionManifestProblem.Unreadable);
            return NewContext(session, manifest, paths, purpose, lease, ticket, journal: null);
        }
        catch
        {
            lease?.Dispose();
            ticket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens a session for an apply and moves it to Applying, recording the apply in the manifest and its
    /// beginning in the journal.
    /// </summary>
    /// <param name="journal">The repository the apply merges, for a repository merge; null for loose files.</param>
    public async Task<FolderSessionContext> BeginApplyAsync(
        Guid sessionId, FolderSessionApplyKind kind, string? journal,
        Func<Guid, FolderSessionJournalRecord> begin, CancellationToken cancellationToken = default)
    {
        var context = await OpenAsync(sessionId, FolderSessionLeasePurpose.Apply, cancellationToken);
        try
        {
            if (context.Session.State is FolderSessionState.Discarded)
                throw new FolderSessionRefusedException(FolderSessionRefusal.Discarded);
            if (context.Session.State is FolderSessionState.NeedsRecovery)
                throw new FolderSessionRefusedException(FolderSessionRefusal.NeedsRecovery);
            var applyId = Guid.NewGuid();
            var from = context.Session.State;
            context.Append(begin(applyId));
            await context.TransitionAsync(
                (s, at) => s.BeginApplying(at),
                m => m with
                {
                    ActiveApply = new ManifestActiveApply
                    {
                        ApplyId = applyId,
                        Kind = kind,
                        RepositoryKey = journal,
                        StartedAt = DateTime.UtcNow,
                        From = from,
                    },
                },
                cancellationToken);
            context.ApplyId = applyId;
            return context;
        }
        catch
        {
            await context.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Ends an apply: back to where it began, or Completed when it began in review and nothing is left.
    /// </summary>
    public async Task CompleteApplyAsync(FolderSessionContext context, FolderSessionApplyCompletion completion)
    {
        var agentAlive = _gate.IsHeldHere(context.Session.Id, FolderSessionLeasePurpose.Agent);
        await context.TransitionAsync(
            (s, at) => s.EndApplying(completion.AnythingLeft, agentAlive, at),
            m => m with { ActiveApply = null },
            CancellationToken.None);
        _logger.LogInformation("Folder session {SessionId}: apply ended ({Outcome})", context.Session.Id,
            completion.Outcome);
    }

    /// <summary>
    /// Settles a recovering session back to review, or to Completed when <paramref name="complete"/> says
    /// nothing is left; the record accounts for what settled it.
    /// </summary>
    public async Task ConfirmRecoveredAsync(
        FolderSessionContext context, FolderSessionJournalRecord? record, bool complete,
        Func<FolderSessionManifest, FolderSessionManifest>? manifestUpdate = null)
    {
        if (record is not null)
            context.Append(record);
        await context.TransitionAsync(
            (s, at) =>
            {
                s.ConfirmRecovered(at);
                if (complete)
                    s.Complete(at);
            },
            m => (manifestUpdate?.Invoke(m) ?? m) with { ActiveApply = null },
            CancellationToken.None);
    }

    /// <summary>
    /// Deletes the session's folder: refused unless it is exactly a session folder Zensavex owns. What can't be
    /// deleted after the retries is reported.
    /// </summary>
    public async Task<FolderSessionFileDeletion> DeleteSessionFilesAsync(
        FolderSessionContext context, CancellationToken cancellationToken)
    {
        var root = context.Paths.SessionRoot;
        if (!FolderSessionLayout.IsOwnedSessionRoot(context.DataRoot, root))
            return new FolderSessionFileDeletion("The session's folder is not where Zensavex keeps folder sessions.", []);

        // The journal and lease files are inside the folder, so they are let go first.
        context.ReleaseLease();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, recursive: true);
                return new FolderSessionFileDeletion(null, []);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= RetryDelays.Count)
                {
                    _logger.LogWarning(ex, "Could not delete the files of folder session {SessionId}", context.Session.Id);
                    return new FolderSessionFileDeletion(null, Directory.Exists(root) ? [root] : []);
                }
                await Task.Delay(RetryDelays[attempt], cancellationToken);
            }
        }
    }

    /// <summary>Removes the session's row and forgets its cached snapshot.</summary>
    public async Task RemoveIndexAsync(FolderSessionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _sessions.Remove(context.Session);
        await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        _snapshots.Forget(context.Session.Id);
        Notify();
    }

    /// <summary>Whether one of the two paths is the other or inside it.</summary>
    public bool Overlaps(string a, string b) =>
        FolderSessionLayout.IsSameOrUnder(a, b) || FolderSessionLayout.IsSameOrUnder(b, a);

    /// <summary>Whether <paramref name="path"/> is inside <paramref name="root"/> and not the root itself.</summary>
    public bool IsStrictlyInside(string path, string root) =>
        FolderSessionLayout.IsSameOrUnder(path, root)
        && !FolderSessionFiles.SameLexicalPath(path, root);

    private FolderSessionContext NewContext(
        FolderSession session, FolderSessionManifest manifest, FolderSessionPaths paths,
        FolderSessionLeasePurpose purpose, FolderSessionLeaseHandle lease, FolderSessionGateTicket ticket,
        FolderSessionJournal? journal) =>
        new(session, manifest, paths, DataRoot, purpose, lease, ticket,
            journal ?? FolderSessionJournal.Open(paths.Journal), _gate, _unitOfWork, _notifier, _fileSystem, _logger);

    private void Notify()
    {
        try { _notifier.NotifyChanged(); }
        catch (Exception e) { _logger.LogWarning(e, "A folder-session change listener failed"); }
    }
}
