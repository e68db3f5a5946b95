/*
 * Drives WorktreeDetailViewModel against a real git repository and a local HTTP server with canned
 * pull-request routes. The tests check that a PR's files carry their own status badges, that the
 * working copy's discard action is hidden while a PR diff is shown, and that results arriving late
 * are ignored. OpenPullRequestAsync builds the repository and its topic branch, points origin at
 * the server and registers an account. It then loads the working-copy diff and selects PR #7, and
 * every test starts from that state. HeldPrService wraps the real PrService in a DispatchProxy
 * whose shared Gate holds chosen calls until Release completes, so an earlier request can be made
 * to finish after a later one.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Stubs.CodeHostServer;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

/// <summary>
/// A pull request opened from the Git tab's Pull requests list, as the worktree detail loads it: the PR (#7, from the
/// code-host stand-in) adds topic.txt, modifies notes.txt and deletes old.txt against origin/main, while the
/// workspace has its own change in greeting.txt. A second PR, #8, is main itself and changes nothing.
/// </summary>
public sealed class WorktreePrDiffTests
{
    /// <summary>
    /// Builds the server's route table: the user endpoint, the pull list, and a catch-all for
    /// commit status lookups. In the pull list, #7's head and base both get the topic commit's sha,
    /// and #8's head and base both get main's sha. The SHA and MAIN placeholders are filled by
    /// plain string Replace, SHA first.
    /// </summary>
    private static string Data(string sha, string mainSha) => """
    { "routes": [
      { "method": "GET", "path": "/api/v3/user", "headers": { "X-OAuth-Scopes": "repo, read:org" },
        "body": { "id": 42, "login": "ada", "name": "Ada Lovelace" } },
      { "method": "GET", "path": "/api/v3/repos/acme/app/pulls",
        "body": [ { "id": 700, "number": 7, "title": "Add a topic", "body": "", "state": "open",
          "html_url": "http://127.0.0.1/acme/app/pull/7", "user": { "id": 42, "login": "ada" },
          "head": { "ref": "topic", "sha": "SHA" }, "base": { "ref": "main", "sha": "SHA" },
          "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-02T10:00:00Z", "draft": false, "merged": false },
        { "id": 800, "number": 8, "title": "Nothing yet", "body": "", "state": "open",
          "html_url": "http://127.0.0.1/acme/app/pull/8", "user": { "id": 42, "login": "ada" },
          "head": { "ref": "empty", "sha": "MAIN" }, "base": { "ref": "main", "sha": "MAIN" },
          "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-02T10:00:00Z", "draft": false, "merged": false } ] },
      { "method": "GET", "path": "/api/v3/repos/acme/app/commits/**", "body": { "total_count": 0, "check_runs": [], "statuses": [], "state": "success" } }
    ] }
    """.Replace("SHA", sha).Replace("MAIN", mainSha);

    [Fact]
    public async Task A_pull_requests_added_modified_and_deleted_files_show_their_own_status()
    {
        await using var host = await AppCoreHost.StartAsync();
        // The server is returned to the test rather than kept inside the helper, so the test
        // decides when it is disposed.
        var (detail, _, server) = await OpenPullRequestAsync(host);
        // Declared after host, so the server is disposed before the host when the test ends.
        using var standIn = server;

        // The badges follow from the topic commit: topic.txt was created, notes.txt was appended
        // to, and old.txt was removed with git rm.
        Assert.Null(detail.PrFilesError);
        Assert.Equal("A", detail.PrChangedFiles.Single(f => f.FilePath == "topic.txt").StatusBadge);
        Assert.Equal("M", detail.PrChangedFiles.Single(f => f.FilePath == "notes.txt").StatusBadge);
        Assert.Equal("D", detail.PrChangedFiles.Single(f => f.FilePath == "old.txt").StatusBadge);
    }

    [Fact]
    public async Task The_working_copys_discard_hunk_neither_shows_nor_acts_while_a_pr_diff_is_shown()
    {
        await using var host = await AppCoreHost.StartAsync();
        var (detail, path, server) = await OpenPullRequestAsync(host);
        using var standIn = server;
        // The single hunk is greeting.txt's appended local line. It is captured while the working
        // copy's diff is shown so it can be passed to the command later.
        var hunk = Assert.Single(detail.DiscardableHunks);

        detail.SelectedPrFile = detail.PrChangedFiles.Single(f => f.FilePath == "topic.txt");
        // A PR file's diff loads asynchronously. Waiting until EffectiveDiffDocument names
        // topic.txt makes sure the PR diff has replaced the working copy's diff before the checks
        // run.
        await RepoFixtures.WaitUntil(() => detail.EffectiveDiffDocument is { FilePath: "topic.txt" });
        Assert.False(detail.HasDiscardableHunks);
        // The stale hunk is handed straight to the command. The git diff check below shows that
        // the command left the file untouched.
        await detail.DiscardHunkCommand.ExecuteAsync(hunk);

        // The working tree's diff still contains the added local line, so nothing was discarded.
        Assert.Contains("+local", RepoFixtures.Git(path, "diff"));
        // Back on the working copy's diff, its hunk is offered again.
        detail.BackFromPrCommand.Execute(null);
        Assert.True(detail.HasDiscardableHunks);
    }

    [Fact]
    public async Task A_slower_diff_of_the_file_clicked_first_does_not_replace_the_diff_of_the_file_clicked_after_it()
    {
        // The Gate is created before the host and captured by the registration, so the test can
        // set Hold later, after setup has loaded everything unheld.
        var held = new HeldPrService.Gate();
        // IPrService resolves to the real PrService, built from the container's own dependencies
        // and wrapped by the proxy.
        await using var host = await AppCoreHost.StartAsync(s => s.AddScoped<IPrService>(sp => HeldPrService.Create(ActivatorUtilities.CreateInstance<PrService>(sp), held)));
        var (detail, _, server) = await OpenPullRequestAsync(host);
        using var standIn = server;

        // Only the diff request for topic.txt is held. The lambda reads args[1] as
        // GetFileDiffAsync's file path.
        held.Hold = (method, args) => method == nameof(IPrService.GetFileDiffAsync) && (string)args[1]! == "topic.txt";
        detail.SelectedPrFile = detail.PrChangedFiles.Single(f => f.FilePath == "topic.txt");
        detail.SelectedPrFile = detail.PrChangedFiles.Single(f => f.FilePath == "notes.txt");
        // notes.txt's diff arrives while topic.txt's is still held, so the later click is shown
        // first.
        await RepoFixtures.WaitUntil(() => detail.EffectiveDiffDocument is { FilePath: "notes.txt" });
        // Releasing lets the held topic.txt diff finish. The delay gives its continuation time to
        // run, so a late overwrite would show up in the assert.
        held.Release.SetResult();
        await Task.Delay(500);

        Assert.Equal("notes.txt", detail.EffectiveDiffDocument?.FilePath);
    }

    [Fact]
    public async Task A_slower_file_list_of_the_pr_selected_first_does_not_replace_the_list_of_the_pr_selected_after_it()
    {
        var held = new HeldPrService.Gate();
        await using var host = await AppCoreHost.StartAsync(s => s.AddScoped<IPrService>(sp => HeldPrService.Create(ActivatorUtilities.CreateInstance<PrService>(sp), held)));
        var (detail, _, server) = await OpenPullRequestAsync(host);
        using var standIn = server;
        var topic = detail.SelectedPr!;
        // #8 has no changed files, so an empty list is what the detail should end with.
        var empty = detail.PullRequests.Single(p => p.Title == "Nothing yet");

        // #8 is selected once and allowed to finish loading before any hold is set, so the later
        // switch back to it is not its first load.
        detail.SelectedPr = empty;
        await RepoFixtures.WaitUntil(() => !detail.IsLoadingPrFiles);
        // #7's list is slow; #8 (no changes), selected after it, comes back first.
        held.Hold = (method, args) => method == nameof(IPrService.GetChangedFilesAsync) && (Guid)args[0]! == topic.Item.Id;
        // #7 is selected, then #8. #7's GetChangedFilesAsync is held, so #8's empty list comes
        // back first and loading ends.
        detail.SelectedPr = topic;
        detail.SelectedPr = empty;
        await RepoFixtures.WaitUntil(() => !detail.IsLoadingPrFiles);
        held.Release.SetResult();
        await Task.Delay(500);

        // Still empty, so #7's list, released late, did not replace #8's.
        Assert.Empty(detail.PrChangedFiles);
    }

    /// <summary>
    /// The repository, the PR and a workspace change in greeting.txt whose diff (one hunk) is shown; then the PR list
    /// loads as the Pull requests expander opens it, Sync fetches #7 and its row is selected.
    /// </summary>
    private static async Task<(WorktreeDetailViewModel Detail, string Path, CodeHostStandIn Server)> OpenPullRequestAsync(AppCoreHost host)
    {
        var path = RepoFixtures.Repository(host.Root);
        File.WriteAllText(Path.Combine(path, "notes.txt"), "notes\n");
        File.WriteAllText(Path.Combine(path, "old.txt"), "old\n");
        RepoFixtures.Git(path, "add", ".");
        RepoFixtures.Git(path, "commit", "-q", "-m", "notes and old");
        // Makes refs/remotes/origin/main point at the commit that has notes.txt and old.txt,
        // without any fetch being run.
        RepoFixtures.Git(path, "update-ref", "refs/remotes/origin/main", "main");
        RepoFixtures.Git(path, "checkout", "-q", "-b", "topic");
        File.WriteAllText(Path.Combine(path, "topic.txt"), "topic\n");
        File.AppendAllText(Path.Combine(path, "notes.txt"), "more notes\n");
        RepoFixtures.Git(path, "rm", "-q", "old.txt");
        RepoFixtures.Git(path, "add", ".");
        RepoFixtures.Git(path, "commit", "-q", "-m", "Add a topic");
        // The topic commit's sha becomes #7's head sha in the server routes.
        var sha = RepoFixtures.Git(path, "rev-parse", "HEAD").Trim();
        RepoFixtures.Git(path, "checkout", "-q", "main");
        // Back on main, the appended line in greeting.txt is the only uncommitted change, which is
        // why the status rows below hold exactly one entry.
        File.AppendAllText(Path.Combine(path, "greeting.txt"), "local\n");
        var server = CodeHostStandIn.Start(Data(sha, RepoFixtures.Git(path, "rev-parse", "main").Trim()));
        // origin's URL lies under the server's base URL, which is how the repository is matched to
        // the server's repos routes.
        RepoFixtures.Git(path, "remote", "add", "origin", server.BaseUrl + "acme/app.git");
        // The account is added with the server's base URL, and the scope used to add it is
        // disposed straight away.
        using (var scope = host.Scopes.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>().AddGitHubPatAsync("ghp_test_token", server.BaseUrl);
        var detail = await RepoFixtures.DetailAsync(host, path);

        // Loads status, selects the lone row and waits until its diff offers discardable hunks.
        // This is the working-copy state the tests compare against.
        await detail.LoadStatusCommand.ExecuteAsync(null);
        detail.SelectedFile = Assert.Single(detail.StatusRows);
        await RepoFixtures.WaitUntil(() => detail.HasDiscardableHunks);
        await detail.LoadPrAccountsAndPrsCommand.ExecuteAsync(null);
        // SyncPrsCommand fetches the pull list from the server. A null PrListError shows the sync
        // succeeded.
        await detail.SyncPrsCommand.ExecuteAsync(null);
        Assert.Null(detail.PrListError);
        detail.SelectedPr = detail.PullRequests.Single(p => p.Title == "Add a topic");
        // Returns only after #7's three files are listed and loading has finished, so every test
        // starts with a settled PR file list.
        await RepoFixtures.WaitUntil(() => detail.PrChangedFiles.Count == 3 && !detail.IsLoadingPrFiles);
        return (detail, path, server);
    }

    /// <summary>The program's IPrService, with the calls that Hold names waiting for Release, as a slow host's would.</summary>
    public class HeldPrService : DispatchProxy
    {
        /// <summary>
        /// Shared state between a test and the proxy. Hold can be swapped at any time, and Release
        /// is completed once. RunContinuationsAsynchronously keeps held calls from resuming inline
        /// inside the test's SetResult call.
        /// </summary>
        public sealed class Gate
        {
            /// <summary>
            /// The default holds nothing, so every call passes through until a test sets its own
            /// rule.
            /// </summary>
            public Func<string, object?[], bool> Hold { get; set; } = (_, _) => false;
            /// <summary>
            /// After SetResult, every held call proceeds, and so does any later call that Hold
            /// matches, with no further wait.
            /// </summary>
            public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Set by Create right after DispatchProxy builds the instance. Invoke relies on both
        /// fields being set.
        /// </summary>
        private IPrService _inner = null!;
        private Gate _gate = null!;

        public static IPrService Create(IPrService inner, Gate gate)
        {
            // DispatchProxy.Create returns the generated type as IPrService. The cast through
            // object reaches HeldPrService's private fields.
            var proxy = Create<IPrService, HeldPrService>();
            ((HeldPrService)(object)proxy)._inner = inner;
            ((HeldPrService)(object)proxy)._gate = gate;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Calls that Hold does not match go straight to the inner service, and its task is
            // returned unchanged.
            if (!_gate.Hold(method!.Name, args!)) return method.Invoke(_inner, args);
            // A held call is replaced by a task of a fixed type: string for GetFileDiffAsync, and
            // a changed-file list for any other held method.
            return method.Name == nameof(IPrService.GetFileDiffAsync)
                ? Later<string>(method, args)
                : Later<IReadOnlyList<Zensavex.Application.Dto.PrChangedFile>>(method, args);
        }

        private async Task<T> Later<T>(MethodInfo method, object?[]? args)
        {
            // The inner call is made only after Release completes, so the real request starts late
            // rather than just finishing late.
            await _gate.Release.Task;
            return await (Task<T>)method.Invoke(_inner, args)!;
        }
    }
}
