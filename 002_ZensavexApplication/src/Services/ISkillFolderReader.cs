namespace Zensavex.Application.Services;

// Read-only browse of one installed skill's folder: a flat recursive listing
// for the tree, and size-capped text previews for the shared file preview.
// No writes, no link following, and no path leaves the skill directory — the
// relative-path guard is the structural safeguard, mirroring SkillDiffer.
// Consumed by the skills viewer; the two scaffolding ops follow
// as separate methods+requests in a later release.
public interface ISkillFolderReader
{
    /// <summary>
    /// Recursive listing of everything under skillDirectory, without following links.
    /// </summary>
    Task<SkillFolderListing> ListAsync(string skillDirectory, CancellationToken ct = default);
    /// <summary>
    /// relativePath must stay inside skillDirectory; the guard refuses any path that leaves it.
    /// Previews are size-capped.
    /// </summary>
    Task<SkillFilePreview> ReadAsync(string skillDirectory, string relativePath, CancellationToken ct = default);
}
