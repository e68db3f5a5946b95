using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using static Zensavex.Tests.App.Folders.FolderPageMainWindowTests;

namespace Zensavex.Tests.App.Settings;

/// <summary>The Report a problem dialog over the report service the program registers, on a temp data folder.</summary>
public sealed class ReportProblemTests : IDisposable
{
    private const string Token = "ghp_0123456789abcdefghijABCDEFGHIJ012345";

    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-report-dialog-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public async Task A_report_is_previewed_without_the_token_and_saved_as_a_zip()
    {
        await using var host = await SettingsHost.StartAsync(Path.Combine(_root, "data"));
        var savePath = Path.Combine(_root, "saved", "report.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(savePath)!);
        var dialogs = new RecordingDialogs();
        var opener = new NoOpener();
        using var scope = host.Services.CreateScope();
        var vm = new ReportProblemDialogViewModel(
            scope.ServiceProvider.GetRequiredService<IProblemReportService>(),
            new FixedSavePicker(savePath),
            opener,
            dialogs,
            new ReportRequest(ReportTrigger.UserMenu),
            new ReportDraft());

        await vm.StartAsync();
        Assert.Equal(ReportDialogState.Ready, vm.State);
        vm.Description = $"Settings froze after saving; my token is {Token}";

        await vm.PreviewDescriptionCommand.ExecuteAsync(null);
        var preview = Assert.IsType<ReportPreviewDialogViewModel>(Assert.Single(dialogs.Shown));
        var cleaned = preview.Text[preview.Text.IndexOf(ReportPreviewDialogViewModel.IssueTrackerHeading, StringComparison.Ordinal)..];
        Assert.Contains("Settings froze after saving", cleaned);
        Assert.DoesNotContain(Token, cleaned);

        Assert.True(vm.SaveCommand.CanExecute(null));
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Null(vm.FailureMessage);
        Assert.Equal("Saved as report.zip.", vm.StatusMessage);
        using var zip = ZipFile.OpenRead(savePath);
        Assert.Contains(zip.Entries, e => e.FullName == "report.json");
    }

    [Fact]
    public async Task Try_again_after_a_failed_preparation_prepares_the_report_again()
    {
        await using var host = await SettingsHost.StartAsync(Path.Combine(_root, "data"));
        using var scope = host.Services.CreateScope();
        var real = scope.ServiceProvider.GetRequiredService<IProblemReportService>();
        // The first staging fails (a full disk); the next one is the service's own.
        var stagings = 0;
        var service = Answering<IProblemReportService>.Create((method, args) =>
            method.Name == nameof(IProblemReportService.StageAsync) && ++stagings == 1
                ? Task.FromException<StagedReport>(new IOException("No space left on device"))
                : method.Invoke(real, args));
        var vm = new ReportProblemDialogViewModel(
            service, new FixedSavePicker(Path.Combine(_root, "report.zip")), new NoOpener(), new RecordingDialogs(),
            new ReportRequest(ReportTrigger.UserMenu), new ReportDraft());

        await vm.StartAsync();
        Assert.True(vm.IsPrepareFailed);
        Assert.Equal("Try again", vm.SendLabel);

        Assert.True(vm.SendCommand.CanExecute(null));
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal(ReportDialogState.Ready, vm.State);
    }

    private sealed class FixedSavePicker(string path) : IFilePicker
    {
        public Task<string?> PickFileAsync(string title, string? suggestedDirectory = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<string?> PickFileAsync(string title, string typeName, IReadOnlyList<string> patterns, string? suggestedDirectory = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<string>> PickFilesAsync(string title, string? suggestedDirectory = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<string?> PickSaveFileAsync(string title, string suggestedName, CancellationToken cancellationToken = default) => Task.FromResult<string?>(path);
    }

    private sealed class NoOpener : IFilesystemOpener
    {
        public Task OpenFolderAsync(string absolutePath, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task OpenFileAsync(string absolutePath, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task OpenPrivacySettingsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class RecordingDialogs : IDialogService
    {
        public List<object> Shown { get; } = [];
        public bool HasOwner => true;
        public bool IsModalOpen => false;
        public event EventHandler? ModalOpening { add { } remove { } }
        public Task<TResult> ShowDialogAsync<TResult>(object viewModel) { Shown.Add(viewModel); return Task.FromResult(default(TResult)!); }
        public Task ShowDialogAsync(object viewModel) { Shown.Add(viewModel); return Task.CompletedTask; }
        public void ShowWindow(object viewModel) => Shown.Add(viewModel);
    }
}
