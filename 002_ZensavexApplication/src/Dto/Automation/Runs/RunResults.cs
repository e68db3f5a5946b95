namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// What a decided ingress did: whether it was accepted, whether it was a duplicate, and the run it targeted.
/// </summary>
public sealed record IngressResult(bool Accepted, bool Duplicate, string? RunId);

/// <summary>
/// What a decided start did. <see cref="Refusal"/> is a caller-facing sentence, never rendered on the run.
/// </summary>
public sealed record StartResult(string? RunId, string? Refusal);
