using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Lists and reads the files of a skill folder.
/// </summary>
public interface ISkillFolderReader
{
    /// <summary>
    /// Lists the files of one skill directory.
    /// </summary>
    Task<SkillFolderListing> ListAsync(string skillDirectory, CancellationToken ct = default);
    /// <summary>
    /// relativePath is relative to skillDirectory.
    /// </summary>
    Task<SkillFilePreview> ReadAsync(string skillDirectory, string relativePath, CancellationToken ct = default);
}
