using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Enums;

namespace Zensavex.Tests.FolderSessions;

public class FolderSessionFlowTests
{
    [Fact]
    public async Task Preparing_a_session_copies_the_loose_files_and_gives_the_repository_a_worktree()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        var (created, _) = await PrepareAsync(harness);

        Assert.Equal("first notes\n", await File.ReadAllTextAsync(Path.Combine(created.WorkspaceRoot, "notes.txt")));
        Assert.Equal("# plan\n", await File.ReadAllTextAsync(Path.Combine(created.WorkspaceRoot, "docs", "plan.md")));
        var worktree = Path.Combine(created.WorkspaceRoot, "app");
        Assert.Equal("main\n", await File.ReadAllTextAsync(Path.Combine(worktree, "main.txt")));
        Assert.StartsWith(FolderSessionLayout.SessionBranchPrefix, FolderSessionHarness.Git(worktree, "branch", "--show-current"));
        Assert.Contains(worktree, FolderSessionHarness.Git(Path.Combine(harness.Source, "app"), "worktree", "list"));

        await using var scope = harness.Scope();
        var detail = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().GetAsync(created.SessionId);
        Assert.Equal(FolderSessionState.Ready, detail!.Summary.State);
        Assert.Equal(FolderRepoPreparationStep.Ready, Assert.Single(detail.Repositories).Step);
    }

    /// <summary>Scans the folder and prepares a session of it, as the folder-scan screen does.</summary>
    internal static async Task<(FolderSessionCreated Created, Guid FolderId)> PrepareAsync(FolderSessionHarness harness)
    {
        var folderId = await harness.AddFolderAsync();
        await using var scope = harness.Scope();
        var service = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
        var scan = await service.ScanAsync(new FolderScanRequest(harness.Source, [], false));
        Assert.True(scan.CanCreate, string.Join("; ", scan.Issues.Select(i => i.Message)));
        Assert.Equal("app", Assert.Single(scan.Repositories).RelativePath);
        var created = await service.CreateAsync(new CreateFolderSessionRequest(
            folderId, scan, "first session", false, true, "claude", "claude", null, null));
        return (created, folderId);
    }
}
