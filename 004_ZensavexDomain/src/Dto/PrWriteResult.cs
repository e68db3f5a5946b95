namespace Zensavex.Domain.Dto;

/// <summary>
/// Outcome of a create or update call against the PR service.
/// </summary>
public record PrWriteResult(string ExternalId, string ExternalUrl);
