/*
 * Starts the Avalonia desktop app by choosing one main window. A terminal-geometry diagnostic
 * window is used when an environment variable asks for it, a startup-error window when Program
 * recorded a startup failure, and otherwise the main window bound to a view model from Program's
 * service provider. On macOS, Initialize creates the native menu bar first;
 * OnFrameworkInitializationCompleted later binds it to the view model and window, applies the Dock
 * icon after the window opens, and routes notification clicks to focus notifiers. On Windows,
 * focus requests that Program recorded before the UI existed are delivered once the window opens.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Zensavex.App.Diagnostics;
using Zensavex.Platform.MacOS;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.App.Views;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// The Avalonia resource URI of the app icon.
    /// </summary>
    internal const string IconAssetUri = "avares://Zensavex/Assets/app-icon.png";

    /// <summary>
    /// Higher-resolution icon used only for the macOS Dock image.
    /// Other icons keep using <see cref="IconAssetUri"/>.
    /// </summary>
    internal const string MacDockIconAssetUri = "avares://Zensavex/Assets/app-icon-macos.png";

    /// <summary>
    /// Set only on macOS, in Initialize. Elsewhere it stays null, and the menu binding in
    /// OnFrameworkInitializationCompleted is then skipped.
    /// </summary>
    private MacMenuBar? _menuBar;

    public override void Initialize()
    {
        // The XAML is loaded before any native menu is attached to the application.
        AvaloniaXamlLoader.Load(this);

        if (OperatingSystem.IsMacOS())
        {
            _menuBar = MacMenuBar.Create();
            // This is the application-level menu. The window-level menu is attached later, once a
            // window exists.
            NativeMenu.SetMenu(this, _menuBar.AppMenu);
        }
    }

    /// <summary>
    /// Relies on Initialize having already run, since it reads _menuBar. Each early branch calls
    /// the base method before returning, so framework completion happens on every path.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Install the UI thread's crash hook before any window is created.
        CrashHooks.InstallDispatcherHook();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Only the exact value "1" selects the diagnostic window. It skips the startup-failure
            // check and never touches the service provider.
            if (Environment.GetEnvironmentVariable("ZENSAVEX_TERMINAL_GEOMETRY_DIAG") == "1")
            {
                desktop.MainWindow = new TerminalGeometryDiagWindow();
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // Checked before Program.Services is used. The error window is built from the failure
            // and the session ledger alone, not from the provider.
            StartupFailure? failure = Program.StartupFailure;
            if (failure is not null)
            {
                desktop.MainWindow = CreateStartupErrorWindow(failure, sessions: Program.SessionLedger);
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // The null-forgiving operator assumes Services is set whenever no startup failure was
            // recorded. GetRequiredService throws if the view model is not registered.
            var mainViewModel = Program.Services!.GetRequiredService<MainWindowViewModel>();
            var window = new MainWindow { DataContext = mainViewModel };
            desktop.MainWindow = window;

            if (OperatingSystem.IsMacOS())
            {
                // The handler is attached before the window is shown, so it sees the first Opened
                // event.
                window.Opened += (_, _) =>
                {
                    // The Dock icon is applied one dispatcher turn after the window opens.
                    Dispatcher.UIThread.Post(
                        () => ApplyMacOsDockIcon(),
                        DispatcherPriority.Background);
                };

                // Copied to a local so the closures below hold a fixed, non-null reference.
                var menuBar = _menuBar;
                if (menuBar is not null)
                {
                    // The delegate is passed so the menu reads window.IsActive whenever it asks,
                    // not once at bind time.
                    menuBar.Bind(mainViewModel, isWindowFocused: () => window.IsActive);
                    NativeMenu.SetMenu(window, menuBar.WindowMenu);
                    // Each focus change posts a refresh at Background priority, so it runs after
                    // the higher-priority dispatcher work already queued.
                    window.Activated += (_, _) => Dispatcher.UIThread.Post(menuBar.Refresh, DispatcherPriority.Background);
                    window.Deactivated += (_, _) => Dispatcher.UIThread.Post(menuBar.Refresh, DispatcherPriority.Background);
                }

                // Native notifications are wired only when running inside a macOS app bundle.
                if (MacOSUserNotification.IsRunningInAppBundle())
                {
                    // GetService returns null for an unregistered service. No delegate is
                    // installed unless both notifiers exist.
                    var focusNotifier = Program.Services!.GetService<IWorktreeFocusNotifier>();
                    var inboxNotifier = Program.Services!.GetService<IInboxFocusNotifier>();
                    if (focusNotifier is not null && inboxNotifier is not null)
                    {
                        // The first callback forwards the worktree token unchanged. The second
                        // turns the inbox tokens into an InboxFocusRequest.
                        MacOSUserNotification.EnsureDelegate(
                            focusNotifier.Notify,
                            (token, idToken) =>
                            {
                                // A stale or mangled token is dropped, never forwarded.
                                if (!NotificationActivation.TryParseInboxTabToken(token, out InboxItemKind tab))
                                {
                                    return;
                                }

                                // An unparsable entity id is not fatal: the tab is still focused,
                                // with a null entity id.
                                Guid? entityId = NotificationActivation.TryParseInboxEntityIdToken(
                                    idToken, out Guid parsedId)
                                    ? parsedId
                                    : null;

                                inboxNotifier.Notify(new InboxFocusRequest(tab, entityId));
                            });
                    }
                }
            }

            // Both checks are independent, so one launch can deliver a worktree focus and an inbox
            // focus.
            if (OperatingSystem.IsWindows())
            {
                // On Windows a notification activation relaunches the app: a pending
                // focus request is delivered once the main window has opened.
                string? pendingFocus = Program.PendingWorktreeFocus;
                // Null means this launch carries no pending worktree focus.
                if (pendingFocus is not null)
                {
                    var focusNotifier = Program.Services!.GetService<IWorktreeFocusNotifier>();
                    if (focusNotifier is not null)
                    {
                        window.Opened += (_, _) => Dispatcher.UIThread.Post(
                            () => focusNotifier.Notify(pendingFocus),
                            DispatcherPriority.Background);
                    }
                }

                // Same pattern as the worktree focus: a null value means nothing is pending.
                InboxFocusRequest? pendingInbox = Program.PendingInboxFocus;
                if (pendingInbox is not null)
                {
                    var inboxNotifier = Program.Services!.GetService<IInboxFocusNotifier>();
                    if (inboxNotifier is not null)
                    {
                        window.Opened += (_, _) => Dispatcher.UIThread.Post(
                            () => inboxNotifier.Notify(pendingInbox),
                            DispatcherPriority.Background);
                    }
                }
            }
        }

        // Reached on the normal path, and when the lifetime is not a classic desktop lifetime.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The view model receives no ready report service (reportService is null), only a factory.
    /// When the caller passes none, the factory calls StartupReportService with the failure.
    /// </summary>
    internal static StartupErrorWindow CreateStartupErrorWindow(
        StartupFailure failure,
        Func<IProblemReportService>? reporting = null,
        SessionLedger? sessions = null) =>
        new StartupErrorWindow
        {
            DataContext = new StartupErrorViewModel(
                failure,
                new FilesystemOpener(),
                reportService: null,
                reporting: reporting ?? (() => StartupReportService(failure)),
                sessions: sessions),
        };

    /// <summary>
    /// The report service available before the service provider exists.
    /// </summary>
    internal static IProblemReportService StartupReportService(StartupFailure failure) =>
        ProblemReporting.Create(failure.DataDirectory, BuildInfo.AppFacts);

    /// <summary>
    /// Applies the high-resolution dock icon, returning whether it was applied.
    /// </summary>
    internal static bool ApplyMacOsDockIcon()
    {
        // On other platforms it returns false without touching the asset.
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        byte[] iconBytes = LoadDockIconBytes();
        // An empty asset returns false without calling the native setter. Otherwise the result is
        // whatever TrySetFromPng reports.
        return iconBytes.Length > 0 && MacOSDockIcon.TrySetFromPng(iconBytes);
    }

    /// <summary>
    /// Reads the whole Dock icon asset into a byte array by copying the asset stream into a
    /// MemoryStream. Both streams are disposed on return.
    /// </summary>
    internal static byte[] LoadDockIconBytes()
    {
        using Stream icon = AssetLoader.Open(new Uri(MacDockIconAssetUri));
        using var buffer = new MemoryStream();
        icon.CopyTo(buffer);
        return buffer.ToArray();
    }
}
