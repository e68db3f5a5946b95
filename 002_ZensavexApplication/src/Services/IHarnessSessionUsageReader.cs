namespace Zensavex.Application.Services;

// Reads one coding harness's conversation transcripts into the normalized
// usage model — the pluggable seam behind session usage telemetry. One
// implementation per harness (Claude today, copilot later); each owns its
// own transcript locations and on-disk format, so the orchestrator and the
// UI never learn which harness was read. Reading happens on demand only,
// when a telemetry screen asks.
public interface IHarnessSessionUsageReader
{
    // The HarnessKind stamped onto every entry this reader produces, e.g. "claude".
    string HarnessKind { get; }

    // Reads every transcript line the harness owns, tolerating unknown shapes.
    // A missing transcripts directory is an empty result, not an error.
    Task<HarnessSessionUsage> ReadAsync(HarnessUsageQuery query, CancellationToken cancellationToken = default);
}
