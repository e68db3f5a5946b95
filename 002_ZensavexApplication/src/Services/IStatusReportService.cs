/*
 * Produces a single StatusReport asynchronously, taking only an optional cancellation token.
 */
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IStatusReportService
{
    Task<StatusReport> GetReportAsync(CancellationToken cancellationToken = default);
}
