/*
 * Immutable records carry a review verdict, an optional body, and file-and-line draft comments.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

public record ReviewSubmission(ReviewVerdict Verdict, string? Body, IReadOnlyList<ReviewDraftComment> Comments);

public record ReviewDraftComment(string FilePath, int Line, string Body);
