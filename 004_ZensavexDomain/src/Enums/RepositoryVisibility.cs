/*
 * Repository visibility; Unknown is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum RepositoryVisibility
{
    Unknown = 0,
    Public = 1,
    Private = 2,
    Internal = 3
}
