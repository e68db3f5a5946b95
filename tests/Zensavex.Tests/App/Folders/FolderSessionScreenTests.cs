using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Tests.FolderSessions;

namespace Zensavex.Tests.App.Folders;

/// <summary>
/// The folder-session screens' view models (the folder scan, the preparation card, the loose files of the review)
/// over the services <c>AddZensavexApplication</c> registers, on a temp folder with a git repository, and a confirm
/// dialog that answers as a user clicking its primary button.
/// </summary>
public sealed class FolderSessionScreenTests
{
    [Fact]
    public async Task A_folder_is_scanned_prepared_reviewed_and_its_loose_files_applied_back()
    {
        var confirm = new ConfirmAnswers();
        await using var harness = await FolderSessionHarness.CreateAsync(s => s.AddSingleton(confirm.Service));
        var folderId = await harness.AddFolderAsync();
        var scopes = harness.Services.GetRequiredService<IServiceScopeFactory>();
        var target = new FolderSessionLaunchTarget(folderId, harness.Source, "source", false, []);

        // The scan the start dialog shows.
        var scan = new FolderScanViewModel(target, scopes);
        scan.StartScan(CancellationToken.None);
        await scan.ScanTask;
        Assert.Null(scan.ScanError);
        Assert.True(scan.CanProceed);
        Assert.Equal("app", Assert.Single(scan.Repositories).PrimaryText);
        var choices = scan.BuildChoices()!;

        // The session is prepared with the progress card following it.
        var card = new FolderSessionPreparationViewModel(target.DisplayName, new CancellationTokenSource());
        FolderSessionCreated created;
        await using (var scope = harness.Scope())
            created = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().CreateAsync(
                new CreateFolderSessionRequest(folderId, choices.Scan, FolderSessionNames.Next(target.ExistingSessionNames),
                    choices.ContinueFromCommittedHead, choices.SizeConfirmed, "claude", "claude", null, null),
                new Inline<FolderSessionProgress>(card.Report));
        Assert.Equal(created.SessionId, card.SessionId);
        Assert.Equal("first notes\n", await File.ReadAllTextAsync(Path.Combine(created.WorkspaceRoot, "notes.txt")));

        // The agent's turn changes one loose file and adds another.
        await using (var scope = harness.Scope())
        {
            var sessions = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
            Assert.True((await sessions.TryBeginAgentAsync(created.SessionId)).Started);
            await File.WriteAllTextAsync(Path.Combine(created.WorkspaceRoot, "notes.txt"), "notes the agent wrote\n");
            await File.WriteAllTextAsync(Path.Combine(created.WorkspaceRoot, "docs", "new.md"), "new\n");
            await sessions.MarkAgentEndedAsync(created.SessionId);
        }

        // The review's loose files, read the way the review screen reads them.
        FolderSessionReview review;
        await using (var scope = harness.Scope())
            review = await scope.ServiceProvider.GetRequiredService<IFolderSessionReviewService>()
                .GetReviewAsync(created.SessionId, FolderChangeRefresh.Gesture);
        var loose = new LooseFilesReviewViewModel(scopes, created.SessionId);
        loose.Apply(review.Changes.Groups[^1], review.LooseApplyBlock);
        Assert.Equal(
            [("docs/new.md", "Added"), ("notes.txt", "Modified")],
            loose.Files.Select(f => (f.DisplayPath, f.KindText)).OrderBy(f => f.DisplayPath, StringComparer.Ordinal));
        Assert.False(loose.CanApply);

        loose.ToggleSelectAllCommand.Execute(null);
        Assert.True(loose.CanApply);
        await loose.ApplySelectedCommand.ExecuteAsync(null);

        Assert.Null(loose.ErrorMessage);
        var asked = Assert.Single(confirm.LooseApplyPrompts);
        Assert.Equal(2, asked.Items.Count);
        Assert.Equal("notes the agent wrote\n", await File.ReadAllTextAsync(Path.Combine(harness.Source, "notes.txt")));
        Assert.Equal("new\n", await File.ReadAllTextAsync(Path.Combine(harness.Source, "docs", "new.md")));
    }

    [Fact]
    public async Task A_picked_exclusion_inside_a_repository_is_refused_and_the_whole_repository_is_allowed()
    {
        var root = Path.Combine(Path.GetTempPath(), "folder");
        var repositories = new[] { "app" };

        Assert.False(FolderScanViewModel.TryMakeExclusion(root, Path.Combine(root, "app", "src"), repositories, out _, out var inside));
        Assert.Contains("inside the repository app", inside);
        Assert.False(FolderScanViewModel.TryMakeExclusion(root, root, repositories, out _, out _));
        Assert.False(FolderScanViewModel.TryMakeExclusion(root, Path.Combine(root + "-other", "x"), repositories, out _, out _));

        Assert.True(FolderScanViewModel.TryMakeExclusion(root, Path.Combine(root, "app"), repositories, out var whole, out _));
        Assert.Equal("app", whole);
        Assert.True(FolderScanViewModel.TryMakeExclusion(root, Path.Combine(root, "docs", "big"), repositories, out var nested, out _));
        Assert.Equal("docs/big", nested);
    }

    /// <summary>Reports on the caller's thread, so the card has taken every step before CreateAsync returns.</summary>
    private sealed class Inline<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>The confirm dialog as a user answers it: the loose-files apply is confirmed; nothing else is expected.</summary>
    private sealed class ConfirmAnswers
    {
        public List<LooseFilesApplyPrompt> LooseApplyPrompts { get; } = [];
        public IConfirmDialogService Service { get; }

        public ConfirmAnswers() => Service = FolderPageMainWindowTests.Answering<IConfirmDialogService>.Create((method, args) =>
        {
            if (method.Name != nameof(IConfirmDialogService.ConfirmApplyLooseFilesAsync))
                throw new InvalidOperationException("The folder screen asked an unexpected question: " + method.Name);
            LooseApplyPrompts.Add((LooseFilesApplyPrompt)args![0]!);
            return Task.FromResult(true);
        });
    }
}
