/*
 * Checks issue sync end to end against LoopbackHttpServer, which answers the tracker's REST paths
 * from a lambda on each request. Each test adds an account through IIntegrationAccountService,
 * which reads the current user from the server, then syncs with IIssueService and checks the inbox
 * rows. The first test shows that a later complete feed without the issue closes it into the
 * archive. The second shows that image attachments are downloaded under the host's artifacts
 * folder, listed on the row and named in the brief, while an attachment the server refuses is
 * stored as failed.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Persistence;
using Zensavex.Tests.Integrations;

namespace Zensavex.Tests.Application;

public sealed class IssueSyncTests
{
    [Fact]
    public async Task An_issue_sync_fills_the_inbox_from_the_provider_and_closes_what_the_provider_no_longer_returns()
    {
        // The server's lambda captures this list and serializes it on every request. Clearing it
        // later changes what the next sync sees without a new server.
        var issues = new List<object>
        {
            new { idReadable = "ZEN-7", numberInProject = 7, summary = "Fix the login page", created = 1765000000000, updated = 1765000100000, project = new { shortName = "ZEN", name = "Zensavex" } },
        };
        using var server = new LoopbackHttpServer(request =>
        {
            // Every path answers 401 unless this exact bearer header is present. A passing sync
            // therefore shows the service sends the token given to AddYouTrackAccountAsync.
            if (request.Headers["Authorization"] != "Bearer perm-token") return (401, "{}");
            return request.Url!.AbsolutePath switch
            {
                "/api/users/me" => (200, JsonSerializer.Serialize(new { id = "1-1", login = "jane", fullName = "Jane Doe", email = "jane@example.invalid" })),
                "/api/issues" => (200, JsonSerializer.Serialize(issues)),
                _ => (404, "{}"),
            };
        });
        await using var host = await AppCoreHost.StartAsync();

        Guid accountId;
        using (var scope = host.Services.CreateScope())
        {
            var account = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                .AddYouTrackAccountAsync("perm-token", server.BaseUrl);
            accountId = account.Id;
            Assert.Equal(ProviderKind.YouTrack, account.Provider);
            // The display name comes from the fullName the server returns for the current user.
            Assert.Equal("Jane Doe", account.DisplayName);
        }

        using (var scope = host.Services.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<IIssueService>();
            var report = await service.SyncForAccountAsync(accountId);
            Assert.Equal(1, report.Added);
            var row = Assert.Single(await service.ListAssignedAsync());
            Assert.Equal("ZEN-7", row.ExternalId);
            Assert.Equal("Fix the login page", row.Title);
        }

        // The provider stops returning the issue: a complete feed closes it and the inbox is empty.
        issues.Clear();
        using (var scope = host.Services.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<IIssueService>();
            var report = await service.SyncAllAsync();
            // With the issue missing from the feed, SyncAllAsync reports one closure and no
            // failures, and the row moves from the assigned list to the archived one.
            Assert.Equal(1, report.Closed);
            Assert.Empty(report.Failures);
            Assert.Empty(await service.ListAssignedAsync());
            Assert.Single(await service.ListArchivedAsync());
        }
    }

    [Fact]
    public async Task An_issue_sync_downloads_the_images_it_records_into_the_data_folder_and_the_brief()
    {
        const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"2\" height=\"2\"/>";
        using var server = new LoopbackHttpServer(request =>
        {
            // This is the scheme, host and port of the incoming request, so both attachment URLs
            // point back at this same server.
            var site = request.Url!.GetLeftPart(UriPartial.Authority);
            var search = new
            {
                total = 1,
                issues = new[]
                {
                    new { key = "ABC-1", fields = new
                    {
                        summary = "Fix the chart", project = new { key = "ABC", name = "Alpha" },
                        attachment = new[]
                        {
                            new { filename = "chart.svg", mimeType = "image/svg+xml", content = site + "/secure/attachment/1/chart.svg" },
                            new { filename = "gone.png", mimeType = "image/png", content = site + "/secure/attachment/2/gone.png" },
                        },
                    } },
                },
            };
            // Only chart.svg is served; gone.png falls through to the 404 arm.
            return request.Url.AbsolutePath switch
            {
                "/rest/api/2/serverInfo" => (200, """{"deploymentType": "Server", "version": "9.12.0"}"""),
                "/rest/api/2/myself" => (200, """{"key": "jane", "name": "jane", "displayName": "Jane Doe"}"""),
                "/rest/api/2/search" => (200, JsonSerializer.Serialize(search)),
                "/secure/attachment/1/chart.svg" => (200, svg),
                _ => (404, "{}"),
            };
        });
        await using var host = await AppCoreHost.StartAsync();

        // A Jira account: only its own host's images may come from a private address such as this server's.
        using var scope = host.Services.CreateScope();
        var account = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
            .AddJiraAccountAsync("jane@example.invalid", "pat", server.BaseUrl);
        var service = scope.ServiceProvider.GetRequiredService<IIssueService>();
        await service.SyncForAccountAsync(account.Id);

        // The served image is a file under the data folder, the task lists it and the brief hands it on.
        var row = Assert.Single(await service.ListAssignedAsync());
        var image = Assert.Single(row.Images);
        // The file lives under ArtifactsRoot of TempAppPaths, then inbox, then a folder named by
        // the row id in N format.
        Assert.StartsWith(Path.Combine(host.Root, "artifacts", "inbox", row.Id.ToString("N")), image.AbsolutePath);
        Assert.Equal(svg, File.ReadAllText(image.AbsolutePath));
        Assert.Contains(image.AbsolutePath, await scope.ServiceProvider.GetRequiredService<IInboxWorkspaceService>().BuildBriefAsync(row.Id));
        // The one the server answers 404 was asked for and is kept as failed, with no file.
        var gone = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>().AssignedIssues.AsNoTracking().Single().Images[1];
        // gone is read from the stored row with AsNoTracking. Index 1 is the second attachment of
        // the feed, so this relies on images being kept in feed order.
        Assert.Equal((null, true), (gone.FileName, gone.Failed));
        // Requests records each request line, which proves the download was tried and not skipped.
        Assert.Contains(server.Requests, r => r.Line == "GET /secure/attachment/2/gone.png");
    }
}
