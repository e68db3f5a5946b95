using Zensavex.Domain.Dto;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One inline comment queued in the PR window's review form (file, line, body) until the review
/// is submitted; written from its callers in <see cref="PrCommentsWindowViewModel"/> and the
/// window's draft list.
/// </summary>
public sealed class ReviewDraftCommentViewModel(string filePath, int line, string body)
{
    public string FilePath { get; } = filePath;

    public int Line { get; } = line;

    public string Body { get; } = body;

    /// <summary>"path:line", as the draft list shows it.</summary>
    public string Location => $"{FilePath}:{Line}";

    public ReviewDraftComment ToDraftComment() => new(FilePath, Line, Body);
}
