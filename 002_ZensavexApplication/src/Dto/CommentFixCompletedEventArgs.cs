/*
 * Event argument type that copies its four constructor values into get-only properties, so every
 * handler reads the same fixed values.
 */
namespace Zensavex.Application.Dto;

public sealed class CommentFixCompletedEventArgs(
    Guid commentFixJobId,
    Guid commentId,
    string prExternalId,
    string suggestionPath) : EventArgs
{
    public Guid CommentFixJobId { get; } = commentFixJobId;
    public Guid CommentId { get; } = commentId;
    public string PrExternalId { get; } = prExternalId;
    public string SuggestionPath { get; } = suggestionPath;
}
