/*
 * Contract that generates a worktree's commit message and reports whether generation is available.
 */
namespace Zensavex.Application.Services;

public interface ICommitMessageGeneratorService
{
    bool IsAvailable { get; }

    Task<string> GenerateAsync(Guid worktreeId, CancellationToken cancellationToken = default);
}
