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
/// Opens a pull (or merge) request from the run's branch into its target
/// branch. It does this on every repository the step names, or else on every
/// repository the run holds a <c>run</c> work tree in.
///
/// A branch with commits ahead of its target is pushed first. A proposal
/// that already exists for the branch is adopted instead of opening a second
/// one, unless it was merged or closed and <c>newIfMerged</c> is set.
///
/// The step also answers to the legacy <c>gitlab.openMergeRequest</c>
/// reference. Its output then carries an <c>mr</c> map as well.
/// </summary>
public sealed class PrOpenAction : IRunAction
{
    private readonly IRunPullRequests pullRequests;
    private readonly IServiceScopeFactory scopes;

    public const string Id = "pr.open";

    public const string GitLabAlias = "gitlab.openMergeRequest";

    public PrOpenAction(
        IRunPullRequests pullRequests,
        IServiceScopeFactory scopes)
    {
        this.pullRequests = pullRequests;
        this.scopes = scopes;

        Info = new RunActionInfo(
            Id,
            "Open pull request",
            ImmutableArray.Create(
                "repository", "repositories",
                "sourceBranch", "targetBranch",
                "title", "body", "draft", "newIfMerged"),
            Owned: true,
            Aliases: ImmutableArray.Create(GitLabAlias));
    }

    public string Uses => Id;

    public RunActionInfo Info { get; }

    /// <summary>
    /// Each target is handled in turn and the step fails as a whole only when no proposal comes out
    /// of any of them. A request naming one repository with nothing ahead fails there and then,
    /// with that repository's name in the message.
    /// </summary>
    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        var targets = await TargetsAsync(request, ct).ConfigureAwait(false);
        var newIfMerged = ActionArgs.Bool(request.With, "newIfMerged");

        var opened = new List<RunValue>();
        var skipped = new List<string>();

        foreach (var target in targets)
        {
            // ahead stays null when there is no work tree. A null never equals 0, so such a target
            // is neither pushed nor skipped and goes straight on to open a proposal.
            int? ahead = null;
            if (target.Worktree is { } worktree)
            {
                ahead = await pullRequests
                    .CommitsAheadAsync(target.Repository.Id, worktree.Path, target.Branch, target.TargetBranch, ct)
                    .ConfigureAwait(false);

                // Publish first: the forge refuses a proposal whose head SHA
                // it cannot see, and a run whose work is only local has not
                // reported anything yet.
                if (worktree is { } w && ahead != 0)
                    await pullRequests.PushBranchAsync(target.Repository.Id, w.Path, target.Branch)
                        .ConfigureAwait(false);
            }

            var existing = await pullRequests
                .FindForBranchAsync(target.Repository.Id, target.Branch, ct)
                .ConfigureAwait(false);

            // An existing proposal is adopted while open or draft. A merged or closed one is also
            // adopted unless newIfMerged is set, in which case a fresh proposal is opened next to
            // it.
            if (existing is not null && (IsLive(existing.State) || !newIfMerged))
            {
                opened.Add(PrValue(target, existing, adopted: true));
                continue;
            }

            // A work tree with no commits ahead has nothing to open: the sole
            // target fails, one among several is skipped.
            if (ahead == 0)
            {
                // With several targets, one with nothing ahead is only recorded under "skipped".
                // The step still fails at the end if every target was skipped.
                if (targets.Count == 1)
                    throw new InvalidOperationException(
                        $"“{target.Name}” has no commits on “{target.Branch}” that " +
                        $"“{target.TargetBranch}” lacks: there is nothing to open.");

                skipped.Add(target.Name);
                continue;
            }

            // The title falls back to DefaultTitle, and the body reads either "body" or
            // "description".
            var created = await pullRequests.OpenAsync(
                    target.Repository.Id,
                    new CreatePrRequest(
                        ActionArgs.Text(request.With, "title")
                            ?? DefaultTitle(request.Run, target.Branch),
                        ActionArgs.Text(request.With, "body", "description"),
                        target.Branch,
                        target.TargetBranch,
                        ActionArgs.Bool(request.With, "draft")),
                    ct)
                .ConfigureAwait(false);

            // The write result carries no SHA: read the proposal back so the
            // output can carry its head; fall back to the write result.
            PrDto? read = null;
            // A failed read-back is swallowed, so an opened proposal is still reported.
            // Cancellation is the one failure that passes through.
            try
            {
                read = await pullRequests.GetAsync(target.Repository.Id, created.ExternalId, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            opened.Add(read is not null ? PrValue(target, read, adopted: false) : CreatedValue(target, created));
        }

        // This fires only when every target was skipped. Any adopted proposal counts as opened.
        if (opened.Count == 0)
            throw new InvalidOperationException(
                "No repository has commits on the run's branch: there is nothing to open.");

        return Output(request, opened, skipped);
    }

    /// <summary>
    /// ProbeAsync returns a result only when the step is already settled. That means no target has
    /// a work tree and every target has a proposal that would be adopted.
    /// </summary>
    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        // Resolving targets can throw, exactly as in ExecuteAsync, for a missing repository or
        // branch.
        var targets = await TargetsAsync(request, ct).ConfigureAwait(false);
        var newIfMerged = ActionArgs.Bool(request.With, "newIfMerged");
        var found = new List<RunValue>();

        foreach (var target in targets)
        {
            // A work tree may hold work still to publish: not settled.
            if (target.Worktree is not null) return null;

            var existing = await pullRequests
                .FindForBranchAsync(target.Repository.Id, target.Branch, ct)
                .ConfigureAwait(false);

            if (existing is null || (!IsLive(existing.State) && newIfMerged)) return null;

            // Settled only when every repository already has its proposal.
            found.Add(PrValue(target, existing, adopted: true));
        }

        // Targets are never empty when resolution succeeds, so this null guards only the Output
        // call, which reads prs[0].
        return found.Count == 0 ? null : Output(request, found, Array.Empty<string>());
    }

