/*
 * Immutable record for one pull request comment, with an optional file path and line, flags
 * relating it to the current user, and IsResolved defaulting to false.
 */
namespace Zensavex.Application.Dto;

public sealed record InboxPrCommentItem(
    string ExternalId,
    string AuthorLogin,
    bool AuthorIsMe,
    string Body,
    DateTime CreatedAt,
    string? FilePath,
    int? Line,
    bool MentionsMe,
    bool IsReplyToMe,
    bool IsResolved = false);
