using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// The seam between the submission service and the one endpoint it talks to.
///
/// Zensavex.Domain has no I/O, so the DTOs carry raw bytes and the implementation
/// owns JSON encoding, gzip, and timeouts. <see cref="ProblemReportUploadResponse"/>
/// deliberately has no reference-number property: the success body never carries
/// a number, and a parse method here would invite a caller to invent one.
/// </summary>
public interface IProblemReportTransport
{
    /// <exception cref="ProblemReportSubmissionException">
    /// Failed, unreachable, timed out, or malformed. Sent either way, since
    /// nothing in the contract makes a receipt conditional on the listener
    /// committing the file.
    /// </exception>
    Task<ProblemReportUploadResponse> UploadAsync(
        ProblemReportUpload upload,
        CancellationToken cancellationToken = default);
}
