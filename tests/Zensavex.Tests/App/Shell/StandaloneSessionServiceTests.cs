using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.StandaloneSessions;
using Zensavex.Application.Services.StandaloneSessions;
using Zensavex.Domain.Entities;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Shell;

/// <summary>
/// The standalone sessions the main window lists (IStandaloneSessionService as AddZensavexApplication
/// registers it, on a temp data folder).
/// </summary>
public sealed class StandaloneSessionServiceTests
{
    [Fact]
    public async Task A_created_session_gets_its_own_folder_under_the_data_root_and_is_listed()
    {
        await using var host = await AppCoreHost.StartAsync();
        StandaloneSessionItem created;
        using (var scope = host.Scopes.CreateScope())
        {
            created = await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>()
                .CreateAsync(new CreateStandaloneSessionRequest("claude-code", "claude", null, "Fix the login page\nthen test"));
        }

        Assert.True(Directory.Exists(created.WorkspaceRoot));
        Assert.Equal(StandaloneSession.KeyFor(created.Id), Path.GetFileName(created.WorkspaceRoot));
        Assert.StartsWith(Path.GetFullPath(host.Root), Path.GetFullPath(created.WorkspaceRoot));

        using (var scope = host.Scopes.CreateScope())
        {
            var listed = Assert.Single(await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>().ListAsync());
            Assert.Equal(created.Id, listed.Id);
            Assert.Equal("Fix the login page", listed.PromptTitle);
            Assert.Null(listed.FolderId);
        }
    }
}
