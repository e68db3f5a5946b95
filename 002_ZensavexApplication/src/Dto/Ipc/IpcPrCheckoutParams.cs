namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Parameters for a <c>pr.checkout</c> RPC. Resolves the pull request to a
/// row in Zensavex's local-first model and either picks an existing
/// pull-request worktree (dedup) or spawns a new one. The returned result
/// carries the chosen worktree so the CLI can immediately issue
/// <c>agent.session.start</c> / <c>ipc.focusWindow</c> against the
/// returned path without a second <c>worktree.list</c> round-trip.
/// </summary>
/// <param name="PullRequestId">The PR id as Zensavex knows it.</param>
public sealed record IpcPrCheckoutParams(Guid PullRequestId);
