using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// The one door every copy of an issue's images to disk goes through.
///
/// Deliberately not <see cref="IIssueTrackerAutomation"/>: fetching renders
/// nothing and writes nothing, so it has no reason to know how a description
/// is shaped, which placeholders exist, or what a comment is. It takes
/// references already in provider-neutral form (<see cref="IssueImageRef"/>)
/// and answers with the same. The caller — <c>IssueImageStore</c>, very
/// shortly — learns where each one landed from the result rather than
/// re-deriving a key it could have gotten wrong.
///
/// What lives behind it, and what a caller is entitled to rely on:
///  - ADO release-graph shares are translated to the archive API inside this
///    door and nowhere else. No caller handles one today, so the bug is
///    reachable only through a future caller bypassing the store — which is
///    exactly who this seam exists to stop.
///  - RFC 7807 problem-details bodies are normalized here rather than leaking
///    <c>title</c>/<c>detail</c> off every place that catches an HTTP failure.
///  - <c>NotFound</c> closes the loop the pre-render prefetch left open:
///    a detail grip on an uncached image sent the user to the tracker as if
///    Zensavex had nothing to offer, when it does. Closing that loop is why the
///    prefetch's own exclusion of it costs the clipboard copy nothing.
/// </summary>
public interface IIssueImageFetcher
{
    /// <summary>
    /// Fetches the images concurrently (bounded), starting at the limit (ADR
    /// 0056) the clipboard copy holds to the thresholds its warning names.
    /// The batch does not stop at the first failure: the two lowest numbers
    /// cover a misconfigured token and a deleted source, and stopping would
    /// hide both behind whichever failure happened to complete first.
    /// </summary>
    Task<IReadOnlyList<FetchedImage>> FetchAsync(
        ProviderKind provider,
        string baseUrl,
        string token,
        IReadOnlyList<IssueImageRef> images,
        CancellationToken cancellationToken = default);
}
