namespace Zensavex.Application.Services;

/// <summary>
/// A comment a sync just brought in, summarised for a notification — never the full body, since
/// the complete text only ever lives in the database and the `comment_document_metadata` catalog.
/// </summary>
/// <param name="Id">The comment's id, so a caller can deep-link back to it.</param>
/// <param name="ExternalId">GitHub's id for the comment.</param>
/// <param name="AuthorLogin">Who wrote it.</param>
/// <param name="BodySnippet">A short, single-line slice of the body for a notification — never the full text.</param>
public record NewCommentSummary(Guid Id, string ExternalId, string? AuthorLogin, string BodySnippet);

/// <summary>
/// The outcome of a comment sync. A caller that needs to know what a sync touched — a notification
/// gate, say — needs something it can actually read.
/// </summary>
public record CommentSyncReport(int Added, int Updated, IReadOnlyList<NewCommentSummary> NewComments)
{
    /// <summary>A report for a sync that touched no comment — the conservative default for a sync that yields nothing.</summary>
    public CommentSyncReport(int Added, int Updated)
        : this(Added, Updated, Array.Empty<NewCommentSummary>())
    {
    }
}
