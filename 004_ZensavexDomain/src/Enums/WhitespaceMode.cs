/*
 * Whitespace comparison modes; None is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum WhitespaceMode
{
    None = 0,
    IgnoreAllSpace = 1,
    IgnoreSpaceChange = 2
}
