using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>A tag as returned by GitHub's <c>/repos/{owner}/{repo}/tags</c> endpoint.</summary>
/// <param name="Name">Bare tag name (GitHub does not include the <c>refs/tags/</c> prefix here).</param>
/// <param name="IsAnnotated">True for annotated (<c>object.type == "tag"</c>), false for lightweight (<c>"commit"</c>).</param>
/// <param name="TargetSha">Commit the tag points at (resolved through the annotation layer for annotated tags).</param>
/// <param name="CreatedAt">Tagger timestamp for annotated tags; <see langword="null"/> for lightweight tags.</param>
/// <param name="Subject">First line of the annotation message; <see langword="null"/> for lightweight tags.</param>
public record TagInfo(
    string Name,
    bool IsAnnotated,
    Sha TargetSha,
    DateTimeOffset? CreatedAt,
    string? Subject);
