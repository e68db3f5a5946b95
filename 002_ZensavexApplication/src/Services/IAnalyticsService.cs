/*
 * Contract for reading an analytics summary from a UTC start time and for recording a machine's
 * heartbeat.
 */
using Zensavex.Domain;

namespace Zensavex.Application.Services;

public interface IAnalyticsService
{
    Task<AnalyticsSummary> GetSummaryAsync(DateTime fromUtc, CancellationToken ct = default);
    Task RecordHeartbeatAsync(string hostname, string username, string os, string windowsVersion,
        string timezone, string version, CancellationToken ct = default);
}
