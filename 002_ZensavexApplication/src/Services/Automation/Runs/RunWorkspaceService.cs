/*
 * Finds or makes the checkout an automation run works in for one repository, picking one of three
 * modes. Mode "main" returns the repository's main checkout. Any other mode first reuses the
 * newest workspace remembered in the run's context, then, in "run" mode with a branch, the last
 * agent workspace left on that branch for the same source issue. Only when neither is still on
 * disk does it create a worktree, find it again by path and move it onto the requested branch.
 * Each call resolves its services from its own async scope, which is disposed when EnsureAsync
 * returns.
 */
using System.Globalization;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

public sealed class RunWorkspaceService : IRunWorkspace
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<RunWorkspaceService> _logger;

    public RunWorkspaceService(IServiceScopeFactory scopes, ILogger<RunWorkspaceService>? logger = null)
    {
        _scopes = scopes;
        // A missing logger becomes the null logger, so the logging calls below need no null
        // checks.
        _logger = logger ?? NullLogger<RunWorkspaceService>.Instance;
    }

    public async Task<RunWorkspace> EnsureAsync(AutomationRun run, string? repository, string? branch, string? mode, string? harness, string? execId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Everything resolved from this scope, TakeBranchAsync's services included, is used only
        // before the scope is disposed at the end of this method.
        await using var scope = _scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var repos = services.GetRequiredService<IRepoService>();
        var repositories = await repos.ListRepositoriesAsync(ct).ConfigureAwait(false);
        var repo = RunRepositories.Resolve(repositories, repository);
        // Any other value, null included, falls back to "run"; the match is case-sensitive, so
        // "Isolated" also becomes "run".
        mode = mode is "isolated" or "main" ? mode : "run";

        if (mode == "main")
        {
            var main = await services.GetRequiredService<IMainCheckoutResolver>().RequireMainCheckoutPathAsync(repo.Id, ct).ConfigureAwait(false);
            return new RunWorkspace(repository, repo.Id, main, null, null, Created: false);
        }

        // The most recent workspace of the run.
        var remembered = run.Context.Worktrees.LastOrDefault(w => w.Mode == mode
            && (w.RepositoryId == repo.Id || (w.RepositoryId is null && string.Equals(w.Repository, repository, StringComparison.OrdinalIgnoreCase)))
            && (mode != "isolated" || string.Equals(w.ExecId, execId, StringComparison.Ordinal)));
        // Remembered entries without a repository id match by name, ignoring case, and in isolated
        // mode only an entry with the same execId matches, so each execution gets its own
        // workspace. An entry whose directory is gone is skipped, and the search goes on.
        if (remembered is not null && Directory.Exists(remembered.Path))
            return new RunWorkspace(repository, repo.Id, remembered.Path, remembered.WorktreeId, remembered.Branch, Created: false);

        // The source issue serves twice: to match an earlier workspace by its URL and to seed a
        // new worktree.
        var source = SourceIssueOf(run);
        // The same run leaves its work on its branch, so an agent workspace of the run on
        // that branch is found again.
        if (mode == "run" && !string.IsNullOrWhiteSpace(branch) && await FindMadeBeforeAsync(repos, repo.Id, branch.Trim(), source?.Url, ct).ConfigureAwait(false) is { } made)
        {
            _logger.LogInformation("Found the run's workspace for repository {RepositoryId} again on its branch", repo.Id);
            return new RunWorkspace(repository, repo.Id, made.Path, made.Id, made.BranchName, Created: false);
        }

        var path = await services.GetRequiredService<ITerminalWorktreeService>().CreateTerminalWorktreeAsync(repo.Id, null, source, harness, null, null, null, null, ct).ConfigureAwait(false);
        var worktrees = await repos.ListWorktreesAsync(repo.Id, ct).ConfigureAwait(false);
        // Paths compare without a trailing separator, so "/w/a/" finds "/w/a". With no row, the
        // worktree id and branch stay null and no branch is taken.
        var row = worktrees.FirstOrDefault(w => string.Equals(Path.TrimEndingDirectorySeparator(w.Path), Path.TrimEndingDirectorySeparator(path), StringComparison.Ordinal));
        var created = row?.BranchName;
        if (row is not null && !string.IsNullOrWhiteSpace(branch) && !string.Equals(branch, created, StringComparison.Ordinal))
            created = await TakeBranchAsync(services, repo.Id, row.Id, branch.Trim(), created, ct).ConfigureAwait(false);
        _logger.LogInformation("Created the run's workspace for repository {RepositoryId} ({Mode})", repo.Id, mode);
        return new RunWorkspace(repository, repo.Id, path, row?.Id, created, Created: true);
    }

    /// <summary>The run's agent workspace that left off on this branch: the last of them,
    /// while it is still on disk.</summary>
    private static async Task<WorktreeListItem?> FindMadeBeforeAsync(
        IRepoService repos, Guid repositoryId, string branch, string? sourceUrl, CancellationToken ct)
    {
        var made = await repos.ListWorktreesAsync(repositoryId, ct).ConfigureAwait(false);
        // A null source URL matches only workspaces whose own URL is null, and among the matches
        // the last in listing order wins.
        return made.LastOrDefault(w => w is not null && w.IsAgentWorkspace && !w.IsPrimary
            && string.Equals(w.BranchName, branch, StringComparison.Ordinal)
            && string.Equals(w.SourceIssueUrl, sourceUrl, StringComparison.Ordinal)
            && Directory.Exists(w.Path));
    }

    /// <summary>
    /// Switches to the run's branch - or, when it does not exist there yet, renames the
    /// workspace's fresh branch to it.
    /// </summary>
    private async Task<string?> TakeBranchAsync(
        IServiceProvider services, Guid repositoryId, Guid worktreeId, string branch, string? current, CancellationToken ct)
    {
        var worktrees = services.GetRequiredService<IWorktreeService>();
        try
        {
            var existing = await worktrees.ListBranchesAsync(repositoryId, ct).ConfigureAwait(false);
            // An existing branch is checked out; otherwise the worktree's fresh branch is renamed,
            // so the run's name exists either way.
            if (existing.Contains(branch, StringComparer.Ordinal))
                await worktrees.SwitchBranchAsync(worktreeId, branch, ct).ConfigureAwait(false);
            else
                await worktrees.RenameBranchAsync(worktreeId, branch, ct).ConfigureAwait(false);
            return branch;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this call propagates; other failures fall to the next handler.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The run works in a fresh branch of its own - worse than the requested one,
            // but still a workspace of its own.
            _logger.LogWarning(ex, "The run's workspace keeps its own branch: the run's branch could not be taken");
            // The caller then reports the worktree's original branch, not the requested one.
            return current;
        }
    }

    /// <summary>The run's source issue, when it has one and names a provider.</summary>
    internal static SourceIssueRef? SourceIssueOf(AutomationRun run)
    {
        var subject = run.Subject;
        if (subject is null || string.IsNullOrEmpty(subject.Url))
            return null;
        // Prefixes match ignoring case, so "GitHubIssue" gives GitHub; a null Kind matches no arm
        // and yields null.
        var provider = subject.Kind switch
        {
            string k when k.StartsWith("jira", StringComparison.OrdinalIgnoreCase) => ProviderKind.Jira,
            string k when k.StartsWith("github", StringComparison.OrdinalIgnoreCase) => ProviderKind.GitHub,
            string k when k.StartsWith("gitlab", StringComparison.OrdinalIgnoreCase) => ProviderKind.GitLab,
            string k when k.StartsWith("linear", StringComparison.OrdinalIgnoreCase) => ProviderKind.Linear,
            string k when k.StartsWith("youtrack", StringComparison.OrdinalIgnoreCase) => ProviderKind.YouTrack,
            _ => (ProviderKind?)null
        };
        if (provider is null)
            return null;
        // Jira keys end in the issue id: "PROJ-42"; names without one count as #0.
        var dash = subject.Key.LastIndexOf('-');
        // "PROJ-42" gives 42, "#17" gives 17 and "ABC" gives 0; NumberStyles.None also turns a
        // sign or space after the dash into 0.
        var number = int.TryParse(dash >= 0 ? subject.Key[(dash + 1)..] : subject.Key.TrimStart('#'),
            NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
        // Without a title, the key stands in as the issue's title.
        return new SourceIssueRef(provider.Value, number, string.IsNullOrWhiteSpace(subject.Title) ? subject.Key : subject.Title, subject.Url);
    }

}
