using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// Flat read model of a PR comment: enough to render a thread row in a comments list.
/// </summary>
public record PullRequestCommentListItem(
    Guid Id,
    string ExternalId,
    string AuthorLogin,
    bool AuthorIsMe,
    string Body,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string FilePath,
    int? Line,
    string? ThreadId,
    bool IsResolved,
    CommentKind Kind);
