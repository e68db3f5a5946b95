using System.Collections.Immutable;
using System.Text.Json;

using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Merges a pull request through <see cref="IRunPullRequests"/>. <c>with:</c>
/// names the pull request by number and, optionally, repository. Without a
/// number it falls back to the pull requests the run opened, preferring those
/// that are still open. A closed pull request cannot be merged. One that is
/// already merged is left as it is and reported.
///
/// Probed, a re-run proves the merge it would make: every pull request named is
/// already merged, and only then is the effect let go of as already taken.
/// Otherwise the merge runs again.
/// </summary>
public sealed class PrMergeAction(IRunPullRequests pullRequests, IServiceScopeFactory scopes) : IRunAction
{
    public const string Id = "pr.merge";

    /// <summary>The alias the action also answers to for GitLab merge requests.</summary>
    public const string GitLabAlias = "gitlab.mergeMergeRequest";

    private readonly IRunPullRequests _pullRequests = pullRequests;
    private readonly IServiceScopeFactory _scopes = scopes;

    public string Uses => Id;

    public RunActionInfo Info { get; } = new(
        Id,
        "Merge pull request",
        ["pullRequest", "repository", "strategy", "deleteSourceBranch"],
        Writes: true,
        Aliases: [GitLabAlias]);

    private sealed record Target(
        string Repository, Guid RepositoryId, string Id, string? SourceBranch, string? TargetBranch);

    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        var strategy = StrategyOf(request);
        // removeSourceBranch only serves as the default when deleteSourceBranch is absent.
        var deleteSource = ActionArgs.Bool(request.With, "deleteSourceBranch", ActionArgs.Bool(request.With, "removeSourceBranch"));
        var results = new List<RunValue>();
        var merged = new List<string>();

        foreach (var target in await TargetsAsync(request, ct).ConfigureAwait(false))
        {
            var pr = await _pullRequests.GetAsync(target.RepositoryId, target.Id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    $"Pull request {target.Id} of “{target.Repository}” is not visible to Zensavex's account.");
            // A throw here stops the loop, but merges of earlier targets stay done. A re-run finds
            // those as merged and moves past them.
            if (pr.State == PullRequestState.Closed)
            {
                throw new InvalidOperationException(
                    $"Pull request {target.Id} of “{target.Repository}” is closed: it cannot be merged.");
            }

            if (pr.State != PullRequestState.Merged)
            {
                await _pullRequests.MergeAsync(target.RepositoryId, target.Id, strategy, deleteSource, ct).ConfigureAwait(false);
                // Only pull requests merged by this call are listed, so ones already merged stay
                // out of the merged output.
                merged.Add(target.Id);
                // The state is set to merged before the read-back, so a failed or empty read-back
                // still reports the pull request as merged.
                pr = pr with { State = PullRequestState.Merged };
                try
                {
                    // The completed PR carries the merge commit the provider made
                    // of it.
                    pr = await _pullRequests.GetAsync(target.RepositoryId, target.Id, ct).ConfigureAwait(false) ?? pr;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The merge went through; a read-back that fails merely
                    // reports the state the pull request was known in.
                }
            }

            results.Add(Value(target, pr));
        }

        return Output(results, merged);
    }

    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        var results = new List<RunValue>();
        foreach (var target in await TargetsAsync(request, ct).ConfigureAwait(false))
        {
            var pr = await _pullRequests.GetAsync(target.RepositoryId, target.Id, ct).ConfigureAwait(false);
            // One pull request that is unmerged or not visible is enough to return null. The whole
            // step then runs again, and pull requests already merged are skipped there.
            if (pr is null || pr.State != PullRequestState.Merged)
            {
                return null;
            }

            results.Add(Value(target, pr));
        }

        // Nothing was merged by this probe, so the merged list is empty even though every pull
        // request is reported.
        return Output(results, []);
    }

    private async Task<IReadOnlyList<Target>> TargetsAsync(ActionRequest request, CancellationToken ct)
    {
        var links = request.Run.Links.PullRequests;
        var id = ActionArgs.Text(request.With, "pullRequest", "mergeRequest", "id");
        if (id is not null)
        {
            var name = ActionArgs.Text(request.With, "repository", "project");
            if (name is null)
            {
                // When several links share this id, the one added last with a repository decides it.
                var link = links.LastOrDefault(l => l.Id == id && l.RepositoryId is not null) ?? throw new ArgumentException(
                    $"“{request.Uses}” cannot tell the repository of pull request {id}: set with.repository.");
                return [new Target(link.Repository, link.RepositoryId!.Value, id, link.SourceBranch, link.TargetBranch)];
            }

            // The repository named is resolved to its stable id.
            await using var scope = _scopes.CreateAsyncScope();
            var known = await scope.ServiceProvider.GetRequiredService<IRepoService>()
                .ListRepositoriesAsync(ct).ConfigureAwait(false);
            var repository = RunRepositories.Resolve(known, name);
            // Branches are left null here, so Value takes them from the fetched pull request only.
            return [new Target(name, repository.Id, id, null, null)];
        }

        // A link the run holds no repository for (one an agent registered by its URL) is no target.
        var all = links.Where(l => l.Id is not null && l.RepositoryId is not null).ToList();
        // Open pull requests are preferred. Only when none is open are all linked ones taken, so a
        // closed one throws in ExecuteAsync and a merged one is just reported. For example, three
        // links with one open give one target, and three merged or closed links give all three.
        var open = all.Where(l => l.State is not ("merged" or "closed")).ToList();
        var subjects = open.Count > 0 ? open : all;
        if (subjects.Count == 0)
        {
            throw new ArgumentException(
                $"“{request.Uses}” has no pull request to merge: the run opened or adopted none in this cycle.");
        }

        var targets = new List<Target>();
        targets.AddRange(subjects.Select(l => new Target(l.Repository, l.RepositoryId!.Value, l.Id!, l.SourceBranch, l.TargetBranch)));
        return targets;
    }

    private static PrMergeStrategy StrategyOf(ActionRequest request)
    {
        // Matching ignores case, and the strategy defaults to merge. An unknown value is echoed
        // lowercased in the error.
        var strategy = (ActionArgs.Text(request.With, "strategy", "mergeMethod") ?? "merge").ToLowerInvariant();
        return strategy switch
        {
            "merge" or "merge-commit" or "merge_commit" => PrMergeStrategy.Merge,
            "squash" => PrMergeStrategy.Squash,
            "rebase-merge" or "fast-forward" or "rebase" or "ff" => PrMergeStrategy.Rebase,
            _ => throw new ArgumentException(
                $"“{request.Uses}” knows no merge strategy “{strategy}”: use merge, squash or rebase."),
        };
    }

    private static RunValue Value(Target target, PrDto pr) =>
        RunValue.Map(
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

    private static RunValue Output(IReadOnlyList<RunValue> prs, IReadOnlyList<string> merged) =>
        RunValue.Map(
            ("pullRequest", prs.Count > 0 ? prs[0] : RunValue.Null),
            ("pullRequests", RunValue.List(prs)),
            ("merged", RunValue.Texts(merged)));
}
