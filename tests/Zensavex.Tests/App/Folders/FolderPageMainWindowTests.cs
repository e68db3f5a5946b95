/*
 * Tests MainWindowViewModel over the services AppCoreHost builds, with every window service
 * replaced by an Answering<T> proxy so that a test answers only the calls it cares about.
 * StartWithFolderSessionAsync creates the folder at _source with a.txt, registers it, starts a
 * standalone session in it and refreshes a new window, and the rename and delete tests then act on
 * that session's row. The running-session test uses FolderSessionHarness instead: it scans the
 * folder and starts an agent before the window is built. The last test checks that a setting is
 * read during InitializeAsync. xUnit builds a new instance for each test, so each test gets its
 * own _source, which Dispose removes.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.StandaloneSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.StandaloneSessions;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Enums;
using Zensavex.Tests.Application;
using Zensavex.Tests.FolderSessions;

namespace Zensavex.Tests.App.Folders;

/// <summary>
/// The folder page's sessions as the main window lists and acts on them: MainWindowViewModel over the services
/// <c>AddZensavexApplication</c> registers (temp data folder), its window services answering as a user would.
/// </summary>
public sealed class FolderPageMainWindowTests : IDisposable
{
    // The user's folder, outside the data folder (Zensavex refuses its own data as a folder).
    private readonly string _source = Path.Combine(Path.GetTempPath(), "zensavex-notes-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Tests that never create _source hit DirectoryNotFoundException, which is an IOException
        // and so is ignored.
        try { Directory.Delete(_source, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_folders_session_is_listed_under_its_folder_and_renamed_through_the_rename_dialog()
    {
        // Only ShowDialogAsync gets an answer; other calls return null, and Invoke turns that into
        // defaults. The first argument is cast to the rename dialog, its name is filled in, its
        // rename command runs, and the dialog reports true.
        var dialogs = Answering<IDialogService>.Create((method, args) =>
        {
            if (method.Name != nameof(IDialogService.ShowDialogAsync))
                return null;
            // The rename dialog as a user fills it in and clicks Rename session.
            var rename = (RenameStandaloneSessionDialogViewModel)args![0]!;
            rename.Name = "Notes cleanup";
            rename.RenameCommand.Execute(null);
            return Task.FromResult(true);
        });
        await using var host = await AppCoreHost.StartAsync();
        var (window, folderId, session) = await StartWithFolderSessionAsync(host, dialogs);

        // Listed on its folder's page and under the folder in the sidebar, not among the sessions with no project.
        var folder = Assert.Single(window.AllFolders, f => f.Id == folderId);
        var row = Assert.Single(folder.LinkSessions);
        Assert.Equal(session.Id, row.Id);
        Assert.Empty(window.StandaloneSessions);

        await window.RenameSessionCommand.ExecuteAsync(row);

        // The row's display name changes in place, and the stored session carries the same name.
        Assert.Equal("Notes cleanup", row.WorkspaceDisplayName);
        using var scope = host.Scopes.CreateScope();
        var listed = Assert.Single(await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>().ListAsync());
        Assert.Equal("Notes cleanup", listed.DisplayName);
    }

    [Fact]
    public async Task Deleting_a_folders_session_drops_its_link_and_leaves_the_folder()
    {
        // Any question other than the delete confirmation throws, so the test fails if deleting
        // asks something else.
        var confirm = Answering<IConfirmDialogService>.Create((method, _) =>
            method.Name == nameof(IConfirmDialogService.ConfirmDeleteStandaloneSessionAsync)
                ? Task.FromResult(true)
                : throw new InvalidOperationException("Unexpected question: " + method.Name));
        // The confirm service is not a constructor argument of the window, so it goes into the
        // container instead.
        await using var host = await AppCoreHost.StartAsync(s => s.AddSingleton(confirm));
        var (window, folderId, session) = await StartWithFolderSessionAsync(host, Answering<IDialogService>.Create((_, _) => null));
        var folder = Assert.Single(window.AllFolders, f => f.Id == folderId);
        // Checked first so that the later check shows the delete removed the workspace, not that
        // it never existed.
        Assert.True(Directory.Exists(session.WorkspaceRoot));

        await window.DeleteSessionCommand.ExecuteAsync(Assert.Single(folder.LinkSessions));

        Assert.Empty(folder.LinkSessions);
        // The workspace root must be gone, whether it was a file or a directory.
        Assert.False(File.Exists(session.WorkspaceRoot) || Directory.Exists(session.WorkspaceRoot));
        // The user's own file in the folder stays after the session is deleted.
        Assert.True(File.Exists(Path.Combine(folder.CanonicalPath, "a.txt")));
        using var scope = host.Scopes.CreateScope();
        Assert.Empty(await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>().ListAsync());
    }

    [Fact]
    public async Task Opening_a_running_folder_session_lands_in_its_terminal_not_on_the_folder_page()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        var folderId = await harness.AddFolderAsync();
        var target = new FolderSessionLaunchTarget(folderId, harness.Source, "source", false, []);
        var scan = new FolderScanViewModel(target, harness.Services.GetRequiredService<IServiceScopeFactory>());
        // The scan must finish before BuildChoices, whose result is taken as non-null.
        scan.StartScan(CancellationToken.None);
        await scan.ScanTask;
        var choices = scan.BuildChoices()!;
        await using (var scope = harness.Scope())
        {
            var sessions = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
            var created = await sessions.CreateAsync(new CreateFolderSessionRequest(folderId, choices.Scan, "Session 1",
                choices.ContinueFromCommittedHead, choices.SizeConfirmed, "claude", "claude", null, null));
            // Starting the agent is what puts the session in the Running state checked below.
            Assert.True((await sessions.TryBeginAgentAsync(created.SessionId)).Started);
        }

        var window = NewWindow(harness.Services, Answering<IDialogService>.Create((_, _) => null));
        await window.RefreshAsync();
        // There must be exactly one folder, holding exactly one session.
        var session = Assert.Single(Assert.Single(window.AllFolders).Sessions);
        Assert.Equal(FolderSessionState.Running, session.State);

        // The folder page's Open on the session's card.
        window.SelectFolderSessionCommand.Execute(session);

        Assert.True(window.IsWorkspaceTabSelected);
        Assert.False(window.IsFolderPageSelected);
    }

    [Fact]
    public async Task The_isolated_folder_sessions_setting_is_read_when_the_window_starts()
    {
        await using var host = await AppCoreHost.StartAsync();
        using (var scope = host.Scopes.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetBoolAsync("experimental.isolatedFolderSessions", true);
        var window = NewWindow(host.Services, Answering<IDialogService>.Create((_, _) => null));

        await window.InitializeAsync();

        Assert.True(window.IsolatedFolderSessions);
    }

    /// <summary>A folder with a file, a session started in it (a link session), and the main window refreshed over them.</summary>
    private async Task<(MainWindowViewModel Window, Guid FolderId, StandaloneSessionItem Session)> StartWithFolderSessionAsync(
        AppCoreHost host, IDialogService dialogs)
    {
        var source = _source;
        Directory.CreateDirectory(source);
        await File.WriteAllTextAsync(Path.Combine(source, "a.txt"), "hello\n");
        Guid folderId;
        StandaloneSessionItem session;
        using (var scope = host.Scopes.CreateScope())
        {
            folderId = (await scope.ServiceProvider.GetRequiredService<IFolderService>().AddFolderAsync(source, false)).Id;
            session = await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>()
                .CreateInFolderAsync(folderId, new CreateStandaloneSessionRequest("claude", "claude", null, "Tidy the notes"));
        }

        // dialogs is the only window service a caller chooses; NewWindow supplies the rest.
        var window = NewWindow(host.Services, dialogs);
        await window.RefreshAsync();
        return (window, folderId, session);
    }

    /// <summary>The main window over these services, its window services doing nothing unless a test says otherwise.</summary>
    internal static MainWindowViewModel NewWindow(IServiceProvider services, IDialogService dialogs) =>
        new(services.GetRequiredService<IServiceScopeFactory>(),
            Answering<IFolderPicker>.Create((_, _) => null),
            Answering<ITerminalLauncher>.Create((_, _) => null),
            Answering<IFilesystemOpener>.Create((_, _) => null),
            Answering<IExternalEditorLauncher>.Create((_, _) => null),
            NullLogger<MainWindowViewModel>.Instance,
            new EventCenterViewModel(services.GetRequiredService<IEventLogService>()),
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

    /// <summary>An interface answered by one function; events and members the test doesn't care about do nothing.</summary>
    public class Answering<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// Assigned in Create right after the proxy is built, before any call can reach Invoke.
        /// </summary>
        private Func<MethodInfo, object?[]?, object?> _answer = null!;

        public static T Create(Func<MethodInfo, object?[]?, object?> answer)
        {
            // DispatchProxy.Create returns a T implemented by a generated subclass of
            // Answering<T>, so the cast through object reaches the field.
            var proxy = Create<T, Answering<T>>();
            ((Answering<T>)(object)proxy)._answer = answer;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Event accessors are dropped, so handlers are never stored and the proxy never raises
            // an event.
            if (method is null || method.Name.StartsWith("add_", StringComparison.Ordinal)
                || method.Name.StartsWith("remove_", StringComparison.Ordinal))
                return null;
            var answer = _answer(method, args);
            // A non-null answer is returned as given, so it must fit the method's return type;
            // void methods get null.
            if (answer is not null || method.ReturnType == typeof(void))
                return answer;
            // A null answer for a Task method becomes a completed task so that awaits finish.
            // Value types get their default, such as false for bool or 0 for int, and other types
            // get null.
            if (method.ReturnType == typeof(Task))
                return Task.CompletedTask;
            return method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
