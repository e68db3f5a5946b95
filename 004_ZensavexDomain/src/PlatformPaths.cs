namespace Zensavex.Domain;

/// <summary>
/// Per-OS base directories for per-user data (spec §3.1). The Mac Application
/// Support location is what the bundling spec requires (let-files-go-mac §4 /
/// 04 §7) and what Electron's <c>app.getPath('userData')</c> returned, so a Mac
/// install reuses the state the Electron shell left there.
/// </summary>
public static class PlatformPaths
{
    /// <summary>The per-user data directory name under the OS base directory.</summary>
    public const string AppDirectoryName = "zensavex";

    /// <summary>
    /// The default data root for the current OS: Windows base
    /// <c>%APPDATA%\zensavex</c>, macOS
    /// <c>~/Library/Application Support/zensavex</c>. A <c>ZENSAVEX_DATA_DIR</c>
    /// override is applied by each host's own resolver, on top of this.
    /// </summary>
    public static string GetDefaultDataRoot()
    {
        var baseDir = OperatingSystem.IsMacOS()
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(baseDir, AppDirectoryName);
    }
}
