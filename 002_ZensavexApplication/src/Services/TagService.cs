/*
 * Runs tag operations on a repository identified by id. Each method resolves the repository's path
 * through IGitContextResolver and then makes a single call to IGitTags with that path. No state is
 * held beyond the two injected collaborators, and tag names, target SHA, message and remote name
 * are passed on without checks.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

public sealed class TagService : ITagService
{
    private readonly IGitContextResolver _context;
    private readonly IGitTags _git;

    public TagService(IGitContextResolver context, IGitTags git)
    {
        _context = context;
        _git = git;
    }

    public async Task<IReadOnlyList<TagInfo>> ListAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveRepoPathAsync(repositoryId, cancellationToken);
        return await _git.ListTagsAsync(path, cancellationToken);
    }

    /// <summary>
    /// targetSha and message are optional, and null values go to CreateTagAsync unchanged, so the
    /// choice of target and kind of tag rests with it.
    /// </summary>
    public async Task CreateAsync(
        Guid repositoryId,
        string tagName,
        string? targetSha,
        string? message,
        CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveRepoPathAsync(repositoryId, cancellationToken);
        await _git.CreateTagAsync(path, tagName, targetSha, message, cancellationToken);
    }

    public async Task DeleteAsync(Guid repositoryId, string tagName, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveRepoPathAsync(repositoryId, cancellationToken);
        await _git.DeleteTagAsync(path, tagName, cancellationToken);
    }

    /// <summary>
    /// The remote is named by the caller rather than taken from the repository's stored remotes, as
    /// SyncService does.
    /// </summary>
    public async Task PushAsync(
        Guid repositoryId,
        string remoteName,
        string tagName,
        CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveRepoPathAsync(repositoryId, cancellationToken);
        await _git.PushTagAsync(path, remoteName, tagName, cancellationToken);
    }

    public async Task PushAllAsync(
        Guid repositoryId,
        string remoteName,
        CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveRepoPathAsync(repositoryId, cancellationToken);
        await _git.PushAllTagsAsync(path, remoteName, cancellationToken);
    }
}
