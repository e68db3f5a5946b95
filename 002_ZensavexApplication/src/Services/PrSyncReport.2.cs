/*
 * Reports one sync's outcome as three counts: added, updated and closed.
 */
namespace Zensavex.Application.Services;

public record PrSyncReport(int Added, int Updated, int Closed);
