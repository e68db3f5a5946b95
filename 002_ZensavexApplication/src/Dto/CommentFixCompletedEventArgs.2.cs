namespace Zensavex.Application.Dto;

/// <summary>
/// Payload for the event raised when a comment fix job completes.
/// </summary>
public sealed class CommentFixCompletedEventArgs : EventArgs
{
    /// <summary>
    /// Values are copied into get-only properties, so handlers cannot change the payload seen by
    /// later handlers.
    /// </summary>
    public CommentFixCompletedEventArgs(
        Guid commentFixJobId,
        Guid commentId,
        string prExternalId,
        string suggestionPath)
    {
        // CommentFixCompletedEventArgs carries both job and comment ids, so a handler can match
        // the finished fix to the review comment it answers.
        CommentFixJobId = commentFixJobId;
        CommentId = commentId;
        PrExternalId = prExternalId;
        SuggestionPath = suggestionPath;
    }

    public Guid CommentFixJobId { get; }
    public Guid CommentId { get; }
    public string PrExternalId { get; }
    public string SuggestionPath { get; }
}
