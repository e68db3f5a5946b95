namespace Zensavex.Domain.Dto;

/// <summary>
/// The short-name parts of a branch's configured upstream, for a branch
/// that has one. Mirrors what the user sees via <c>git branch -vv</c>
/// (e.g. <c>[origin/main]</c>).
/// </summary>
/// <param name="RemoteName">
/// The remote's short name as configured, e.g. <c>origin</c>.
/// </param>
/// <param name="RemoteBranch">
/// The branch's short name on that remote, e.g. <c>main</c>; it may
/// contain slashes.
/// </param>
public sealed record BranchUpstream(
	string RemoteName,
	string RemoteBranch)
{
	/// <summary>
	/// The <c>remote/branch</c> form <c>git branch -vv</c> prints
	/// (e.g. <c>origin/main</c>).
	/// </summary>
	public string TrackingRef => this.RemoteName + "/" + this.RemoteBranch;
}
