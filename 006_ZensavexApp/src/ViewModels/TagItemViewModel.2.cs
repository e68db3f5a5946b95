/*
 * Immutable tag row that copies TagInfo once and exposes ready-made strings for kind, local
 * timestamp and subject.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row in the Tags advanced panel.
/// Pre-formats the timestamp + sha for cheap binding.
/// </summary>
public sealed class TagItemViewModel
{
    public string Name { get; }

    public bool IsAnnotated { get; }

    public string Kind => IsAnnotated ? "annotated" : "lightweight";

    public string TargetSha { get; }

    public string ShortSha { get; }

    public DateTimeOffset? CreatedAt { get; }

    /// <summary>
    /// Converts to the machine's local zone on every read; an instant at 09:05 UTC shows as 11:05
    /// on a UTC+2 machine, and a missing timestamp shows as empty.
    /// </summary>
    public string CreatedAtLocal => CreatedAt is null
        ? string.Empty
        : CreatedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public string? Subject { get; }

    public string SubjectOrEmpty => Subject ?? string.Empty;

    public TagItemViewModel(TagInfo info)
    {
        Name = info.Name;
        IsAnnotated = info.IsAnnotated;
        TargetSha = (string)info.TargetSha;
        ShortSha = info.TargetSha.Short;
        CreatedAt = info.CreatedAt;
        Subject = info.Subject;
    }
}
