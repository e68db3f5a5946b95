namespace Zensavex.Domain.Enums;

public enum PrReviewVerdict
{
    /// <summary>Returned by both providers when the author re-approves after a dismissal.</summary>
    Approved = 1,
    /// <summary>
    /// The values are explicit and start at 1.
    /// </summary>
    ChangesRequested = 2,
    Commented = 3,
    Dismissed = 4
}
