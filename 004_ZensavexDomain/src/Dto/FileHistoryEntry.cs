/*
 * One commit that touched a file, with the file's path at that commit.
 */
namespace Zensavex.Domain.Dto;

public record FileHistoryEntry(
    string Sha, string ShortSha, string Subject, DateTimeOffset At,
    string Author, string PathAtCommit, string ChangeStatus,
    string? PreviousPath = null)
{
    public bool IsRenameOrCopy => PreviousPath is not null;

    /// <summary>
    /// For a rename or copy, the old path comes first, then the new one.
    /// </summary>
    public IReadOnlyList<string> DiffPaths =>
        PreviousPath is not null ? [PreviousPath, PathAtCommit] : [PathAtCommit];
}
