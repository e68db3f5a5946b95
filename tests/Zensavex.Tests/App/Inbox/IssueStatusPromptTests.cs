using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Stubs.CodeHostServer;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Inbox;

/// <summary>
/// The "Update task status?" prompt as the main window opens it for an issue-backed task: target,
/// decision and options from <see cref="IIssueStatusService"/>, the choice applied on the code-host
/// stand-in (GitHub's issue update).
/// </summary>
public sealed class IssueStatusPromptTests
{
    /// <summary>
    /// The routes are the user read, the assigned open issues (issue 7 of acme/app), a GET of issue
    /// 7 and a PATCH that returns it closed; the second test rewrites "PATCH" to "PUT" in this
    /// text, so no route matches the write.
    /// </summary>
    private const string Data = """
    { "routes": [
      { "method": "GET", "path": "/api/v3/user", "headers": { "X-OAuth-Scopes": "repo" },
        "body": { "id": 42, "login": "ada", "name": "Ada" } },
      { "method": "GET", "path": "/api/v3/issues", "query": "filter=assigned&state=open",
        "body": [ { "id": 9001, "number": 7, "title": "Crash on empty inbox", "state": "open",
            "html_url": "http://127.0.0.1/acme/app/issues/7", "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-02T10:00:00Z",
            "repository": { "id": 5, "name": "app", "full_name": "acme/app", "html_url": "http://127.0.0.1/acme/app" } } ] },
      { "method": "GET", "path": "/api/v3/repos/acme/app/issues/7",
        "body": { "id": 9001, "number": 7, "title": "Crash on empty inbox", "state": "open",
            "html_url": "http://127.0.0.1/acme/app/issues/7", "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-02T10:00:00Z" } },
      { "method": "PATCH", "path": "/api/v3/repos/acme/app/issues/7",
        "body": { "id": 9001, "number": 7, "title": "Crash on empty inbox", "state": "closed",
            "html_url": "http://127.0.0.1/acme/app/issues/7", "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-03T10:00:00Z" } }
    ] }
    """;

    [Fact]
    public async Task Changing_the_status_in_the_prompt_closes_the_issue_on_the_code_host_and_remembers_the_choice()
    {
        using var server = CodeHostStandIn.Start(Data);
        await using var host = await AppCoreHost.StartAsync();
        Guid issueId;
        using (var scope = host.Services.CreateScope())
        {
            var account = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                .AddGitHubPatAsync("ghp_test_token", server.BaseUrl);
            var issues = scope.ServiceProvider.GetRequiredService<IIssueService>();
            // The sync has to run before ListAssignedAsync, since the issue row it stores from the
            // /issues route is where the id below comes from.
            await issues.SyncForAccountAsync(account.Id);
            issueId = Assert.Single(await issues.ListAssignedAsync()).Id;
        }

        IssueStatusPromptDialogViewModel prompt;
        using (var scope = host.Services.CreateScope())
        {
            var status = scope.ServiceProvider.GetRequiredService<IIssueStatusService>();
            // The target carries the integration account id that the decision lookup needs, so it
            // is found first.
            var target = await status.FindTargetByIssueIdAsync(issueId);
            Assert.NotNull(target);
            var decision = await status.GetDecisionAsync(IssueStatusSurface.PullRequestCreation, target.IntegrationAccountId);
            var options = await status.GetOptionsAsync(issueId);
            // The scope is disposed after this block; the prompt gets host.Scopes so that it can
            // open its own scopes when it writes.
            prompt = new IssueStatusPromptDialogViewModel(host.Scopes, target, IssueStatusSurface.PullRequestCreation, options, decision.RememberedStatus);
        }
        Assert.Equal("Open", prompt.CurrentStatusName);

        bool? closedWith = null;
        // The callback records the flag the prompt closes with; it stays null if the prompt never
        // asks to close.
        prompt.RequestClose = changed => closedWith = changed;
        prompt.SelectedOption = prompt.Options.Single(o => o.Name == "Closed");
        prompt.Remember = true;
        await prompt.ChangeStatusCommand.ExecuteAsync(null);

        Assert.Null(prompt.ErrorMessage);
        Assert.True(closedWith);
        var write = Assert.Single(server.Requests, r => r.Method == "PATCH");
        // Spaces are stripped so the check holds however the request body's JSON is spaced.
        Assert.Contains("\"state\":\"closed\"", write.Body.Replace(" ", ""));
        using (var scope = host.Services.CreateScope())
        {
            // The decision is read again in a fresh scope, so it shows what the prompt stored
            // rather than anything held from the earlier read.
            var decision = await scope.ServiceProvider.GetRequiredService<IIssueStatusService>()
                .GetDecisionAsync(IssueStatusSurface.PullRequestCreation, (await scope.ServiceProvider.GetRequiredService<IIssueStatusService>().FindTargetByIssueIdAsync(issueId))!.IntegrationAccountId);
            // Remember set with Closed chosen yields the Always mode with "Closed" remembered for
            // this surface and account.
            Assert.Equal(IssueStatusPromptMode.Always, decision.Mode);
            Assert.Equal("Closed", decision.RememberedStatus);
        }
    }

    [Fact]
    public async Task A_refused_status_change_keeps_the_prompt_open_with_the_reason()
    {
        // No PATCH route: the stand-in answers 404, the provider's write fails.
        using var server = CodeHostStandIn.Start(Data.Replace("\"PATCH\"", "\"PUT\""));
        await using var host = await AppCoreHost.StartAsync();
        IssueStatusPromptDialogViewModel prompt;
        using (var scope = host.Services.CreateScope())
        {
            var account = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                .AddGitHubPatAsync("ghp_test_token", server.BaseUrl);
            var issues = scope.ServiceProvider.GetRequiredService<IIssueService>();
            await issues.SyncForAccountAsync(account.Id);
            var status = scope.ServiceProvider.GetRequiredService<IIssueStatusService>();
            var target = (await status.FindTargetByIssueIdAsync(Assert.Single(await issues.ListAssignedAsync()).Id))!;
            // The lowercase "closed" is given as the remembered status; the next assertion shows
            // it selects the option named "Closed".
            prompt = new IssueStatusPromptDialogViewModel(host.Scopes, target, IssueStatusSurface.WorkspaceCreation,
                await status.GetOptionsAsync(target.IssueId), rememberedStatus: "closed");
        }
        Assert.Equal("Closed", prompt.SelectedOption?.Name);

        bool? closedWith = null;
        prompt.RequestClose = changed => closedWith = changed;
        await prompt.ChangeStatusCommand.ExecuteAsync(null);

        // A failed write leaves the callback unused, sets an error message and clears the busy
        // flag.
        Assert.Null(closedWith);
        Assert.NotNull(prompt.ErrorMessage);
        Assert.False(prompt.IsBusy);
    }
}
