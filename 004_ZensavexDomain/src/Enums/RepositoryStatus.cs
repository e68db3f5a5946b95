/*
 * Registered repository states; Active is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum RepositoryStatus
{
    Active = 0,
    Missing = 1,
    Moved = 2,
    Disabled = 3
}
