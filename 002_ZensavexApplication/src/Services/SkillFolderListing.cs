namespace Zensavex.Application.Services;

/// <summary>A page of a skill folder's shipped-file listing.</summary>
/// <param name="Unreadable">True when the root itself could not be enumerated — a distinct state from "nothing to show".</param>
/// <param name="MoreIsLowerBound">True when <see cref="MoreCount"/> was cut short at the counting cap.</param>
public sealed record SkillFolderListing(
    IReadOnlyList<SkillFileEntry> Entries,
    int MoreCount,
    bool MoreIsLowerBound,
    bool Unreadable);
