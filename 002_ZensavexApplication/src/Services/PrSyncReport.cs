namespace Zensavex.Application.Services;

/// <summary>Outcome of a single repository's PR sync pass.</summary>
public record PrSyncReport(int Added, int Updated, int Closed);