    /// <summary>Resolves the repositories to open proposals on: <c>repositories</c>, else the singular <c>repository</c> (or <c>project</c>), else every repository the run holds a <c>run</c> work tree in.</summary>
    private async Task<IReadOnlyList<Target>> TargetsAsync(ActionRequest request, CancellationToken ct)
    {
        var run = request.Run;
        var with = request.With;

        // Names given under "repositories" win outright, and the singular keys are then ignored.
        var names = ActionArgs.Texts(with, "repositories").ToList();

        if (names.Count == 0)
        {
            var single = ActionArgs.Text(with, "repository", "project");
            if (single is not null) names.Add(single);
        }

        if (names.Count == 0)
            names.AddRange(run.Context.Worktrees
                .Where(w => w.Mode == "run")
                .Select(w => w.Repository)
                .Distinct(StringComparer.OrdinalIgnoreCase));

        if (names.Count == 0)
            throw new ArgumentException(
                $"“{request.Uses}” names no repository and the run has no workspace: set with.repository.");

        IReadOnlyList<RepositoryListItem> repositories;
        // The repository service is resolved per call from a fresh scope. This lets the step hold
        // a scoped service without capturing it, and the scope is disposed before the loop.
        await using (var scope = scopes.CreateAsyncScope())
        {
            var repoService = scope.ServiceProvider.GetRequiredService<IRepoService>();
            repositories = await repoService.ListRepositoriesAsync(ct).ConfigureAwait(false);
        }

        var targets = new List<Target>();

        // The order of targets follows the order of the names. That order decides which proposal
        // becomes "pullRequest" and the top-level "url".
        foreach (var name in names)
        {
            var repository = RunRepositories.Resolve(repositories, name);

            // Resolved means resolved: two spellings of one project collapse
            // to one proposal.
            if (targets.Any(t => t.Repository.Id == repository.Id)) continue;

            var worktree = WorktreeOf(run, repository.Id, name);
            // An explicit source branch applies to every target alike. Without one, each
            // repository falls back to its own work tree's branch, then to the run's branch.
            var branch = ActionArgs.Text(with, "sourceBranch", "branch")
                         ?? worktree?.Branch
                         ?? run.Context.Branch
                         ?? throw new ArgumentException(
                             $"“{request.Uses}” has no branch for “{name}”: set with.sourceBranch.");

            // An explicit target branch also applies to all targets. Otherwise each repository
            // uses its own default branch.
            var target = ActionArgs.Text(with, "targetBranch", "target")
                         ?? repository.DefaultBranch
                         ?? throw new ArgumentException(
                             $"“{request.Uses}” has no target branch for “{name}”: set with.targetBranch.");

            targets.Add(new Target(name, repository, worktree, branch, target));
        }

        return targets;
    }

    /// <summary>The run's work tree for a repository: the last <c>run</c> one recorded for it, else the last one of any mode recorded for it.</summary>
    internal static RunWorktree? WorktreeOf(AutomationRun run, Guid repositoryId, string name)
        => run.Context.Worktrees.LastOrDefault(w => w.Mode == "run" && Matches(w, repositoryId, name))
           ?? run.Context.Worktrees.LastOrDefault(w => Matches(w, repositoryId, name));

    /// <summary>
    /// A work tree matches by repository Id. A name match counts only when the work tree recorded
    /// no Id, so a tree with a different Id never matches by name.
    /// </summary>
    private static bool Matches(RunWorktree w, Guid repositoryId, string name)
        => w.RepositoryId == repositoryId
           || (w.RepositoryId is null && string.Equals(w.Repository, name, StringComparison.OrdinalIgnoreCase));

    internal static bool IsLive(PullRequestState state)
        => state is PullRequestState.Open or PullRequestState.Draft;

    /// <summary>
    /// Any state not listed here, Open included, reports as "open".
    /// </summary>
    internal static string StateOf(PullRequestState state) => state switch
    {
        PullRequestState.Draft => "draft",
        PullRequestState.Merged => "merged",
        PullRequestState.Closed => "closed",
        _ => "open"
    };

