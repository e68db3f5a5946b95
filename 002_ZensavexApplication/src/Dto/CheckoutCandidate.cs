namespace Zensavex.Application.Dto;

/// <summary>
/// One checkout a branch can be inspected in, for the merge picker. Carries
/// what the picker ranks by and decides enabled-or-not on, which is none of
/// the UI's business to work out.
/// </summary>
public readonly record struct CheckoutCandidate(
    Guid Id,
    string Path,
    string BranchName,
    bool IsPrimary,
    bool IsAgentWorkspace,
    bool IsDesignatedMain = false);
