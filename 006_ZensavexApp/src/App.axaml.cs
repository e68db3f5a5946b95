using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.App.Views;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        InputModality.Register();

        if (OperatingSystem.IsMacOS())
        {
            // The macOS menu bar is built once, here, and set on the application.
            _menuBar = Zensavex.Platform.MacOS.MacMenuBar.Create();
            NativeMenu.SetMenu(this, _menuBar.AppMenu);
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Dispatcher hook first, before any window exists.
        CrashHooks.InstallDispatcherHook();

        var desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktop != null)
        {
            // A diagnostic-only window replaces the whole app, and no services are resolved on
            // this path.
            if (Environment.GetEnvironmentVariable("ZENSAVEX_TERMINAL_GEOMETRY_DIAG") == "1")
            {
                desktop.MainWindow = new Diagnostics.TerminalGeometryDiagWindow();
            }
            else if (Program.StartupFailure is { } startupFailure)
            {
                // Startup failed: this window owns nothing of the app's services.
                desktop.MainWindow = CreateStartupErrorWindow(startupFailure, sessions: Program.SessionLedger);
            }
            else
            {
                var viewModel = Program.Services.GetRequiredService<MainWindowViewModel>();
                var window = new MainWindow
                {
                    DataContext = viewModel
                };
                desktop.MainWindow = window;

                // Resolved before the recovery is enabled, so the recovery surface borrows
                // this exact instance.
                var dialogs = Program.Services.GetService<IDialogService>();

                // Render-error recovery once the window exists; the open windows and live
                // status are read per use.
                window.Opened += (_, _) => CrashHooks.EnableUiRecovery(
                    dialogs,
                    () => viewModel.OpenReportProblemCommand.ExecuteAsync(null),
                    () => desktop.Windows,
                    () => viewModel.Health.IsBreakActive || viewModel.Onboarding.IsTypeAndEnterOpen);

                if (OperatingSystem.IsMacOS())
                {
                    // The icon is posted at background priority after opening, so the image load
                    // and copy stay off the window's first paint.
                    window.Opened += (_, _) => Dispatcher.UIThread.Post(
                        () => ApplyMacOsDockIcon(), DispatcherPriority.Background);

                    // Bind the menu bar to this window's view model and set it on the window.
                    if (_menuBar is { } macMenuBar)
                    {
                        macMenuBar.Bind(viewModel, () => window.IsActive);
                        NativeMenu.SetMenu(window, macMenuBar.WindowMenu);

                        // The refresh is posted to a background tick rather than run inside
                        // the activation event.
                        window.Activated += (_, _) => Dispatcher.UIThread.Post(
                            macMenuBar.Refresh, DispatcherPriority.Background);
                        window.Deactivated += (_, _) => Dispatcher.UIThread.Post(
                            macMenuBar.Refresh, DispatcherPriority.Background);
                    }

                    // Notification actions are only routed when running inside an app bundle.
                    if (Zensavex.Platform.MacOS.MacOSUserNotification.IsRunningInAppBundle())
                    {
                        // Both notifiers are required; if either is missing, no delegate is
                        // registered, so worktree actions are dropped as well.
                        if (Program.Services.GetService<IWorktreeFocusNotifier>() is { } notifier &&
                            Program.Services.GetService<IInboxFocusNotifier>() is { } inboxNotifier)
                        {
                            // One delegate receives the notification actions for both.
                            Zensavex.Platform.MacOS.MacOSUserNotification.EnsureDelegate(notifier.Notify,
                                (token, idToken) =>
                                {
                                    // An unrecognised tab token drops the action; a bad id token
                                    // still focuses the tab, with no entity selected.
                                    if (!NotificationActivation.TryParseInboxTabToken(token, out var kind))
                                    {
                                        return;
                                    }

                                    var entityId = NotificationActivation.TryParseInboxEntityIdToken(idToken, out var parsed)
                                        ? parsed
                                        : (Guid?)null;
                                    inboxNotifier.Notify(new InboxFocusRequest(kind, entityId));
                                });
                        }
                    }
                }

                // Windows launched from a notification carry the worktree target on the
                // command line; it is delivered once the window has opened.
                if (OperatingSystem.IsWindows() &&
                    Program.PendingWorktreeFocus is { } pendingFocus &&
                    Program.Services.GetService<IWorktreeFocusNotifier>() is { } focusNotifier)
                {
                    // Posted after Opened, so the view model's subscribers are in place before the
                    // focus request arrives.
                    window.Opened += (_, _) => Dispatcher.UIThread.Post(
                        () => focusNotifier.Notify(pendingFocus), DispatcherPriority.Background);
                }

                // The inbox target of such a launch gets its own delivery the same way.
                if (OperatingSystem.IsWindows() &&
                    Program.PendingInboxFocus is { } pendingInbox &&
                    Program.Services.GetService<IInboxFocusNotifier>() is { } inboxFocusNotifier)
                {
                    window.Opened += (_, _) => Dispatcher.UIThread.Post(
                        () => inboxFocusNotifier.Notify(pendingInbox), DispatcherPriority.Background);
                }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the startup error window. Without a <paramref name="reporting"/> factory, a fresh
    /// report service for the failure's data directory is created on use.
    /// </summary>
    internal static StartupErrorWindow CreateStartupErrorWindow(
        StartupFailure failure,
        System.Func<IProblemReportService>? reporting = null,
        SessionLedger? sessions = null) =>
        new StartupErrorWindow
        {
            DataContext = new StartupErrorViewModel(
                failure,
                new FilesystemOpener(),
                null,
                reporting ?? (() => StartupReportService(failure)),
                sessions)
        };

    internal static IProblemReportService StartupReportService(StartupFailure failure) =>
        ProblemReporting.Create(failure.DataDirectory, BuildInfo.AppFacts, null, null);

    /// <summary>
    /// Sets the macOS Dock icon from the bundled artwork. Returns <c>true</c> when the icon
    /// was accepted; <c>false</c> on other platforms, for empty artwork, or when it was refused.
    /// </summary>
    internal static bool ApplyMacOsDockIcon()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        var pixels = LoadDockIconBytes();
        // Empty artwork is never handed to the native call; the short-circuit returns false first.
        return pixels.Length > 0 && Zensavex.Platform.MacOS.MacOSDockIcon.TrySetFromPng(pixels);
    }

    internal static byte[] LoadDockIconBytes()
    {
        using var stream = Avalonia.Platform.AssetLoader.Open(
            new Uri(MacDockIconAssetUri));
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    internal const string IconAssetUri = "avares://Zensavex/Assets/app-icon.png";

    /// <summary>
    /// The macOS Dock artwork; other targets use <see cref="IconAssetUri"/>.
    /// </summary>
    internal const string MacDockIconAssetUri = "avares://Zensavex/Assets/app-icon-macos.png";

    private Zensavex.Platform.MacOS.MacMenuBar? _menuBar;
}
