using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Stubs.CodeHostServer;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Inbox;

/// <summary>
/// The Inbox page as the main window creates it (<see cref="InboxPanelViewModel"/> over the program's
/// scope factory): its Refresh syncs the connected account from the code-host stand-in and lists the
/// assigned issue as a task row with its detail.
/// </summary>
public sealed class InboxFromCodeHostTests
{
    private const string Data = """
    { "routes": [
      { "method": "GET", "path": "/api/v3/user", "headers": { "X-OAuth-Scopes": "repo, read:org" },
        "body": { "id": 42, "login": "ada", "name": "Ada Lovelace" } },
      { "method": "GET", "path": "/api/v3/issues", "query": "filter=assigned&state=open",
        "body": [ { "id": 9001, "number": 7, "title": "Crash on empty inbox", "body": "Steps inside.", "state": "open",
            "html_url": "http://127.0.0.1/acme/app/issues/7", "created_at": "2026-12-01T10:00:00Z", "updated_at": "2026-12-02T10:00:00Z",
            "labels": [ { "id": 1, "name": "bug" } ],
            "repository": { "id": 5, "name": "app", "full_name": "acme/app", "html_url": "http://127.0.0.1/acme/app" } } ] },
      { "method": "GET", "path": "/api/v3/search/issues", "body": { "total_count": 0, "incomplete_results": false, "items": [] } }
    ] }
    """;

    /// <summary>The program's services, with the event log Program.cs registers beside AddZensavexApplication (the PR
    /// sync announces into it), and a GitHub account added with a token at the stand-in.</summary>
    private static async Task<AppCoreHost> WithAccountAsync(CodeHostStandIn server)
    {
        var host = await AppCoreHost.StartAsync(s => s.AddSingleton<IEventLogService>(new EventLogService()));
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
            .AddGitHubPatAsync("ghp_test_token", server.BaseUrl);
        return host;
    }

    [Fact]
    public async Task Refresh_fills_the_inbox_with_the_assigned_issue_from_the_code_host()
    {
        using var server = CodeHostStandIn.Start(Data);
        await using var host = await WithAccountAsync(server);

        var inbox = new InboxPanelViewModel(host.Scopes, isOnScreen: false);
        await inbox.RefreshCommand.ExecuteAsync(null);

        var row = Assert.Single(inbox.VisibleEvents);
        Assert.Equal("Crash on empty inbox", row.Title);
        Assert.Equal(InboxCategory.Task, row.Category);
        Assert.Equal(InboxRowKind.Assigned, row.Kind);
        Assert.True(row.IsUnread);
        Assert.Equal(1, inbox.TasksCount);
        var detail = Assert.IsType<TaskDetailViewModel>(row.Detail);
        Assert.Equal("#7", detail.RefLabel);
        Assert.Equal("Steps inside.", detail.DescriptionMarkdown);
        Assert.Equal(InboxPrimaryAction.StartWorkspace, detail.Primary);
        // The pull request searches name the account's login, not its display name.
        Assert.Contains(server.Requests, r => r.Path == "/api/v3/search/issues" && r.Query.Contains("q=author:ada+"));
    }

    [Fact]
    public async Task Archiving_a_task_row_moves_it_to_the_archive_pane()
    {
        using var server = CodeHostStandIn.Start(Data);
        await using var host = await WithAccountAsync(server);
        var inbox = new InboxPanelViewModel(host.Scopes, isOnScreen: false);
        await inbox.RefreshCommand.ExecuteAsync(null);

        await inbox.ArchiveCommand.ExecuteAsync(Assert.Single(inbox.VisibleEvents));

        Assert.Empty(inbox.VisibleEvents);
        Assert.Equal(1, inbox.ArchivedCount);
    }

    [Fact]
    public async Task A_failing_account_read_is_called_out_above_the_list()
    {
        using var server = CodeHostStandIn.Start(Data);
        await using var host = await WithAccountAsync(server);
        server.Dispose(); // the host stops answering after the account was added

        var inbox = new InboxPanelViewModel(host.Scopes, isOnScreen: false);
        await inbox.RefreshCommand.ExecuteAsync(null);

        Assert.Empty(inbox.VisibleEvents);
        Assert.True(inbox.HasSyncFailures);
        Assert.Equal("GitHub isn't syncing", inbox.SyncFailureLabel);
    }
}
