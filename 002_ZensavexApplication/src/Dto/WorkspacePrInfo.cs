#nullable enable
namespace Zensavex.Application.Dto;

using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

/// <summary>Snapshot of a pull request associated with a workspace.</summary>
public sealed record WorkspacePrInfo(
    Guid Id,
    string ExternalId,
    string Title,
    PullRequestState State,
    string ExternalUrl,
    string TargetBranch,
    Sha SourceSha = default);
