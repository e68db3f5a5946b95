using System.Net.Http;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Integrations.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>The single production assembly point for the problem-report system's external dependencies.</summary>
public static class ProblemReporting {
    /// <c>scrubContext=null</c> → <see cref="ScrubLiteralCache"/>'s load of the report context. A non-null override supplies the scrub context; the channel is still read from the cache. <paramref name="handler"/> is the test seam; null (production) uses the real HTTP pipeline.
    public static IProblemReportService Create(string dataRoot, AppFacts facts, Func<CancellationToken, Task<ScrubContext>>? scrubContext = null, HttpMessageHandler? handler = null) {
        // A null handler selects the transport's own HTTP pipeline; any supplied handler replaces
        // it, which lets tests intercept sends.
        var Tr = handler == null ? new HttpProblemReportTransport(NullLogger<HttpProblemReportTransport>.Instance) : new HttpProblemReportTransport(handler, NullLogger<HttpProblemReportTransport>.Instance);
        // With an override, only the scrub context comes from the caller; the channel is still
        // read from the cache at call time, and falls back to "unknown" when the cache can't be
        // read or holds no channel.
        Func<CancellationToken, Task<ReportContext>> Ctx = scrubContext == null ? (CancellationToken Ct) => ScrubLiteralCache.LoadContextAsync(dataRoot, Ct) : async (CancellationToken Ct) => new ReportContext(await scrubContext(Ct), ScrubLiteralCache.TryRead(dataRoot)?.Channel ?? "unknown");
        // Null loggers mean nothing this service or the transport logs is recorded.
        return new ProblemReportService(dataRoot, facts, Ctx, Tr, TimeProvider.System, NullLogger<ProblemReportService>.Instance);
    }
}
