/*
 * Hashing choice: use the identity cache, which is the default, or always hash.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum LooseHashing
{
    UseIdentityCache = 0,
    Always = 1
}
