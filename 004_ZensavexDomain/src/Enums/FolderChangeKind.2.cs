/*
 * Kinds of folder change, Add through TypeChange; Add is zero, the default.
 */
namespace Zensavex.Domain.Enums;

public enum FolderChangeKind
{
    Add = 0,
    Modify = 1,
    Delete = 2,
    Rename = 3,
    TypeChange = 4,
}
