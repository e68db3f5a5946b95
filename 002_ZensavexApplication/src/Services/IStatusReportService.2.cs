/*
 * Produces one StatusReport snapshot each time it is requested.
 */
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IStatusReportService
{
    Task<StatusReport> GetReportAsync(CancellationToken cancellationToken = default);
}
