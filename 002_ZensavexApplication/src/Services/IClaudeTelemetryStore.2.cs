namespace Zensavex.Application.Services;

/// <summary>
/// In-memory telemetry keyed three ways: a launch by its id or its tab key, a session by session
/// id, and a segment by the session plus launch pair.
/// </summary>
public interface IClaudeTelemetryStore
{
    /// <summary>
    /// A launch must be registered before its token passes IsKnownToken, because exporter posts
    /// never create launches.
    /// </summary>
    void RegisterLaunch(ClaudeTelemetryLaunch launch);
    /// <summary>
    /// The launch stays known after closing so its exit-time flush is still accepted.
    /// </summary>
    void MarkLaunchClosed(string tabKey);
    /// <summary>
    /// Returns null when no launch was registered for the tab.
    /// </summary>
    ClaudeTelemetryLaunch? GetLaunchForTab(string tabKey);
    ClaudeTelemetryLaunch? GetLaunch(string launchId);

    /// <summary>
    /// Whether the token identifies a registered launch — live or closed. The event
    /// route is unauthenticated (a plain HTTP exporter cannot sign its POSTs), so
    /// unknown tokens are dropped before they touch the store; a closed launch
    /// still accepts its own flush so the exit-time records land. No launch is
    /// ever created by an exporter POST.
    /// </summary>
    bool IsKnownToken(string token);

    /// <summary>
    /// Callers drop batches whose token fails IsKnownToken before passing them here.
    /// </summary>
    void Record(IReadOnlyList<ClaudeApiRequestEvent> events);

    /// <summary>
    /// The provider-wide session's totals; untrusted until SessionLinked fires
    /// (the host then re-reads under the new id).
    /// </summary>
    ClaudeTelemetrySession? GetSession(string sessionId);
    /// <summary>
    /// A segment is one launch's share of a provider session; null when that pair was never
    /// recorded.
    /// </summary>
    ClaudeTelemetrySegment? GetSegment(string sessionId, string launchId);

    /// <summary>
    /// Subscribers re-read totals on change; session totals are not trusted until SessionLinked has
    /// fired.
    /// </summary>
    event EventHandler<ClaudeTelemetryChange>? Changed;
}
