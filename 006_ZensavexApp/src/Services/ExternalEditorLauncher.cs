using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Opens a folder in the configured editor via <see cref="Process.Start(ProcessStartInfo)"/>
/// with an argument list, so spaces or special characters in the path cannot break the
/// command. The kind is <c>editor.kind</c>; <c>custom</c> reads <c>editor.customCommand</c>
/// and tokenises it with <see cref="ShellCommandLine"/> rather than handing one formatted
/// string to a shell.
/// </summary>
public sealed class ExternalEditorLauncher : IExternalEditorLauncher
{
    private readonly ISettingsService _settings;

    public ExternalEditorLauncher(ISettingsService settings) => _settings = settings;

    public async Task LaunchAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path must not be empty.", nameof(path));

        // Checked before any process starts, so a missing folder surfaces as
        // DirectoryNotFoundException rather than from the editor.
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"Folder does not exist: {path}");

        // An unset editor.kind means VS Code. The switch matches ordinally and by case, so
        // "Sublime" also lands on the default.
        var kind = await _settings.GetAsync("editor.kind", cancellationToken)
            ?? "vscode";
        switch (kind)
        {
            case "sublime":
                LaunchSublime(path);
                break;

            case "custom":
                // A null or blank stored command is rejected inside LaunchCustom with
                // InvalidOperationException.
                LaunchCustom(await _settings.GetAsync("editor.customCommand", cancellationToken), path);
                break;

            // Anything unrecognised (a value written by a newer build, or a typo) falls
            // back to the default rather than breaking the action.
            default:
                LaunchVsCode(path);
                break;
        }
    }

    private static void LaunchVsCode(string path)
    {
        // Process.Start throws when the executable cannot be found. Only on macOS is that caught
        // and retried; elsewhere the exception reaches the caller.
        try { Start("code", [path]); }
        catch when (OperatingSystem.IsMacOS())
        {
            // Without a `code` shim on the PATH, a Mac falls back on `open -a`.
            Start("open", ["-a", "Visual Studio Code", path]);
        }
    }

    private static void LaunchSublime(string path)
    {
        try { Start("subl", [path]); }
        catch when (OperatingSystem.IsMacOS())
        {
            Start("open", ["-a", "Sublime Text", path]);
        }
    }

    private static void LaunchCustom(string? command, string path)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new InvalidOperationException("No custom editor command is configured.");

        var (fileName, arguments) = ParseCustomCommand(command, path);
        Start(fileName, arguments);
    }

    /// <summary>
    /// Tokenises the custom command and substitutes <c>{path}</c>, returning the
    /// executable and its argument list. A command with no <c>{path}</c> token gets the
    /// folder appended as a final argument, which is the common case for an editor CLI
    /// (<c>zed ~/Zensavex-Workspace</c>).
    /// </summary>
    public static (string FileName, IReadOnlyList<string> Arguments) ParseCustomCommand(string command, string path)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("Command must not be empty.", nameof(command));

        var tokens = ShellCommandLine.Tokenize(command);
        if (tokens.Count == 0)
            throw new ArgumentException("Command must not be empty.", nameof(command));

        var fileName = tokens[0];
        // Capacity covers every token after the executable plus a path appended at the end. For
        // example, 3 tokens give room for 3 arguments.
        var arguments = new List<string>(tokens.Count);
        var placed = false;

        for (var i = 1; i < tokens.Count; i++)
        {
            var token = tokens[i];
            // This is substring replacement, so --folder={path} becomes --folder=/w, and a token
            // holding {path} twice gets both substituted.
            if (token.Contains("{path}", StringComparison.Ordinal))
            {
                arguments.Add(token.Replace("{path}", path, StringComparison.Ordinal));
                placed = true;
            }
            else
            {
                arguments.Add(token);
            }
        }

        // The executable may itself carry the token (a wrapper script path templated in).
        if (fileName.Contains("{path}", StringComparison.Ordinal))
        {
            fileName = fileName.Replace("{path}", path, StringComparison.Ordinal);
            placed = true;
        }

        // With path /w, "zed" gives (zed, [/w]). "code --wait {path}" gives (code, [--wait, /w])
        // with nothing appended.
        if (!placed)
            arguments.Add(path);

        return (fileName, arguments);
    }

    private static void Start(string fileName, IReadOnlyList<string> arguments)
    {
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
        };

        // ProcessStartInfo quotes ArgumentList entries correctly on every platform, so a
        // path or token containing spaces, quotes or backslashes arrives intact.
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);

        // Returns once the process is launched; the editor is not waited on.
        Process.Start(info);
    }
}
