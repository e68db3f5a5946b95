/*
 * Issue states numbered from one; a default zero is neither Open nor Closed.
 */
namespace Zensavex.Domain.Enums;

public enum IssueState
{
    Open = 1,
    Closed = 2,
}
