/*
 * Object types a folder entry can have; None is zero, the default value.
 */
namespace Zensavex.Domain.Enums;

public enum FolderObjectType
{
    None = 0,
    File = 1,
    ExecutableFile = 2,
    Symlink = 3,
    Directory = 4,
    Submodule = 5,
    Junction = 6,
    Other = 7,
}
