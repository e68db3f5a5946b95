/*
 * Purposes a folder session lease can be taken for, numbered explicitly.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum FolderSessionLeasePurpose
{
    Prepare = 0, Agent = 1, Apply = 2, Cleanup = 3, Recover = 4, Reconcile = 5
}
