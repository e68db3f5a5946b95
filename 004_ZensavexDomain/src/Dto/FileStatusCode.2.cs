/*
 * Per-file status codes, Unmodified through Ignored; Unmodified is the zero default.
 */
namespace Zensavex.Domain.Dto;

public enum FileStatusCode
{
    Unmodified = 0,
    Modified = 1,
    Added = 2,
    Deleted = 3,
    Renamed = 4,
    Copied = 5,
    Unmerged = 6,
    Untracked = 7,
    Ignored = 8,
}
