using Zensavex.Application.Dto.Automation.Triggers;

namespace Zensavex.Application.Services.Automation.Triggers;

// Classifies a reply against its run's question set and, on the model path only, extracts a
// requested value. Unavailable is a declared outcome, never an exception.
public interface IReplyExtractor
{
    /// <summary>
    /// Returns the declared unavailable outcome, so the caller never needs to catch.
    /// </summary>
    string Unavailable();
    /// <summary>
    /// Only the model path extracts a value; other outcomes only classify.
    /// </summary>
    Task<ReplyExtraction> ExtractAsync(ReplyExtractionRequest request, CancellationToken ct);
}
