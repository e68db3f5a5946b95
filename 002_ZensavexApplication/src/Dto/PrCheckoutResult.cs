namespace Zensavex.Application.Dto;

/// <summary>
/// Wrapper DTO for PR checkout result, providing the shape the frontend expects.
/// </summary>
public record PrCheckoutResult(Guid WorktreeId, string WorktreePath, string BranchName, bool AlreadyExisted);
