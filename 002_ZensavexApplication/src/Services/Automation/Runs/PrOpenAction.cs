using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Opens a pull or merge request on the host Zensavex is connected to — the one workflow step that
/// is not about the repository but about where the change is proposed. The source is the run's own
/// checkout, pushed first; the target is named in <c>with.targetBranch</c>. One request per
/// repository the run worked on when no name is given, so one rule opens the PRs of a whole
/// multi-repository cycle.
/// </summary>
/// <remarks>
/// Re-runnable by construction: a pull request the branch already has is adopted rather than opened
/// again, so a run retried after a crash — or a webhook delivered twice — still produces exactly
/// one <c>pullRequest</c> per repository.
/// </remarks>
public sealed class PrOpenAction(
    IRunPullRequests pullRequests,
    IServiceScopeFactory scopes,
    IPinnedPullRequests? pinned = null,
    IExternalEffectGate? effects = null) : IRunAction
{
    /// <summary>The identifier a rule is written against.</summary>
    public const string Id = "pr.open";

    /// <summary>The alias a GitLab rule is written against.</summary>
    public const string GitLabAlias = "gitlab.openMergeRequest";

    /// <inheritdoc />
    public string Uses => Id;

    /// <inheritdoc />
    public RunActionInfo Info { get; } = new(
        Id,
        "Open pull request",
        ["repository", "repositories", "sourceBranch", "targetBranch", "title", "body", "draft", "newIfMerged"],
        Writes: true,
        Aliases: [GitLabAlias]) { ChecksOwnEffects = true };

    /// <inheritdoc />
    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // A webhook run has no repository access token. Its effects go through the server's own
        // identity and, for a delivery, the effect gate — and only into the repository pinned on the webhook.
        if (request.Run.External is not null)
            return await ExecutePinnedAsync(request, ct).ConfigureAwait(false);

        var targets = await TargetsAsync(request, ct).ConfigureAwait(false);
        // Read once for all targets; it changes only how a closed or merged request found below is
        // treated.
        var newIfMerged = ActionArgs.Bool(request.With, "newIfMerged");
        var opened = new List<RunValue>();
        var skipped = new List<string>();
        // Repositories are handled one at a time. A failure partway leaves the earlier requests
        // opened, and a retry adopts them through the lookup below instead of opening them again.
        foreach (var target in targets)
        {
            // What is on the work branch that the target does not already have; without a worktree
            // there is nothing to count commits in.
            var ahead = target.Worktree is not null
                ? await pullRequests
                    .CommitsAheadAsync(target.Repository.Id, target.Worktree.Path, target.Branch, target.TargetBranch, ct)
                    .ConfigureAwait(false)
                : null;
            // Push only when the branch is known to carry something new. A count of null means
            // there is no worktree, so there is nothing local to push, and the step goes on to
            // adoption or opening with the branch as it stands on the host.
            if (target.Worktree is not null && ahead != 0)
                await pullRequests.PushBranchAsync(target.Repository.Id, target.Worktree.Path, target.Branch).ConfigureAwait(false);

            // Adopt the branch's existing pull request, open or merged: a second run — and its retry
            // after a crash — names the one it already made rather than making another.
            var existing = await pullRequests
                .FindForBranchAsync(target.Repository.Id, target.Branch, ct)
                .ConfigureAwait(false);
            // A closed or merged request is still adopted unless newIfMerged is set. With the flag
            // set, only an open or draft request is reused, and a finished one leads to a fresh
            // request for the same branch.
            if (existing is not null && (IsLive(existing.State) || !newIfMerged))
            {
                opened.Add(PrValue(target, existing, adopted: true));
                continue;
            }

            // Nothing to propose: an empty pull request fails provider-side, and a retried run would fail forever.
            if (ahead == 0)
            {
                // One repository and nothing to propose is the answer; a wider set moved on while
                // this one had nothing left to say.
                if (targets.Count == 1)
                    throw new InvalidOperationException(
                        $"“{target.Name}” has no commits on “{target.Branch}” that “{target.TargetBranch}” lacks: there is nothing to open.");
                // A null count (no worktree) never lands here; only a confirmed zero is skipped.
                skipped.Add(target.Name);
                continue;
            }

            var created = await pullRequests.OpenAsync(target.Repository.Id, new CreatePrRequest(
                ActionArgs.Text(request.With, "title") ?? DefaultTitle(request.Run, target.Branch),
                ActionArgs.Text(request.With, "body", "description"),
                target.Branch,
                target.TargetBranch,
                ActionArgs.Bool(request.With, "draft")), ct).ConfigureAwait(false);

            // The write reports the change; the read names it. A read that fails afterwards does
            // not undo an open that succeeded — the created identifier is already enough.
            PrDto? opened_ = null;
            // Any failure except cancellation is swallowed, so a request that was really opened is
            // still reported from the write result.
            try { opened_ = await pullRequests.GetAsync(target.Repository.Id, created.ExternalId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            opened.Add(opened_ is not null ? PrValue(target, opened_, adopted: false) : CreatedValue(target, created));
        }

        // Reached only when every target was skipped for having no commits. A single-target run
        // has already thrown its own, more specific message by then.
        if (opened.Count == 0)
            throw new InvalidOperationException("No repository has commits on the run's branch: there is nothing to open.");
        return Output(request, opened, skipped);
    }

    /// <summary>
    /// A dry run opens nothing and pushes nothing, but a pull request decides whether there is
    /// anything to do: when the branch's request is already open, the run is a change event for it
    /// and the host's pass performs its resolution — without one, this step would be the only one
    /// of its chain that did, which is exactly the half-applied run a dry run exists to avoid.
    /// </summary>
    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        // A webhook run opens on a repository's behalf, which is not a change to preview.
        if (request.Run.External is not null)
            return null;

        var targets = await TargetsAsync(request, ct).ConfigureAwait(false);
        var newIfMerged = ActionArgs.Bool(request.With, "newIfMerged");
        var found = new List<RunValue>();
        foreach (var target in targets)
        {
            // A worktree may hold commits that a real run would push, and a probe cannot tell what
            // the request would then show. So one such target makes the whole probe give no
            // answer.
            if (target.Worktree is not null)
                return null;
            var existing = await pullRequests.FindForBranchAsync(target.Repository.Id, target.Branch, ct).ConfigureAwait(false);
            // The probe answers only when every target already has a request that a real run would
            // adopt. One missing request hands the decision back to normal execution.
            if (existing is null || (!IsLive(existing.State) && newIfMerged))
                return null;
            found.Add(PrValue(target, existing, adopted: true));
        }

        // Empty only when there were no targets at all; TargetsAsync throws before that can
        // happen.
        return found.Count == 0 ? null : Output(request, found, []);
    }

    /// <summary>
    /// The webhook path: write to the one repository the webhook is pinned on, over the server's
    /// own identity, and adopt that branch's pull request when one is open — so a repeated event
    /// finds the pull request it opened instead of opening another.
    /// </summary>
    async Task<RunValue> ExecutePinnedAsync(ActionRequest request, CancellationToken ct)
    {
        var run = request.Run;
        var pin = run.External?.Push
            ?? throw new InvalidOperationException("This webhook pins no push target: create the webhook again in Zensavex to pin the repository its pull requests go to.");
        if (pinned is null)
            throw new InvalidOperationException("This host cannot push a webhook's work.");

        var branch = ExternalRunPolicy.BranchOf(run);
        var worktree = WorktreeOf(run, pin.RepositoryId, pin.Repository)
            ?? throw new InvalidOperationException("The run has no workspace in “" + pin.Repository + "”: there is nothing to open.");

        // What the pull request would offer: an empty request fails provider-side and the run
        // fails forever after.
        var repository = new RepositoryListItem(
            pin.RepositoryId, "", pin.Repository, pin.BaseBranch, RepositoryStatus.Active, ProviderHint.Unknown, 0,
            default, false, RepositoryVisibility.Unknown, null, null, default, null, null);
        // The repository item is built from the pin alone, so the result's repository path comes
        // from the request's link and otherwise falls back to the pinned name.
        var target = new Target(pin.Repository, repository, worktree, branch, pin.BaseBranch);
        // Commits are counted from the worktree's own branch, or its HEAD when it has none. The
        // push below uses the branch the policy names.
        var ahead = await pullRequests
            .CommitsAheadAsync(pin.RepositoryId, worktree.Path, worktree.Branch ?? "HEAD", pin.BaseBranch, ct)
            .ConfigureAwait(false);
        // This check runs before any authorization, so a run with nothing to propose fails without
        // asking the gate for an effect.
        if (ahead == 0)
            throw new InvalidOperationException(
                $"“{pin.Repository}” has no commits that “{pin.BaseBranch}” lacks: there is nothing to open.");

        // Each effect is authorized just before it happens. A refused push leaves the host
        // untouched, and a refused request comes after a push that has already succeeded.
        await AuthorizeAsync(run, ExternalEffect.Push, ct).ConfigureAwait(false);
        await pinned.PushPinnedAsync(pin, worktree.Path, branch).ConfigureAwait(false);

        await AuthorizeAsync(run, ExternalEffect.PullRequest, ct).ConfigureAwait(false);
        var existing = await pinned.FindForBranchAsync(pin, branch, ct).ConfigureAwait(false);
        // Any existing request is adopted here, whatever its state, because newIfMerged is not
        // read on the webhook path.
        if (existing is not null)
            return Output(request, [PrValue(target, existing, adopted: true)], []);

        var created = await pinned.OpenAsync(pin, new CreatePrRequest(
            ActionArgs.Text(request.With, "title") ?? DefaultTitle(run, branch),
            ActionArgs.Text(request.With, "body", "description"),
            branch,
            pin.BaseBranch,
            pin.Draft || ActionArgs.Bool(request.With, "draft")), ct).ConfigureAwait(false);
        PrDto? opened = null;
        try { opened = await pinned.GetAsync(pin, created.ExternalId, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        return Output(request, [opened is not null ? PrValue(target, opened, adopted: false) : CreatedValue(target, created)], []);
    }

    /// <summary>One effect, for a delivery: somewhere Ask has to reach a human.</summary>
    async Task AuthorizeAsync(AutomationRun run, ExternalEffect effect, CancellationToken ct)
    {
        // Only deliveries are gated; other webhook runs perform their effects without a decision.
        if (!ExternalRunPolicy.IsDelivery(run))
            return;
        // Without a registered gate, the fallback instance decides.
        var decision = await (effects ?? NoServerExternalEffectGate.Instance).AuthorizeAsync(run, effect, ct).ConfigureAwait(false);
        if (!decision.Allowed)
            throw new ExternalEffectRefusedException(effect, decision.Reason ?? "refused");
    }

    async Task<IReadOnlyList<Target>> TargetsAsync(ActionRequest request, CancellationToken ct)
    {
        var run = request.Run;

        // Explicit names first: several repositories is a real case (a shared library beside the
        // service it feeds), and "repository" singular is accepted as the common spelling of one.
        var names = ActionArgs.Texts(request.With, "repositories").ToList();
        // A non-empty repositories list wins, and "repository" or "project" is then ignored.
        if (names.Count == 0)
        {
            var one = ActionArgs.Text(request.With, "repository", "project");
            if (one is not null)
                names.Add(one);
        }

        // Else every repository the run had a workspace in, which is what a change in several of
        // them means as a unit.
        if (names.Count == 0)
            names.AddRange(run.Context.Worktrees.Where(w => w.Mode == "run")
                .Select(w => w.Repository).Distinct(StringComparer.OrdinalIgnoreCase));
        // Reached only when no name was given and no worktree has mode "run".
        if (names.Count == 0)
            throw new ArgumentException($"“{request.Uses}” names no repository and the run has no workspace: set with.repository.");

        // One read for the run, not one per name.
        IReadOnlyList<RepositoryListItem> repositories;
        // The scope is disposed as soon as the list is read, so the repository service does not
        // outlive this call.
        await using (var scope = scopes.CreateAsyncScope())
            repositories = await scope.ServiceProvider.GetRequiredService<IRepoService>()
                .ListRepositoriesAsync(ct).ConfigureAwait(false);

        var targets = new List<Target>();
        foreach (var name in names)
        {
            var repository = RunRepositories.Resolve(repositories, name);
            // Two names that resolve to the same repository yield one target, and the first name
            // is kept as its display name.
            if (targets.Any(t => t.Repository.Id == repository.Id))
                continue;
            var worktree = WorktreeOf(run, repository.Id, name);
            // Order: an explicit argument, then the worktree's branch, then the run's branch. An
            // explicit sourceBranch applies to every target alike.
            var branch = ActionArgs.Text(request.With, "sourceBranch", "branch")
                ?? worktree?.Branch
                ?? run.Context.Branch
                ?? throw new ArgumentException($"“{request.Uses}” has no branch for “{name}”: set with.sourceBranch.");
            // An explicit target branch is likewise shared by all targets; otherwise each
            // repository's default branch is used.
            var targetBranch = ActionArgs.Text(request.With, "targetBranch", "target")
                ?? repository.DefaultBranch
                ?? throw new ArgumentException($"“{request.Uses}” has no target branch for “{name}”: set with.targetBranch.");
            targets.Add(new Target(name, repository, worktree, branch, targetBranch));
        }

        return targets;
    }

    internal sealed record Target(
        string Name, RepositoryListItem Repository, RunWorktree? Worktree, string Branch, string TargetBranch);

    /// <summary>The latest workspace in a repository, whether a step mounted it by id or by name.</summary>
    internal static RunWorktree? WorktreeOf(AutomationRun run, Guid repositoryId, string name) =>
        run.Context.Worktrees.LastOrDefault(w => w.Mode == "run" &&
            (w.RepositoryId == repositoryId || (w.RepositoryId is null &&
                string.Equals(w.Repository, name, StringComparison.OrdinalIgnoreCase))))
        // Any mount of the repository when no step made a branch worktree for it.
        ?? run.Context.Worktrees.LastOrDefault(w =>
            w.RepositoryId == repositoryId || (w.RepositoryId is null &&
                string.Equals(w.Repository, name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A request that is somewhere in review — open or draft.
    /// </summary>
    internal static bool IsLive(PullRequestState state) =>
        state is PullRequestState.Open or PullRequestState.Draft;

    /// <summary>
    /// The result state: a draft stays a draft everywhere — on GitLab that is the prefix rather
    /// than a flag, so "draft" as its own state is what keeps a conditional on it portable.
    /// </summary>
    internal static string StateOf(PullRequestState state) => state switch
    {
        PullRequestState.Draft => "draft",
        PullRequestState.Merged => "merged",
        PullRequestState.Closed => "closed",
        _ => "open",
    };

    /// <summary>
    /// For example, a subject with key ABC-1 and title Fix gives "ABC-1 Fix", and a blank title
    /// gives "ABC-1". With no subject, the branch name becomes the title.
    /// </summary>
    static string DefaultTitle(AutomationRun run, string branch) =>
        run.Subject is { } subject
            ? string.IsNullOrWhiteSpace(subject.Title) ? subject.Key : $"{subject.Key} {subject.Title}"
            : branch;

    /// <summary>
    /// Branches missing from the provider's answer fall back to the ones the target asked for, so
    /// later steps always see both.
    /// </summary>
    internal static RunValue PrValue(Target target, PrDto pr, bool adopted) => RunValue.Map(
        ("provider", RunValue.Of(pr.Provider.ToString().ToLowerInvariant())),
        // The path the provider's own links count in — the pull request's link supplies it for
        // every host, so a self-hosted one is not relabelled as the well-known one.
        ("repository", RunValue.Of(HostPathOf(pr.ExternalUrl, target.Repository, target.Name))),
        ("repositoryName", RunValue.Of(target.Name)),
        ("repositoryId", RunValue.Of(target.Repository.Id.ToString())),
        ("id", RunValue.Of(pr.ExternalId)),
        ("url", RunValue.Of(pr.ExternalUrl)),
        // The proposed commit, for a fix event that must name what it answers.
        ("headSha", RunValue.Of(string.IsNullOrEmpty(pr.SourceSha) ? null : pr.SourceSha)),
        ("state", RunValue.Of(StateOf(pr.State))),
        ("sourceBranch", RunValue.Of(string.IsNullOrEmpty(pr.SourceBranch) ? target.Branch : pr.SourceBranch)),
        ("targetBranch", RunValue.Of(string.IsNullOrEmpty(pr.TargetBranch) ? target.TargetBranch : pr.TargetBranch)),
        ("title", RunValue.Of(pr.Title)),
        ("adopted", RunValue.Of(adopted)));

    /// <summary>
    /// A request as the write reported it, for when reading it back failed.
    /// </summary>
    static RunValue CreatedValue(Target target, PrWriteResult created) => RunValue.Map(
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

    /// <summary>
    /// The links' repository path — the host's own, so a self-hosted instance is not relabelled.
    /// The repository's canonical URL is only the fallback.
    /// </summary>
    internal static string HostPathOf(string? prUrl, RepositoryListItem repository, string fallback)
    {
        // The request's own link is preferred, since it carries the path exactly as the host
        // counts it.
        if (prUrl is { Length: > 0 } && RunLinkBook.RepositoryOf(prUrl) is { Length: > 0 } fromUrl)
            return fromUrl;
        var canonical = RepoIdentity.Canonicalize(repository.WebUrl);
        // The first slash separates the host from the path. For example, "host/group/repo" gives
        // "group/repo". A slash at position 0 or no slash at all skips this and uses the fallback.
        if (canonical is not null && canonical.IndexOf('/') is > 0 and var at)
            return canonical[(at + 1)..];
        return fallback;
    }

    /// <summary>
    /// Null when neither the web provider nor the hint identifies the host.
    /// </summary>
    static string? ProviderOf(RepositoryListItem repository) =>
        repository.WebProvider?.ToString().ToLowerInvariant()
        ?? (repository.ProviderHint != ProviderHint.Unknown ? repository.ProviderHint.ToString().ToLowerInvariant() : null);

    static RunValue Output(ActionRequest request, IReadOnlyList<RunValue> prs, IReadOnlyList<string> skipped)
    {
        // Callers always pass at least one request, so the first one exists. It supplies the
        // top-level url and pullRequest for single-repository rules.
        var first = prs[0];
        var output = RunValue.Map(
            ("url", first["url"]),
            ("pullRequest", first),
            ("pullRequests", RunValue.List(prs)),
            ("skipped", RunValue.Texts(skipped)),
            ("adopted", RunValue.Of(prs.All(p => p["adopted"] is RunBool { Value: true }))));

        // GitLab's step output is named the way its UI speaks.
        return request.Uses.StartsWith("gitlab.", StringComparison.Ordinal)
            ? output.With("mr", RunValue.Map(("iid", first["id"]), ("url", first["url"])))
            : output;
    }
}
