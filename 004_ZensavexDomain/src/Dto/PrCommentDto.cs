using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

/// <summary>
/// A single comment as it came back from the provider.
/// </summary>
public record PrCommentDto(
    ProviderKind Provider,
    string PrExternalId,
    string ExternalId,
    string AuthorExternalId,
    string AuthorLogin,
    bool AuthorIsMe,
    string Body,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? FilePath,
    int? Line,
    string? ThreadId,
    bool IsResolved,
    CommentKind Kind,
    bool ResolutionKnown = true);
