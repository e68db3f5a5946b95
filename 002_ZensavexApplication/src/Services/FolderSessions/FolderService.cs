/*
 * Handles folder requests by combining the scanner's root classification, the folder repository
 * and the read-side folder queries. Classification asks the scanner first. Roots that are neither
 * repository roots nor blocked are then checked against the app's data root, and a rejection there
 * turns them into Blocked. Add and remove stage a change on the folder repository, commit it
 * through the unit of work, and call the change notifier only after the save succeeds. Callers get
 * summaries re-read from the queries, not built from the entity.
 */
namespace Zensavex.Application.Services.FolderSessions;

using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

/// <summary>
/// Application service for the folder-session feature: lists the added folders, classifies
/// candidate roots, and adds and removes folders.
/// </summary>
internal sealed class FolderService : IFolderService
{
    private readonly IFolderSessionScanner _scanner;
    private readonly IFolderRepository _folders;
    private readonly IFolderSessionRepository _sessions;
    private readonly IFolderSessionQueries _queries;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAppPaths _appPaths;
    private readonly IFolderFileSystem _fileSystem;
    private readonly IFolderSessionChangeNotifier _notifier;
    private readonly ILogger<FolderService> _logger;

    public FolderService(
        IFolderSessionScanner scanner,
        IFolderRepository folders,
        IFolderSessionRepository sessions,
        IFolderSessionQueries queries,
        IUnitOfWork unitOfWork,
        IAppPaths appPaths,
        IFolderFileSystem fileSystem,
        IFolderSessionChangeNotifier notifier,
        ILogger<FolderService> logger)
    {
        _scanner = scanner;
        _folders = folders;
        _sessions = sessions;
        _queries = queries;
        _unitOfWork = unitOfWork;
        _appPaths = appPaths;
        _fileSystem = fileSystem;
        _notifier = notifier;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<FolderSummary>> ListAsync(CancellationToken cancellationToken = default)
        => _queries.ListFoldersAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<FolderRootClassification> ClassifyAsync(string path, CancellationToken cancellationToken = default)
    {
        // A blank path throws ArgumentException here, before the scanner is asked.
        var classification = await ClassifyUsableAsync(path, cancellationToken);
        // A root that is not blocked and is already added is reported as such.
        if (classification.Kind is not FolderRootKind.Blocked
            && FindByPath(await _folders.ListAsync(cancellationToken), classification.CanonicalPath) is { } existing)
        {
            // The copy keeps every other field of the classification and only swaps in the kind
            // and the existing folder's id.
            return classification with
            {
                Kind = FolderRootKind.AlreadyAdded,
                ExistingFolderId = existing.Id,
            };
        }
        return classification;
    }

    /// <inheritdoc />
    public async Task<FolderSummary> AddFolderAsync(
        string canonicalPath,
        bool allowInsideRepository,
        CancellationToken cancellationToken = default)
    {
        // Add refuses blocked roots and repositories; a path that already names an added
        // folder answers with that folder.
        var classification = await ClassifyUsableAsync(canonicalPath, cancellationToken);
        // Only PlainFolder, and InsideRepository when the caller allows it, go on to registration.
        // Any other kind reaches the default branch and is refused as ambiguous.
        switch (classification.Kind)
        {
            case FolderRootKind.Blocked:
                // A blocked result that carries no rejection reason is reported as Ambiguous.
                throw new FolderRejectedException(classification.Rejection ?? FolderRejection.Ambiguous);
            case FolderRootKind.RepositoryRoot or FolderRootKind.LinkedWorktreeRoot:
                throw new FolderIsRepositoryException(classification.RepositoryPath ?? classification.CanonicalPath, false);
            case FolderRootKind.InsideRepository:
                if (!allowInsideRepository)
                    throw new FolderIsRepositoryException(classification.RepositoryPath, true);
                break;
            case FolderRootKind.PlainFolder:
                break;
            default:
                throw new FolderRejectedException(FolderRejection.Ambiguous);
        }

        // ClassifyUsableAsync does not look for added folders, so the duplicate check happens
        // here. A match returns its summary without saving or notifying.
        var existing = FindByPath(await _folders.ListAsync(cancellationToken), classification.CanonicalPath);
        if (existing is not null)
            return await SummaryOfAsync(existing.Id, cancellationToken);

        var root = classification.CanonicalPath;
        // The repository path is recorded only for a folder inside a repository; a plain folder
        // stores null.
        var folder = Folder.Add(
            root,
            Folder.DisplayNameFor(root),
            classification.Kind is FolderRootKind.InsideRepository
                ? classification.RepositoryPath
                : null,
            DateTime.UtcNow);
        _folders.Add(folder);
        try
        {
            // Once the folder is staged, the save ignores the caller's token, so cancellation
            // cannot cut off the commit.
            await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Another instance may have registered the same path first; that registration
            // then stands and this call answers with it.
            _folders.Remove(folder);
            // The lookup uses the same canonical root as the new folder. When no stored folder
            // matches, the bare throw rethrows the original save failure with its stack intact.
            var winner = FindByPath(await _folders.ListAsync(CancellationToken.None), root);
            if (winner is null)
                throw;
            _logger.LogInformation(
                "Folder {FolderId} was added by another Zensavex at the same time; using it",
                winner.Id);
            return await SummaryOfAsync(winner.Id, CancellationToken.None);
        }
        _logger.LogInformation("Added folder {FolderId}", folder.Id);
        // Notification and the returned summary come only after a successful save; the summary
        // lookup also ignores the caller's token.
        Notify();
        return await SummaryOfAsync(folder.Id, CancellationToken.None);
    }

    /// <inheritdoc />
    public async Task RemoveFolderAsync(Guid folderId, CancellationToken cancellationToken = default)
    {
        // An unknown id returns without error, so removing the same folder twice is harmless.
        var folder = await _folders.FindAsync(folderId, cancellationToken);
        if (folder is null)
            return;

        // A folder that still has sessions is refused.
        var sessions = await _sessions.ListForFolderAsync(folderId, cancellationToken);
        // The exception carries the number of sessions, so the caller can report how many block
        // the removal.
        if (sessions.Count > 0)
            throw new FolderHasSessionsException(sessions.Count);

        // Nothing is removed while any session exists, which keeps sessions from pointing at a
        // deleted folder.
        _folders.Remove(folder);
        // After the save only: a storage failure leaves the folder intact for a retry.
        await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        _logger.LogInformation("Removed folder {FolderId}", folderId);
        Notify();
    }

    // Repository roots and blocked roots answer as classified; any other root is also
    // checked against the app's data root.
    private async Task<FolderRootClassification> ClassifyUsableAsync(string path, CancellationToken cancellationToken)
    {
        // Whitespace-only input counts as blank, just like null or empty.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A folder is identified by its full path.", nameof(path));
        var classification = await _scanner.ClassifyRootAsync(path, cancellationToken);
        // These three kinds skip the data-root check. A repository root is refused later by
        // AddFolderAsync anyway.
        if (classification.Kind is FolderRootKind.RepositoryRoot or FolderRootKind.LinkedWorktreeRoot or FolderRootKind.Blocked)
            return classification;
        try
        {
            // Only FolderRejectedException is turned into Blocked. Any other exception from
            // resolving or validating propagates to the caller.
            var dataRoot = FolderSessionDataRoot.Resolve(_fileSystem, _appPaths.DataRoot);
            FolderSessionLayout.ValidateSourceRoot(dataRoot, classification.CanonicalPath);
            return classification;
        }
        catch (FolderRejectedException ex)
        {
            // A root the data root rules out is reported as blocked.
            return classification with
            {
                Kind = FolderRootKind.Blocked,
                Rejection = ex.Rejection,
                Message = ex.Message,
                ExistingFolderId = null,
            };
        }
    }

    private async Task<FolderSummary> SummaryOfAsync(Guid folderId, CancellationToken cancellationToken)
    {
        var folders = await _queries.ListFoldersAsync(cancellationToken);
        // A folder that the queries do not list, even just after a save, raises
        // FolderNotFoundException instead of returning null.
        return folders.FirstOrDefault(f => f.Id == folderId) ?? throw new FolderNotFoundException(folderId);
    }

    // The recorded source is already canonical; trailing separators compare away.
    private static Folder? FindByPath(IReadOnlyList<Folder> folders, string canonicalPath)
    {
        // Both sides lose one trailing separator before comparing, so a stored root "C:\src\"
        // matches "C:\src". Case handling is left to RepositoryHelpers.PathComparer.
        var wanted = Path.TrimEndingDirectorySeparator(canonicalPath);
        return folders.FirstOrDefault(f => RepositoryHelpers.PathComparer.Equals(
            Path.TrimEndingDirectorySeparator(f.SourceRoot), wanted));
    }

    // Display callbacks are best-effort: the mutation has already succeeded in the database.
    private void Notify()
    {
        // Any exception from a listener is logged as a warning and swallowed, so a failing display
        // callback never undoes or fails the add or remove.
        try { _notifier.NotifyChanged(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A folder-session change listener failed");
        }
    }
}
