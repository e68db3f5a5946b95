namespace Zensavex.Domain.Enums;

/// <summary>
/// What put a PR into the menu-bar inbox. A PR carries every reason that applies, not one - someone can
/// both have asked for your review and have left a comment - but the first two can be decided from data
/// the sync already pulls (ADR-0137):
///
/// - <see cref="ReviewRequested"/>: you are still on the provider's own review-requested list;
/// - <see cref="Mine"/>: you are its author.
///
/// <see cref="Mentioned"/> is the third (PrMenuContract.md): you were @mentioned. Acted on, not resurrected - a comment lowers or shrinks a PR's effective horizon but never renews or resurrects it. Either stored as a reason or recomputed at read time from comment timestamps and `me`; either way it is computed, not inferred from status, and a comment is never a structured review request (ADR-0137).
///
/// Stored as a small integer, like every other enum on a row we own.
/// </summary>
public enum InboxPrReason
{
    /// <summary>
    /// Values are stored as small integers, so renumbering would change what stored rows mean.
    /// </summary>
    ReviewRequested = 1,
    Mine = 2,
    Mentioned = 3
}
