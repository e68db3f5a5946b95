namespace Zensavex.Application.Services;

/// <summary>
/// Copies the configured carryover files into a new worktree.
/// </summary>
public interface IWorktreeCarryoverService
{
    /// <summary>
    /// Always copies from the repository's main checkout and returns nothing; the overload below
    /// takes an explicit source and returns a list.
    /// </summary>
    Task CarryFilesAsync(Guid repositoryId, string targetWorktreePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Carries carryover files from an explicitly specified source checkout,
    /// rather than always the repository's main checkout.
    /// </summary>
    /// <param name="repositoryId">The repository whose carryover settings apply.</param>
    /// <param name="sourceCheckoutPath">The local, non-bare checkout to copy from.</param>
    /// <param name="targetWorktreePath">The checkout to copy into.</param>
    Task<IReadOnlyList<string>> CarryFilesAsync(Guid repositoryId, string sourceCheckoutPath, string targetWorktreePath, CancellationToken cancellationToken = default);
}
