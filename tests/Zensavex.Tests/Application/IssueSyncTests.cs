using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Tests.Integrations;

namespace Zensavex.Tests.Application;

public sealed class IssueSyncTests
{
    [Fact]
    public async Task An_issue_sync_fills_the_inbox_from_the_provider_and_closes_what_the_provider_no_longer_returns()
    {
        var issues = new List<object>
        {
            new { idReadable = "ZEN-7", numberInProject = 7, summary = "Fix the login page", created = 1765000000000, updated = 1765000100000, project = new { shortName = "ZEN", name = "Zensavex" } },
        };
        using var server = new LoopbackHttpServer(request =>
        {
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
            Assert.Equal(1, report.Closed);
            Assert.Empty(report.Failures);
            Assert.Empty(await service.ListAssignedAsync());
            Assert.Single(await service.ListArchivedAsync());
        }
    }
}
