using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// One bounded POST carrying no Zensavex credential, with an explicit timeout. Raises
/// <see cref="ProblemReportConfigurationException"/> when the destination or its credential is
/// unconfigured — nothing to send to is not a transport failure, and the preview must explain it
/// rather than saying the network was down.
/// </summary>
public interface IProblemReportTransport
{
    /// <summary>
    /// A missing destination raises ProblemReportConfigurationException rather than counting as a
    /// transport failure.
    /// </summary>
    Task<ProblemReportUploadResponse> UploadAsync(ProblemReportUpload upload, CancellationToken cancellationToken = default);
}
