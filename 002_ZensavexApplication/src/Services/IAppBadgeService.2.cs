namespace Zensavex.Application.Services;

/// <summary>
/// Sets the operating-system badge/overlay for Zensavex's "things needing attention"
/// count — the Dock badge on macOS, the Dock overlay on Windows.
/// </summary>
/// <remarks>
/// The Linux taskbar/dock badge is intentionally not implemented: a direct
/// implementation needs D-Bus (<c>libdbus-1</c>/<c>libsystemd</c>), neither of
/// which is dlopen()'d on a stock Linux distro — only the fixed ABI libraries
/// (glibc/libm/libstdc++/libgcc_s/libdl, all packaged in the DEB) are safe
/// always-available dlopen targets. See <c>docs/cross-platform-web.md</c>.
/// </remarks>
public interface IAppBadgeService
{
    /// <summary>
    /// Show <paramref name="count"/> as the app badge; <paramref name="count"/> ≤ 0
    /// clears it. A no-op on platforms with no badge support — safe to call from
    /// the hook, which stays platform-agnostic.
    /// </summary>
    void SetCount(int count);
}
