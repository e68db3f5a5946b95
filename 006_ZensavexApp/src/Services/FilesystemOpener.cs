using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Opens a path with the OS. macOS uses <c>open</c>; Windows uses <c>explorer.exe</c>.
/// Linux is intentionally unsupported per spec.
/// </summary>
public sealed class FilesystemOpener : IFilesystemOpener
{
    public Task OpenFolderAsync(string absolutePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(absolutePath))
            throw new ArgumentException("Path must not be empty.", nameof(absolutePath));

        // Checked up front so a missing folder fails with a typed exception rather than inside the
        // launched file manager.
        if (!Directory.Exists(absolutePath))
            throw new DirectoryNotFoundException($"Folder does not exist: {absolutePath}");

        // Linux and any other host throw rather than guessing at a file manager.
        if (OperatingSystem.IsMacOS())
            OpenMacOS(absolutePath);
        else if (OperatingSystem.IsWindows())
            OpenWindows(absolutePath);
        else
            throw new PlatformNotSupportedException(
                "Open in file manager is supported on macOS and Windows only.");

        // The launch is not awaited, so the returned task is already complete.
        return Task.CompletedTask;
    }

    public Task OpenFileAsync(string absolutePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(absolutePath))
            throw new ArgumentException("Path must not be empty.", nameof(absolutePath));

        // File.Exists is false for a directory, so a folder passed here throws
        // FileNotFoundException. Folders go through OpenFolderAsync.
        if (!File.Exists(absolutePath))
            throw new FileNotFoundException($"File does not exist: {absolutePath}", absolutePath);

        if (OperatingSystem.IsMacOS())
        {
            // `open <path>` opens the file with its registered default app — no -R flag,
            // so the file itself (not its parent folder) is the thing that opens.
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { absolutePath },
            });
        }
        else if (OperatingSystem.IsWindows())
        {
            // ShellExecute on the path itself: the shell routes by file association.
            // explorer.exe <file> would instead open the parent folder with it selected.
            Process.Start(new ProcessStartInfo
            {
                FileName = absolutePath,
                UseShellExecute = true,
            });
        }
        else
        {
            throw new PlatformNotSupportedException(
                "Opening files is supported on macOS and Windows only.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens an http(s) URL in the default browser. Only http(s) is accepted here —
    /// <see cref="OpenFileAsync"/> handles local paths — because this is handed
    /// straight to the OS shell too.
    /// </summary>
    public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("URL must not be empty.", nameof(url));

        // Relative strings, file: and every other scheme are refused. On Windows the string goes
        // to ShellExecute, which would otherwise run whatever program or handler the string names.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException($"Only http(s) URLs are supported: {url}", nameof(url));
        }

        if (OperatingSystem.IsMacOS())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { url },
            });
        }
        else if (OperatingSystem.IsWindows())
        {
            // ShellExecute on an http(s) URL opens the user's default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        else
        {
            throw new PlatformNotSupportedException(
                "Opening URLs is supported on macOS and Windows only.");
        }

        return Task.CompletedTask;
    }

    /// <summary>The macOS Privacy &amp; Security deep link.</summary>
    internal const string MacPrivacySettingsUrl =
        "x-apple.systempreferences:com.apple.preference.security?Privacy_FilesAndFolders";

    /// <summary>
    /// Opens the macOS Privacy &amp; Security settings pane. A no-op on Windows, which has
    /// no folder-permission pane to aim at.
    /// </summary>
    public Task OpenPrivacySettingsAsync(CancellationToken cancellationToken = default)
    {
        // Every other host gets a completed task with nothing opened and no signal of that.
        if (OperatingSystem.IsMacOS())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { MacPrivacySettingsUrl },
            });
        }

        return Task.CompletedTask;
    }

    private static void OpenMacOS(string absolutePath)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false,
            ArgumentList = { absolutePath },
        });
    }

    /// <summary>
    /// explorer.exe receives the folder as one ArgumentList entry, so spaces in the path need no
    /// manual quoting.
    /// </summary>
    private static void OpenWindows(string absolutePath)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            UseShellExecute = false,
            ArgumentList = { absolutePath },
        });
    }
}