    /// <summary>The default title: the run subject's key and title, its key alone when it has no title, else the branch.</summary>
    private static string DefaultTitle(AutomationRun run, string branch)
        => run.Subject is not { } subject
            ? branch
            : !string.IsNullOrWhiteSpace(subject.Title)
                ? $"{subject.Key} {subject.Title}"
                : subject.Key;

    /// <summary>
    /// Blank branch names on the proposal fall back to the target's branches, and an empty head SHA
    /// becomes null rather than "".
    /// </summary>
    internal static RunValue PrValue(Target target, PrDto pr, bool adopted) => RunValue.Map(
        ("provider", RunValue.Of(pr.Provider.ToString().ToLowerInvariant())),
        ("repository", RunValue.Of(HostPathOf(pr.ExternalUrl, target.Repository, target.Name))),
        ("repositoryName", RunValue.Of(target.Name)),
        ("repositoryId", RunValue.Of(target.Repository.Id.ToString())),
        ("id", RunValue.Of(pr.ExternalId)),
        ("url", RunValue.Of(pr.ExternalUrl)),
        ("headSha", RunValue.Of(string.IsNullOrEmpty(pr.SourceSha) ? null : pr.SourceSha)),
        ("state", RunValue.Of(StateOf(pr.State))),
        ("sourceBranch", RunValue.Of(string.IsNullOrEmpty(pr.SourceBranch) ? target.Branch : pr.SourceBranch)),
        ("targetBranch", RunValue.Of(string.IsNullOrEmpty(pr.TargetBranch) ? target.TargetBranch : pr.TargetBranch)),
        ("title", RunValue.Of(pr.Title)),
        ("adopted", RunValue.Of(adopted)));

    /// <summary>
    /// This is used when the read-back failed. It carries no headSha and no title, and its state is
    /// assumed to be "open".
    /// </summary>
    private static RunValue CreatedValue(Target target, PrWriteResult created) => RunValue.Map(
        ("provider", RunValue.Of(ProviderOf(target.Repository))),
        ("repository", RunValue.Of(HostPathOf(created.ExternalUrl, target.Repository, target.Name))),
        ("repositoryName", RunValue.Of(target.Name)),
        ("repositoryId", RunValue.Of(target.Repository.Id.ToString())),
        ("id", RunValue.Of(created.ExternalId)),
        ("url", RunValue.Of(created.ExternalUrl)),
        ("state", RunValue.Of("open")),
        ("sourceBranch", RunValue.Of(target.Branch)),
        ("targetBranch", RunValue.Of(target.TargetBranch)),
        ("adopted", RunValue.False));

    /// <summary>Where the proposal lives on its provider's host: the repository path read from the proposal's URL, else the path of the repository's canonical web address, else the fallback.</summary>
    internal static string HostPathOf(string prUrl, RepositoryListItem repository, string fallback)
    {
        if (!string.IsNullOrEmpty(prUrl))
        {
            var repositoryOf = RunLinkBook.RepositoryOf(prUrl);
            if (repositoryOf is { Length: > 0 }) return repositoryOf;
        }

        var canonical = RepoIdentity.Canonicalize(repository.WebUrl);
        if (canonical is not null)
        {
            // The first segment of the canonical form is dropped as the host. For example,
            // "host/group/repo" yields "group/repo", while a form with no slash or a leading slash
            // falls through to the fallback.
            var cut = canonical.IndexOf('/');
            if (cut > 0) return canonical[(cut + 1)..];
        }

        return fallback;
    }

    /// <summary>
    /// The repository's web provider wins. A hint of None yields null rather than "none".
    /// </summary>
    private static string? ProviderOf(RepositoryListItem repository)
        => repository.WebProvider?.ToString().ToLowerInvariant()
           ?? (repository.ProviderHint != ProviderHint.None ? repository.ProviderHint.ToString().ToLowerInvariant() : null);

    private static RunValue Output(ActionRequest request, IReadOnlyList<RunValue> prs, IReadOnlyList<string> skipped)
    {
        var first = prs[0];

        // The top-level "adopted" is true only when every proposal was adopted, so a single newly
        // opened proposal makes it false.
        var output = RunValue.Map(
            ("url", first["url"]),
            ("pullRequest", first),
            ("pullRequests", RunValue.List(prs)),
            ("skipped", RunValue.Texts(skipped)),
            ("adopted", RunValue.Of(prs.All(p => p["adopted"] is RunBool { Value: true }))));

        // The legacy gitlab.* reference also gets the merge-request
        // vocabulary: the first proposal's iid and url under "mr".
        if (request.Uses.StartsWith("gitlab.", StringComparison.Ordinal))
            output = output.With("mr", RunValue.Map(("iid", first["id"]), ("url", first["url"])));

        return output;
    }

    /// <summary>One proposal to open: a repository, the run's work tree in it (null when there is none), and the branch pair.</summary>
    internal sealed record Target(
        string Name,
        RepositoryListItem Repository,
        RunWorktree? Worktree,
        string Branch,
        string TargetBranch);
}
