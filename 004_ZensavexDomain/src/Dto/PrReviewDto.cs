using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// A single review on a pull request, as the provider reports it. The aggregated
/// <see cref="Verdict"/> on <see cref="PrDto"/> is derived from a set of these, one per reviewer
/// (the provider's latest overall verdict wins).
/// </summary>
public record PrReviewDto(
    ProviderKind      Provider,
    string            PrExternalId,
    string            ExternalId,
    string?           AuthorExternalId,
    string?           AuthorLogin,
    bool              AuthorIsMe,
    PrReviewVerdict   Verdict,
    DateTimeOffset    SubmittedAt);
