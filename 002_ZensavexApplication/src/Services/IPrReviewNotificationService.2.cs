/*
 * Syncs pull-request review notifications for one integration account or for all of them,
 * returning a PrReviewNotificationReport.
 */
namespace Zensavex.Application.Services;

public interface IPrReviewNotificationService
{
    Task<PrReviewNotificationReport> SyncForAccountAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);
    Task<PrReviewNotificationReport> SyncAllAsync(CancellationToken cancellationToken = default);
}
