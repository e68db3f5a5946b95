using System.Runtime.Versioning;

namespace Zensavex.Platform.Windows;

/// <summary>
/// One Zensavex per user session: the first process holds a named mutex for its whole life; a
/// later one hands its request to that process and exits.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsSingleInstance
{
    private static Mutex? _primary;

    /// <summary>
    /// True when this process became the primary instance. Otherwise <paramref name="forward"/> is
    /// called to hand the request to the running one, and false is returned.
    /// </summary>
    public static bool TryBecomePrimary(Func<bool> forward)
    {
        var mutex = new Mutex(initiallyOwned: true, @"Local\Zensavex-" + Environment.UserName, out var createdNew);
        if (createdNew)
        {
            // Kept referenced so the mutex lives as long as the process.
            _primary = mutex;
            return true;
        }
        mutex.Dispose();
        forward();
        return false;
    }
}
