using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Runs;

// Pull-request operations pinned to an account and a project only: pull-request read, publication,
// and pull-request creation carry the address an event carried. Tests substitute a test reader.
public interface IPinnedPullRequests
{
    /// <summary>
    /// Pushes with the pin's account and project, not the local repository's own remote settings.
    /// </summary>
    Task<string> PushPinnedAsync(ExternalPushPin pin, string worktreePath, string branch);

    /// <summary>
    /// Matches by branch so an already open pull request is reused rather than opened twice.
    /// </summary>
    Task<PrDto> FindForBranchAsync(ExternalPushPin pin, string branch, CancellationToken ct);
    Task<PrDto> GetAsync(ExternalPushPin pin, string externalId, CancellationToken ct);
    Task<PrWriteResult> OpenAsync(ExternalPushPin pin, CreatePrRequest request, CancellationToken ct);
}
