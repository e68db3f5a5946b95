/*
 * Shows the unread inbox count as a badge on the macOS Dock icon or as a Windows taskbar overlay.
 * SetCount can be called from any thread and hands the work to the UI thread. There, Apply clamps
 * the count and skips a count that was already applied. The count is recorded only after the
 * platform call reports success, so a failed attempt is retried when the same count arrives again.
 * The format helpers cap the text, and a zero count gives a null label. Exceptions are swallowed
 * at both levels.
 */
using Zensavex.Application.Services;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services;

/// Implements IAppBadgeService for platforms we can drive: the macOS Dock icon and the Windows taskbar overlay.
/// Caches the last applied count so we don't redo work on every change.
public sealed class AppBadgeService : IAppBadgeService
{
    private readonly ILogger<AppBadgeService> _logger;
    /// <summary>
    /// Null until the first success, so even a first count of zero is applied.
    /// </summary>
    private int? _lastApplied;
    /// <summary>
    /// Created on the first Windows apply and reused after that.
    /// </summary>
    private Zensavex.Platform.Windows.WindowsTaskbarBadge? _windowsBadge;

    public AppBadgeService(ILogger<AppBadgeService> logger)
    {
        _logger = logger;
    }

    public void SetCount(int count)
    {
        try
        {
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                Apply(count);
            }
            else
            {
                // The count is captured now; Apply runs later on the UI thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Apply(count));
            }
        }
        catch
        {
            // Dispatcher unavailable during startup/shutdown; the badge is cosmetic.
        }
    }

    private void Apply(int count)
    {
        try
        {
            if (count < 0) count = 0;
            if (_lastApplied == count) return;

            if (OperatingSystem.IsMacOS())
            {
                // A zero count passes a null label.
                var dockLabel = FormatDockLabel(count);
                if (Zensavex.Platform.MacOS.MacOSDockIcon.TrySetBadgeLabel(dockLabel))
                {
                    _lastApplied = count;
                    _logger.LogInformation("Dock badge set to {Count}", count);
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                // Reads the native handle of the classic desktop main window; this is null before
                // a window exists.
                var hwnd = (Avalonia.Application.Current?.ApplicationLifetime as
                            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                    ?.MainWindow?.TryGetPlatformHandle()?.Handle ?? null;
                // Returns without recording the count, so a later call tries again once a window
                // handle exists.
                if (hwnd is null or 0) return;
                _windowsBadge ??= new Zensavex.Platform.Windows.WindowsTaskbarBadge();
                if (_windowsBadge.Apply(hwnd.Value, FormatOverlayText(count), FormatAccessibleText(count)))
                {
                    _lastApplied = count;
                    _logger.LogInformation("Taskbar overlay badge set to {Count}", count);
                }
            }
            else
            {
                // No-op on unsupported platforms; remember anyway so we don't repeat the no-op.
                _lastApplied = count;
            }
        }
        catch
        {
            // Best-effort; ignore stray NSApplication failures during shutdown.
        }
    }

    /// <summary>
    /// This count is not capped: 1 gives "1 unread inbox item", 5 gives "5 unread inbox items".
    /// </summary>
    internal static string FormatAccessibleText(int count) =>
        (count == 1 ? "1" : count.ToString(System.Globalization.CultureInfo.InvariantCulture)) +
        (count == 1 ? " unread inbox item" : " unread inbox items");

    /// <summary>
    /// Example: 1000 gives "999+".
    /// </summary>
    internal static string? FormatDockLabel(int count) => count switch
    {
        <= 0 => null,
        <= 999 => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => "999+"
    };

    /// <summary>
    /// Narrower cap than the Dock: 100 gives "99+".
    /// </summary>
    internal static string? FormatOverlayText(int count) => count switch
    {
        <= 0 => null,
        <= 99 => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => "99+"
    };
}
