/*
 * Comment kinds numbered from one; zero, the default, matches none of them.
 */
namespace Zensavex.Domain.Enums;

public enum CommentKind
{
    Issue = 1,
    Review = 2,
    ReviewSummary = 3,
}
