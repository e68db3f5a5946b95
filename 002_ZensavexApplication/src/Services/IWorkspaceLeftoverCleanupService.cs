/*
 * Sweeps workspace leftovers once and returns a WorkspaceLeftoverSweepReport.
 */
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IWorkspaceLeftoverCleanupService
{
    Task<WorkspaceLeftoverSweepReport> SweepAsync(CancellationToken cancellationToken = default);
}
