/*
 * Two folder transfer modes; GitIntegrate is zero and therefore the default value.
 */
namespace Zensavex.Domain.Enums;

public enum FolderTransferMode
{
    GitIntegrate = 0,
    FilesystemOverwrite = 1,
}
