/*
 * Review verdicts; unlike PrReviewVerdict, numbering starts at zero, so Comment is default.
 */
namespace Zensavex.Domain.Enums;

public enum ReviewVerdict
{
    Comment = 0,
    Approve = 1,
    RequestChanges = 2,
}
