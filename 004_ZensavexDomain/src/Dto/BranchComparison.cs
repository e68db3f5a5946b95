using System.Collections.Generic;
using System.Linq;

namespace Zensavex.Domain.Dto;

/// <summary>
/// The flat payload behind the branch comparison view.
/// </summary>
/// <param name="BaseRef">
/// The branch being compared against, as given.
/// </param>
/// <param name="HeadRef">
/// The branch being compared, as given.
/// </param>
/// <param name="MergeBaseSha">
/// The nearest common ancestor's SHA; empty when the two refs share no
/// history.
/// </param>
/// <param name="Commits">
/// Commits reachable from <paramref name="HeadRef"/> but not from
/// <paramref name="BaseRef"/>.
/// </param>
/// <param name="ChangedFiles">
/// The paths changed between the two sides of the comparison.
/// </param>
public sealed record BranchComparison(
	string BaseRef,
	string HeadRef,
	string MergeBaseSha,
	IReadOnlyList<ReflogEntry> Commits,
	IReadOnlyList<string> ChangedFiles);
