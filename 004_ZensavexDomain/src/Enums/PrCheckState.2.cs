namespace Zensavex.Domain.Enums;

/// <summary>
/// A status check's state (ADR-0104). Worst-wins belongs to THIS layer: adapters
/// record each check's own conclusion, and the view model folds them to one PR badge
/// over this enum's own order. Neutral/Skipped sit deliberately between Canceled and
/// the active states; revisit that placement if the presentation layer reads it back.
/// </summary>
public enum PrCheckState
{
    /// <summary>
    /// The declaration order here is the worst-wins order the view model folds over, so reordering
    /// members changes which badge a PR shows.
    /// </summary>
    Pending = 1,
    Success = 2,
    Failure = 3,
    Error = 4,
    Neutral = 5,
    Canceled = 6,
    Skipped = 7,
}
