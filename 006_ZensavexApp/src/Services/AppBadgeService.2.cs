using Zensavex.Platform.MacOS;
using Zensavex.Platform.Windows;
using Zensavex.Application.Services;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.Services;

/// <summary>
/// OS app badge — the per-platform branch the interface promises. macOS writes the Dock icon's red
/// label (<see cref="MacOSDockIcon.TrySetBadgeLabel"/>), Windows stamps the taskbar overlay icon
/// (<see cref="Platform.Windows.WindowsTaskbarBadge"/>), and other platforms only store the intent.
/// Every call site updates through <see cref="IAppBadgeService.SetCount"/>.
/// </summary>
public sealed class AppBadgeService : IAppBadgeService
{
    private readonly ILogger<AppBadgeService> _logger;

    /// <summary>
    /// What the badge currently shows, so asking for the same count again is a no-op.
    /// Null until the first apply, so a count of zero still paints: at launch it clears a
    /// badge the previous run may have left standing.
    /// </summary>
    private int? _lastApplied;

    /// <summary>
    /// The taskbar badge, created at the first Windows paint and kept for later ones.
    /// </summary>
    private WindowsTaskbarBadge? _windowsBadge;

    public AppBadgeService(ILogger<AppBadgeService> logger)
    {
        _logger = logger;
    }

    public void SetCount(int count)
    {
        try
        {
            // Apply reads and writes _lastApplied without a lock; running it only on the UI thread
            // keeps those accesses in order.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                Apply(count);
            }
            else
            {
                // Post is fire-and-forget, so SetCount returns before the badge changes.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Apply(count));
            }
        }
        catch
        {
            // The badge is cosmetic — never let it fault a notification or prompt signal.
        }
    }

    private void Apply(int count)
    {
        // Negative counts clamp to zero; an unchanged count makes no native call.
        try
        {
            if (count < 0) count = 0;
            // On the first call _lastApplied is null, so even a count of zero goes through.
            if (count == _lastApplied) return;

            if (OperatingSystem.IsMacOS())
            {
                // Returns false until the Dock tile is ready — leave _lastApplied untouched
                // so the next change retries.
                if (MacOSDockIcon.TrySetBadgeLabel(FormatDockLabel(count)))
                {
                    _lastApplied = count;
                    _logger.LogInformation("Dock badge set to {Count}", count);
                }

                return;
            }

            if (OperatingSystem.IsWindows())
            {
                // The overlay needs the main window's HWND. No window yet leaves _lastApplied
                // untouched, so the next change retries.
                var hwnd = (Avalonia.Application.Current?.ApplicationLifetime
                    as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                    ?.MainWindow?.TryGetPlatformHandle()?.Handle;

                // A missing window and a zero handle are both treated as "no window yet".
                if (hwnd is not { } handle || handle == IntPtr.Zero) return;

                // Created lazily, so it is built only on Windows and only once a window handle
                // exists.
                _windowsBadge ??= new WindowsTaskbarBadge();

                // True only when the overlay was taken, so the intent is recorded only on a real
                // paint and later changes keep retrying until one succeeds.
                if (_windowsBadge.Apply(handle, FormatOverlayText(count), FormatAccessibleText(count)))
                {
                    _lastApplied = count;
                    _logger.LogInformation("Taskbar overlay badge set to {Count}", count);
                }

                return;
            }

            // Other platforms have no badge to paint; the count is stored only so a repeat of it
            // is skipped.
            _lastApplied = count;
        }
        catch
        {
            // The badge is cosmetic — a failed native paint must never fault a poll or a signal.
        }
    }

    /// <summary>
    /// Screen-reader description the Windows overlay badge carries alongside the pixels. Unlike the
    /// visible labels it has no cap, so the spoken count is exact.
    /// </summary>
    internal static string FormatAccessibleText(int count)
        => count == 1
            ? "1 unread inbox item"
            : count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " unread inbox items";

    /// <summary>
    /// The Dock label: the count up to 999, "999+" past it, and null at zero.
    /// </summary>
    internal static string? FormatDockLabel(int count)
    {
        // For example, 1500 shows as "999+". Null clears the label.
        return count switch
        {
            <= 0 => null,
            <= 999 => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => "999+",
        };
    }

    /// <summary>
    /// The taskbar overlay's label: the count up to 99, "99+" past it, and null at zero.
    /// </summary>
    internal static string? FormatOverlayText(int count)
    {
        // The overlay has less room than the Dock label, so its cap is 99: 150 shows as "99+".
        return count switch
        {
            <= 0 => null,
            <= 99 => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => "99+",
        };
    }
}
