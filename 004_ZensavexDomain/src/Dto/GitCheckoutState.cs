using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>
/// Snapshot of a git checkout's HEAD. <see cref="HeadSha"/> is absent on an
/// unborn checkout.
/// </summary>
public sealed record GitCheckoutState(
    Sha? HeadSha,
    string? BranchName,
    int ChangedEntryCount)
{
    /// <summary>True for an unborn checkout with no commits.</summary>
    public bool IsUnborn => HeadSha is null;

    /// <summary>
    /// True when HEAD is detached — pinned to a commit rather than on a branch.
    /// An unborn checkout also reports no branch but is not detached.
    /// </summary>
    public bool IsDetached => HeadSha is not null && BranchName is null;

    /// <summary>True when the index or working tree differs from HEAD.</summary>
    public bool IsDirty => ChangedEntryCount > 0;
}
