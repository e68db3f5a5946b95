using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>Submodule operations (git submodule). Repo-scoped — all resolved from the main checkout.</summary>
public sealed class SubmoduleService : ISubmoduleService
{
    private readonly IMainCheckoutResolver _mainCheckout;
    private readonly IGitSubmodules _git;

    public SubmoduleService(IMainCheckoutResolver mainCheckout, IGitSubmodules git)
        => (_mainCheckout, _git) = (mainCheckout, git);

    /// <summary>Lists the repo's submodules with initialized / dirty / url-drift status.</summary>
    public async Task<IReadOnlyList<SubmoduleInfo>> GetAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var path = await _mainCheckout.RequireMainCheckoutPathAsync(repositoryId, cancellationToken);
        return await _git.GetSubmodulesAsync(path, cancellationToken);
    }

    /// <summary>git submodule init — registers all declared submodules in config.</summary>
    public async Task InitAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var path = await _mainCheckout.RequireMainCheckoutPathAsync(repositoryId, cancellationToken);
        await _git.InitSubmodulesAsync(path, cancellationToken);
    }

    /// <summary>git submodule update — checks out the recorded commits, optionally initializing and recursing.</summary>
    public async Task UpdateAsync(Guid repositoryId, bool init, bool recursive, CancellationToken cancellationToken = default)
    {
        var path = await _mainCheckout.RequireMainCheckoutPathAsync(repositoryId, cancellationToken);
        await _git.UpdateSubmodulesAsync(path, init, recursive, cancellationToken);
    }

    /// <summary>git submodule sync — re-writes submodule remote URLs from .gitmodules into .git/config.</summary>
    public async Task SyncAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        var path = await _mainCheckout.RequireMainCheckoutPathAsync(repositoryId, cancellationToken);
        await _git.SyncSubmodulesAsync(path, cancellationToken);
    }
}
