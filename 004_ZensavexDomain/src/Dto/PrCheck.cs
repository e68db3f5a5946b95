using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// One status check or CI job attached to a PR head.
/// </summary>
public record PrCheck(
    string Name,
    PrCheckState State,
    string Url,
    string Description);
