/*
 * Kinds of pull request comment, numbered from one.
 */
namespace Zensavex.Domain.Enums;

public enum CommentKind
{
    Issue = 1,
    Review = 2,
    ReviewSummary = 3
}
