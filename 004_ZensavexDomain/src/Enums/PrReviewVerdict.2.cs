/*
 * Review verdicts numbered from one; zero, the default, names no verdict at all.
 */
namespace Zensavex.Domain.Enums;

public enum PrReviewVerdict
{
    Approved = 1,
    ChangesRequested = 2,
    Commented = 3,
    Dismissed = 4,
}
