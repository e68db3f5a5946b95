using System.Security.Cryptography;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>The settings-level side of an install's placement.</summary>
/// <remarks>
/// <para>
/// <see cref="ILocalScopeCarryService"/>. Answers the three questions a placement carries beyond
/// the files (which, never CLI-side state): whether Local scope's settings already reach this
/// worktree, is a carried <c>enabledPlugins</c> entry what is putting it there, and the carry
/// itself — the shared settings' whole plugin and flag state, written into the worktree's local
/// settings file, so that Local scope really means Local.
/// </para>
/// </remarks>
public interface ILocalScopeCarryService
{
    /// <summary>
    /// Answers whether Local scope's settings already reach the worktree and whether a carried
    /// enabledPlugins entry is what puts them there; sharedByClaude tells it whether Claude shares
    /// settings with this worktree.
    /// </summary>
    Task<LocalCarryStatus> GetStatusAsync(
        Guid repositoryId,
        string worktreePath,
        bool sharedByClaude,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies every top-level shared setting the record keeps (credentials and hooks among them), a
    /// settings key at a time so the rest of the file stays byte-for-byte whatever Claude wrote.
    /// </summary>
    Task<string?> CarryLocalSettingsAsync(Guid repositoryId, CancellationToken cancellationToken = default);
}
