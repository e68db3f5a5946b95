/*
 * Per-file status codes; Unmodified is zero and so the default value.
 */
namespace Zensavex.Domain.Dto;

public enum FileStatusCode
{
    Unmodified,
    Modified,
    Added,
    Deleted,
    Renamed,
    Copied,
    Unmerged,
    Untracked,
    Ignored
}
