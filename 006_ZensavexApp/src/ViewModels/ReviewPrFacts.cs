using Zensavex.Domain.ValueObjects;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The pull-request facts of one review read of a workspace branch (written from its callers:
/// <see cref="WorktreeNodeViewModel"/> builds it from a <c>WorkspaceReview</c>, <see cref="CreatePrGate"/> reads it).
/// </summary>
public sealed record ReviewPrFacts(bool BaseResolved, int UncommittedCount, Sha? HeadSha);
