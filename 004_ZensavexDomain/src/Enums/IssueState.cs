/*
 * Issue state, Open or Closed, numbered from one.
 */
namespace Zensavex.Domain.Enums;

public enum IssueState
{
    Open = 1,
    Closed = 2
}
