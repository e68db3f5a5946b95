using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Per-platform shell-outs for <see cref="IFilesystemOpener"/> — no third-party package is
/// needed for any of these; each just asks the OS to open the folder, file or URL.
///
/// macOS: <c>open &lt;path-or-url&gt;</c>.
///
/// Windows: <c>explorer.exe &lt;path&gt;</c> for a folder; files and URLs are handed to the
/// shell so their registered default application opens them.
/// </summary>
public sealed class FilesystemOpener : IFilesystemOpener
{
    /// <summary>
    /// The token is ignored and the work is synchronous; the Task is returned already completed.
    /// </summary>
    public Task OpenFolderAsync(string absolutePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(absolutePath))
            throw new ArgumentException("Path must not be empty.", nameof(absolutePath));
        // The existence check happens before any process is spawned, so a bad path fails with a
        // specific exception rather than an OS dialog.
        if (!Directory.Exists(absolutePath))
            throw new DirectoryNotFoundException($"Folder does not exist: {absolutePath}");

        if (OperatingSystem.IsMacOS())
        {
            OpenMacOS(absolutePath);
        }
        else if (OperatingSystem.IsWindows())
        {
            OpenWindows(absolutePath);
        }
        else
        {
            throw new PlatformNotSupportedException(
                "Open in file manager is supported on macOS and Windows only.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens <paramref name="absolutePath"/> with its default application. macOS:
    /// <c>open &lt;path&gt;</c>. Windows: shell execution of the file itself.
    /// </summary>
    public Task OpenFileAsync(string absolutePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(absolutePath))
            throw new ArgumentException("Path must not be empty.", nameof(absolutePath));
        if (!File.Exists(absolutePath))
            throw new FileNotFoundException($"File does not exist: {absolutePath}", absolutePath);

        if (OperatingSystem.IsMacOS())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { absolutePath },
            });
        }
        else if (OperatingSystem.IsWindows())
        {
            // On Windows, shell execution lets the file's registered handler open it. This path
            // goes through the shell, unlike the folder and macOS cases.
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

    public Task OpenUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("URL must not be empty.", nameof(url));
        // Only absolute http/https URIs pass, so on Windows shell execution is never handed a file
        // path or some other scheme.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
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
            // The shell routes the URL to the default browser.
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

    private static void OpenMacOS(string absolutePath)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "open", UseShellExecute = false, ArgumentList = { absolutePath },
        });
    }

    /// <summary>
    /// Opens the folder in a new Explorer window, passing the path as a single argument.
    /// </summary>
    private static void OpenWindows(string absolutePath)
    {
        // The path is a single ArgumentList entry, so spaces in it need no quoting.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe", UseShellExecute = false, ArgumentList = { absolutePath },
        });
    }
}
