/*
 * Verdict for submitting a review; Comment is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum ReviewVerdict
{
    Comment = 0,
    Approve = 1,
    RequestChanges = 2
}
