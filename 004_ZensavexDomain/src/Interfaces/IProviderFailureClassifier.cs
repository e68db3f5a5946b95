using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Sorts an error thrown by a provider call into the account problem it stands for; null when the
/// error is none of them.
/// </summary>
public interface IProviderFailureClassifier
{
    ProviderFailure? Classify(Exception exception);
}
