/*
 * Outcome of classifying a picked root path; folder id and rejection are null when absent.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public sealed record FolderRootClassification(
    FolderRootKind Kind,
    string PickedPath,
    string CanonicalPath,
    string RepositoryPath,
    Guid? ExistingFolderId,
    FolderRejection? Rejection,
    string Message);
