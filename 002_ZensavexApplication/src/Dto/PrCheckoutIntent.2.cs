namespace Zensavex.Application.Dto;

/// <summary>
/// Wrapper DTO for PR checkout intent, providing the shape the frontend expects.
/// </summary>
public sealed record PrCheckoutIntent(string RemoteName, string SourceRef, string PreferredBranch, string TargetBranch, string ExternalId);
