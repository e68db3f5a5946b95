namespace Zensavex.Domain.Enums;

/// <summary>
/// Success is zero, so a default outcome reads as Success.
/// </summary>
public enum ImageFetchOutcome
{
    /// <summary>The image is on disk.</summary>
    Success = 0,

    /// <summary>
    /// Retrying will never change the answer — the provider refused the token
    /// or the file is gone. Render the placeholder view.
    /// </summary>
    PermanentFailure = 1,

    /// <summary>The provider or network failed this time; retry later.</summary>
    TransientFailure = 2
}
