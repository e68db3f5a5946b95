/*
 * Merges pull requests as a run action. ExecuteAsync gets its targets from TargetsAsync, which
 * takes either the one pull request named in the arguments or the current cycle's linked pull
 * requests. It reads each target, refuses a declined one and merges any that is not yet merged,
 * then reads it again. ProbeAsync uses the same targets but merges nothing, and resolves only when
 * all of them are already merged. Both build the same output map through Value and Output.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// <c>pr.merge</c>: merges pull requests — the handed pull request by number, or the cycle's opened or adopted pull requests — with the chosen method, optionally deleting the source branch of each.
/// </summary>
public sealed class PrMergeAction : IRunAction
{
    /// <summary>The action's identifier.</summary>
    public const string Id = "pr.merge";

    /// <summary>The alias the engine reads for <c>gitlab.mergeMergeRequest</c>.</summary>
    public const string GitLabAlias = "gitlab.mergeMergeRequest";

    private readonly IRunPullRequests _pullRequests;
    /// <summary>
    /// TargetsAsync uses this to create an async scope for each repository lookup, and disposes the
    /// scope when the lookup returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    /// <summary>Builds the action over its engine steps.</summary>
    public PrMergeAction(IRunPullRequests pullRequests, IServiceScopeFactory scopes)
    {
        _pullRequests = pullRequests;
        _scopes = scopes;
        // The argument names, the repository-changing flag and the preserved GitLab alias are
        // fixed once, here.
        Info = new RunActionInfo(Id, "Merge pull request",
            ["pullRequest", "repository", "strategy", "deleteSourceBranch"],
            ChangesRepository: true, PreservesAliases: ImmutableArray.Create(GitLabAlias));
    }

    /// <inheritdoc />
    public string Uses => Id;

    /// <inheritdoc />
    public RunActionInfo Info { get; }

    /// <inheritdoc />
    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // The strategy is read before any target, so an unknown strategy throws before anything is
        // merged.
        var strategy = StrategyOf(request);
        // The removeSourceBranch value is only the fallback, so an explicit deleteSourceBranch
        // always wins over it.
        var deleteSource = ActionArgs.Bool(request.With, "deleteSourceBranch",
            ActionArgs.Bool(request.With, "removeSourceBranch", false));
        var results = new List<RunValue>();
        // Only ids merged by this call go in here; pull requests that were already merged still
        // appear in results.
        var merged = new List<string>();
        foreach (var target in await TargetsAsync(request, ct).ConfigureAwait(false))
        {
            // A missing pull request throws partway through the loop, and any targets before it
            // stay merged.
            var pr = await _pullRequests.GetAsync(target.RepositoryId, target.Id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    $"Pull request {target.Id} of “{target.Repository}” is not visible to Zensavex's account.");
            if (pr.State == PullRequestState.Declined)
            {
                throw new InvalidOperationException(
                    $"Pull request {target.Id} of “{target.Repository}” is closed: it cannot be merged.");
            }
            // An already merged pull request is reported without a second merge, so a rerun does
            // not fail on it.
            if (pr.State != PullRequestState.Merged)
            {
                await _pullRequests.MergeAsync(target.RepositoryId, target.Id, strategy, deleteSource, ct).ConfigureAwait(false);
                merged.Add(target.Id);
                // The state is set locally so the reported value shows merged even if the re-read
                // below fails or returns null.
                pr = pr with { State = PullRequestState.Merged };
                // Re-read for the merge commit; a failed or empty read keeps the merged state the merge set.
                try
                {
                    pr = await _pullRequests.GetAsync(target.RepositoryId, target.Id, ct).ConfigureAwait(false) ?? pr;
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            // Value prefers the repository parsed from the pull request's URL, and falls back to
            // the target's branches when the read branches are empty.
            results.Add(Value(target, pr));
        }
        return Output(results, merged);
    }

    /// <inheritdoc />
    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        // Resolvable only with every target already merged.
        var results = new List<RunValue>();
        // The loop returns null at the first target that is missing or not merged, and skips the
        // remaining reads.
        foreach (var target in await TargetsAsync(request, ct).ConfigureAwait(false))
        {
            var pr = await _pullRequests.GetAsync(target.RepositoryId, target.Id, ct).ConfigureAwait(false);
            if (pr is null || pr.State != PullRequestState.Merged)
            {
                return null;
            }
            results.Add(Value(target, pr));
        }
        // The merged list is empty because probing never merges anything.
        return Output(results, []);
    }

    private async Task<IReadOnlyList<Target>> TargetsAsync(ActionRequest request, CancellationToken ct)
    {
        var run = request.Run;
        var links = run.Links.PullRequests;
        // The pull request id is the first of pullRequest, mergeRequest or id that is set.
        if (ActionArgs.Text(request.With, "pullRequest", "mergeRequest", "id") is { } handed)
        {
            if (ActionArgs.Text(request.With, "repository", "project") is { } repository)
            {
                await using var scope = _scopes.CreateAsyncScope();
                var repositories = await scope.ServiceProvider.GetRequiredService<IRepoService>()
                    .ListRepositoriesAsync(ct).ConfigureAwait(false);
                // With an explicit repository the branches are unknown, so the target carries
                // nulls and Value uses the branches read from the pull request.
                var repo = RunRepositories.Resolve(repositories, repository);
                return [new Target(repository, repo.Id, handed, null, null)];
            }
            // The id is matched against links from any cycle and any repository, and the last
            // match wins.
            var adopted = links.LastOrDefault(l => l.Id == handed)
                ?? throw new ArgumentException(
                    $"“{request.Uses}” cannot tell the repository of pull request {handed}: set with.repository.");
            return [new Target(adopted.Repository, adopted.RepositoryId!.Value, handed, adopted.SourceBranch, adopted.TargetBranch)];
        }
        // Of the cycle's pull requests, those neither merged nor closed; with none such, all of the cycle's.
        var cycle = links.Where(l => l.Cycle == run.Cycle).ToList();
        // Example: a cycle with one merged link and one open link yields only the open one. If
        // every link is merged or closed, all of the cycle's links are kept, so ExecuteAsync
        // reports them again and ProbeAsync can resolve.
        var opened = cycle.Where(l => l.State is not "merged" and not "closed").ToList();
        var targets = opened.Count > 0 ? opened : cycle;
        // This is reached only when the run has no links in the current cycle.
        if (targets.Count == 0)
        {
            throw new ArgumentException(
                $"“{request.Uses}” has no pull request to merge: the run opened or adopted none in this cycle.");
        }
        var result = new List<Target>();
        result.AddRange(targets.Select(l => new Target(l.Repository, l.RepositoryId!.Value, l.Id, l.SourceBranch, l.TargetBranch)));
        return result;
    }

    /// <summary>Maps the merge method the delivery names onto the domain strategy.</summary>
    private static PrMergeStrategy StrategyOf(ActionRequest request)
    {
        // With no strategy given this defaults to a merge commit, and lowercasing lets "Squash"
        // match "squash".
        var text = (ActionArgs.Text(request.With, "strategy", "mergeMethod") ?? "merge").ToLowerInvariant();
        return text switch
        {
            "merge" or "merge-commit" or "merge_commit" => PrMergeStrategy.MergeCommit,
            "squash" => PrMergeStrategy.Squash,
            "rebase-merge" or "fast-forward" or "rebase" or "ff" => PrMergeStrategy.Rebase,
            _ => throw new ArgumentException(
                $"“{request.Uses}” knows no merge strategy “{text}”: use merge, squash or rebase.")
        };
    }

    /// <summary>The run's view of one merged pull request.</summary>
    private static RunValue Value(Target target, global::Zensavex.Domain.Dto.PrDto pr) => RunValue.Map(
        ("provider", RunValue.Of(pr.Provider.ToString().ToLowerInvariant())),
        ("repository", RunValue.Of(RunLinkBook.RepositoryOf(pr.ExternalUrl) ?? target.Repository)),
        ("repositoryId", RunValue.Of(target.RepositoryId.ToString())),
        ("id", RunValue.Of(pr.ExternalId)),
        ("url", RunValue.Of(pr.ExternalUrl)),
        ("headSha", RunValue.Of(string.IsNullOrEmpty(pr.SourceSha) ? null : pr.SourceSha)),
        ("mergeCommitSha", RunValue.Of(pr.MergeCommitSha)),
        ("state", RunValue.Of(PrOpenAction.StateOf(pr.State))),
        ("sourceBranch", RunValue.Of(string.IsNullOrEmpty(pr.SourceBranch) ? target.SourceBranch : pr.SourceBranch)),
        ("targetBranch", RunValue.Of(string.IsNullOrEmpty(pr.TargetBranch) ? target.TargetBranch : pr.TargetBranch)),
        ("title", RunValue.Of(pr.Title)));

    /// <summary>
    /// One pull request to merge: its repository name and id, its number, and the branches known
    /// from the run's link, which are null when the target was given explicitly.
    /// </summary>
    private sealed record Target(
        string Repository, Guid RepositoryId, string Id, string? SourceBranch, string? TargetBranch);

    /// <summary>
    /// pullRequest holds the first result, or Null when the list is empty.
    /// </summary>
    private static RunValue Output(IReadOnlyList<RunValue> prs, IReadOnlyList<string> merged) => RunValue.Map(
        ("pullRequest", prs.Count > 0 ? prs[0] : RunValue.Null),
        ("pullRequests", RunValue.List(prs)),
        ("merged", RunValue.Texts(merged)));
}
