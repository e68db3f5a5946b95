/*
 * Starts the desktop app from the CLI. On Windows it runs an executable found beside the CLI. On
 * macOS it calls open, either with an app bundle found by walking up from the CLI's directory or
 * with an app looked up by name. TryLaunch returns true as soon as the process starts, without
 * waiting for the app, and any exception becomes the error text.
 */
using System.Diagnostics;
using Zensavex.Cli.Ipc;

namespace Zensavex.Cli;

/// <summary>
/// Launches Zensavex.app on macOS and Zensavex.exe on Windows.
/// </summary>
internal sealed class AppLauncher : IAppLauncher
{
    public bool TryLaunch(out string? error)
    {
        error = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var exe = FindWindowsAppExe();
                if (exe is null)
                {
                    error = $"Zensavex.App.exe was not found next to the zensavex CLI.";
                    return false;
                }

                // UseShellExecute starts the executable as a separate process, and the returned
                // Process is dropped, so nothing waits on it.
                Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                });
                return true;
            }

            if (OperatingSystem.IsMacOS())
            {
                var startInfo = new ProcessStartInfo("open")
                {
                    UseShellExecute = false,
                };

                var appBundle = FindMacAppBundle();
                if (appBundle is not null)
                {
                    startInfo.ArgumentList.Add(appBundle);
                }
                else
                {
                    // Without a bundle found above the CLI, open falls back to locating an app
                    // named Zensavex by name.
                    startInfo.ArgumentList.Add("-a");
                    startInfo.ArgumentList.Add("Zensavex");
                }

                // True here means only that the open process started, since its exit code is never
                // checked.
                Process.Start(startInfo);
                return true;
            }

            error = "Launching Zensavex is only supported on macOS and Windows.";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// This is the directory of the running assembly. When Location yields no directory, such as an
    /// empty location, it falls back to AppContext.BaseDirectory.
    /// </summary>
    private static string BaseDir =>
        Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
        ?? AppContext.BaseDirectory;

    private static string? FindMacAppBundle()
    {
        // Zensavex.app/Contents/MacOS/ → bundle root
        for (var dir = new DirectoryInfo(BaseDir); dir is not null; dir = dir.Parent)
        {
            if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                return dir.FullName;
            }
        }

        return null;
    }

    private static string? FindWindowsAppExe()
    {
        // Order matters: Zensavex.App.exe wins when both files exist.
        string[] candidates = ["Zensavex.App.exe", "Zensavex.exe"];
        foreach (var name in candidates)
        {
            var path = Path.Combine(BaseDir, name);
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }
}
