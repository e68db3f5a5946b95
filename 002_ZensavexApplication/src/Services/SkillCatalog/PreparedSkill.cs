namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// Result of staging a skill catalog entry for review.
/// </summary>
/// <param name="Entry">The catalog entry the preparation was performed for.</param>
/// <param name="StagingRoot">
/// Application-local folder holding the source clone for the preparation.
/// </param>
/// <param name="Folder">Resolved skill folder relative to <paramref name="StagingRoot"/>.</param>
/// <param name="Name">Display name parsed from <c>SKILL.md</c>; falls back to the folder leaf.</param>
/// <param name="License">License verdict for the cloned content.</param>
/// <param name="Files">Number of regular files staged inside <paramref name="Folder"/>.</param>
/// <param name="Executables">Relative paths to staged executable scripts (sorted).</param>
/// <param name="ContentSha256">Canonical content hash for lock-file provenance.</param>
public sealed record PreparedSkill(
    CatalogEntry Entry,
    string StagingRoot,
    string Folder,
    string Name,
    SkillLicenseVerdict License,
    int Files,
    IReadOnlyList<string> Executables,
    string ContentSha256);
