using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Zensavex.App;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Tests.Application;
using static Zensavex.Tests.App.Folders.FolderPageMainWindowTests;

namespace Zensavex.Tests.App.Settings;

/// <summary>
/// What Settings asks for on its way out (it closes first), run by the main window that opened it:
/// MainWindowViewModel over the services <c>AddZensavexApplication</c> registers, on a temp data folder.
/// </summary>
public sealed class SettingsHandOffTests
{
    [Fact]
    public async Task Report_a_problem_on_the_about_page_closes_settings_and_then_opens_the_report_dialog()
    {
        var shown = new List<object>();
        var dialogs = Answering<IDialogService>.Create((method, args) =>
        {
            if (method.Name != nameof(IDialogService.ShowDialogAsync) || args is not [{ } viewModel])
                return null;
            shown.Add(viewModel);
            // In the settings window the user clicks Report a problem… on the About page.
            if (viewModel is SettingsViewModel settings)
                return settings.Diagnostics.ReportProblemCommand.ExecuteAsync(null);
            return null;
        });
        await using var host = await AppCoreHost.StartAsync(s =>
        {
            s.AddSingleton(BuildInfo.AppFacts);
            s.AddSingleton(Answering<IFilePicker>.Create((_, _) => null));
        });
        var window = NewWindow(host, dialogs);

        await window.OpenSettingsCommand.ExecuteAsync(null);

        Assert.Collection(shown,
            first => Assert.True(Assert.IsType<SettingsViewModel>(first).PendingReportProblem),
            second => Assert.IsType<ReportProblemDialogViewModel>(second));
    }

    internal static MainWindowViewModel NewWindow(AppCoreHost host, IDialogService dialogs) =>
        new(host.Scopes,
            Answering<IFolderPicker>.Create((_, _) => null),
            Answering<ITerminalLauncher>.Create((_, _) => null),
            Answering<IFilesystemOpener>.Create((_, _) => null),
            Answering<IExternalEditorLauncher>.Create((_, _) => null),
            NullLogger<MainWindowViewModel>.Instance,
            new EventCenterViewModel(host.Services.GetRequiredService<IEventLogService>()),
            Answering<IRepositoryListChangeNotifier>.Create((_, _) => null),
            Answering<IUpdateAvailableNotifier>.Create((_, _) => null),
            Answering<IAgentStatusNotifier>.Create((_, _) => null),
            Answering<ISessionOpenNotifier>.Create((_, _) => null),
            Answering<IWorktreeFocusNotifier>.Create((_, _) => null),
            Answering<IInboxFocusNotifier>.Create((_, _) => null),
            Answering<IAppActivationNotifier>.Create((_, _) => null),
            Answering<IDesktopNotifier>.Create((_, _) => null),
            dialogs,
            Answering<IAppBadgeService>.Create((_, _) => null));
}
