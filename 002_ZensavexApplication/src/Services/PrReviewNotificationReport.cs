using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// What a review-notification cycle newly surfaced, along with the accounts whose
/// review list could not be fetched.
/// </summary>
/// <param name="NewReviews">Fresh reviews that arrived this cycle</param>
/// <param name="NewComments">Fresh comments that arrived this cycle</param>
/// <param name="NewCheckFailures">Check failures that arrived this cycle</param>
/// <param name="RetiredCheckFailures">Check failures that were retired this cycle</param>
public record PrReviewNotificationReport(
    int NewReviews,
    int NewComments,
    int NewCheckFailures = 0,
    int RetiredCheckFailures = 0)
{
    /// <summary>
    /// Per-account review-fetch failures this cycle.
    /// </summary>
    public IReadOnlyList<AccountSyncFailure> Failures { get; init; } = [];
}
