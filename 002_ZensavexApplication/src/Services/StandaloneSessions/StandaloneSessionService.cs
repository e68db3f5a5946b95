/*
 * Creates, lists, renames and deletes standalone agent sessions by pairing a row in the session
 * store with a directory under the resolved data root. Each create resolves the data root and
 * derives the session key from the id. It then allocates either a fresh session directory or a
 * link that points at an imported folder's source root, adds the row and saves through the unit of
 * work. Rename and resume-id updates load the row, let the entity report whether anything changed,
 * and save only then. Deletion first removes the file-system part, and drops the row only when
 * that part is shown to lie in Zensavex's own storage.
 */
using Zensavex.Application.Dto.StandaloneSessions;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.StandaloneSessions;

/// <summary>
/// <see cref="IStandaloneSessionService"/> over the session store: the folder is made with
/// <see cref="StandaloneSessionLayout"/> (or <see cref="FolderLinkLayout"/> for a folder's session),
/// the row with the entity's own starts.
/// </summary>
internal sealed class StandaloneSessionService : IStandaloneSessionService
{
    private readonly IStandaloneSessionRepository _sessions;
    private readonly IFolderRepository _folders;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IFolderFileSystem _fileSystem;
    private readonly IAppPaths _appPaths;

    public StandaloneSessionService(
        IStandaloneSessionRepository sessions,
        IFolderRepository folders,
        IUnitOfWork unitOfWork,
        IFolderFileSystem fileSystem,
        IAppPaths appPaths)
    {
        _sessions = sessions;
        _folders = folders;
        _unitOfWork = unitOfWork;
        _fileSystem = fileSystem;
        _appPaths = appPaths;
    }

    public async Task<IReadOnlyList<StandaloneSessionItem>> ListAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _sessions.ListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(ToItem).ToList();
    }

    public async Task<StandaloneSessionItem> CreateAsync(
        CreateStandaloneSessionRequest request, CancellationToken cancellationToken = default)
    {
        // A caller-supplied Id is used as is, and a null Id gets a new Guid. The same id then
        // yields the session key that the directory is allocated under.
        var id = request.Id ?? Guid.NewGuid();
        var dataRoot = FolderSessionDataRoot.Resolve(_fileSystem, _appPaths.DataRoot);
        var root = StandaloneSessionLayout.Allocate(dataRoot, StandaloneSession.KeyFor(id));
        var session = StandaloneSession.Start(id, root, request.HarnessKind, request.HarnessCommand,
            request.ClaudeProfileId, request.InitialPrompt, DateTime.UtcNow);
        _sessions.Add(session);
        await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return ToItem(session);
    }

    public async Task<StandaloneSessionItem> CreateInFolderAsync(
        Guid folderId, CreateStandaloneSessionRequest request, CancellationToken cancellationToken = default)
    {
        // Unlike the session lookups below, a missing folder raises InvalidOperationException
        // rather than StandaloneSessionNotFoundException.
        var folder = await _folders.FindAsync(folderId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("This folder is no longer in Zensavex.");
        var id = request.Id ?? Guid.NewGuid();
        var dataRoot = FolderSessionDataRoot.Resolve(_fileSystem, _appPaths.DataRoot);
        // The link is made to point at folder.SourceRoot. The session's WorkspaceRoot is the link
        // path, not the user's folder, which is what DeleteAsync relies on.
        var link = FolderLinkLayout.Allocate(dataRoot, StandaloneSession.KeyFor(id), folder.SourceRoot, _fileSystem);
        var session = StandaloneSession.StartInFolder(id, folderId, link, request.HarnessKind, request.HarnessCommand,
            request.ClaudeProfileId, request.InitialPrompt, DateTime.UtcNow);
        _sessions.Add(session);
        await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return ToItem(session);
    }

    public async Task RecordResumeSessionAsync(Guid sessionId, string agentSessionId, CancellationToken cancellationToken = default)
    {
        var session = await _sessions.FindAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new StandaloneSessionNotFoundException(sessionId);
        // Saves only when RecordResumeSession returns true, so an update the entity reports as no
        // change writes nothing.
        if (session.RecordResumeSession(agentSessionId))
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RenameAsync(Guid sessionId, string? name, CancellationToken cancellationToken = default)
    {
        var session = await _sessions.FindAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new StandaloneSessionNotFoundException(sessionId);
        if (session.Rename(name))
            await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<StandaloneSessionDeleteResult> DeleteAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // A missing row is not an error here. A second delete of the same id returns AlreadyGone
        // rather than throwing.
        var session = await _sessions.FindAsync(sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
            return new StandaloneSessionDeleteResult(StandaloneSessionDeleteOutcome.AlreadyGone, "");
        var dataRoot = FolderSessionDataRoot.Resolve(_fileSystem, _appPaths.DataRoot);
        var root = session.WorkspaceRoot;
        // TryParse must place root in the links area under this data root. An empty relative part
        // means root is a link itself, not a path inside one. Otherwise nothing is deleted and the
        // row stays.
        if (session.FolderId is not null)
        {
            // A folder's session only drops its own link (in Zensavex's links area); the folder it names stays.
            if (!FolderLinkLayout.TryParse(dataRoot, root, out _, out var relative) || relative.Length != 0)
                return new StandaloneSessionDeleteResult(StandaloneSessionDeleteOutcome.FolderNotOwned, "");
            // Lstat looks at the link entry itself, so a link whose target is gone is still found.
            // Trimming the trailing separator makes the delete name the link entry rather than the
            // folder behind it.
            if (_fileSystem.Lstat(root).Exists)
                File.Delete(Path.TrimEndingDirectorySeparator(root));
        }
        else if (Directory.Exists(root))
        {
            // Only the session's own directory under the standalone storage is deleted.
            if (!StandaloneSessionLayout.IsOwnedSessionDirectory(dataRoot, root))
                return new StandaloneSessionDeleteResult(StandaloneSessionDeleteOutcome.FolderNotOwned, "");
            // Recursive, so every file and subdirectory of the session's directory goes with it.
            Directory.Delete(root, recursive: true);
        }
        // This is also reached when the directory is already absent, so a row whose folder
        // vanished is still removed.
        _sessions.Remove(session);
        await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new StandaloneSessionDeleteResult(StandaloneSessionDeleteOutcome.Deleted, "");
    }

    /// <summary>
    /// Null text fields become empty strings. The prompt title is derived from the initial prompt
    /// each time rather than stored.
    /// </summary>
    private static StandaloneSessionItem ToItem(StandaloneSession s) => new(
        s.Id,
        s.SessionKey,
        s.WorkspaceRoot,
        s.DisplayName ?? "",
        s.AgentTitle ?? "",
        AgentWorkspaceNames.PromptTitle(s.InitialPrompt) ?? "",
        s.HarnessKind ?? "",
        s.ClaudeProfileId,
        s.CreatedAt,
        s.FolderId,
        s.ResumeSessionId!);
}
