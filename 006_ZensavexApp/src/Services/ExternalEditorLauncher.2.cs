using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Shells out to the user's configured external editor to open a folder. The kind
/// ("vscode" / "sublime" / "custom") and, for "custom", the command template live in
/// settings and are re-read on every call — no in-memory cache.
///
/// <para>VS Code: spawns <c>code &lt;path&gt;</c> directly; if that fails on macOS, falls
/// back to <c>open -a "Visual Studio Code" &lt;path&gt;</c>.</para>
///
/// <para>Sublime Text: spawns <c>subl &lt;path&gt;</c> directly; if it fails to spawn on
/// macOS (e.g. the user never installed the `subl` shell helper), falls back to
/// <c>open -a "Sublime Text" &lt;path&gt;</c>.</para>
///
/// <para>Custom: uses <see cref="ShellCommandLine.Tokenize"/> (no substitution) to split
/// the stored template, replaces every occurrence of the literal placeholder token
/// <c>{path}</c> in any token with the target path, and appends the path as its own
/// trailing argument if the placeholder never appeared at all.
/// Argv[0] gets the same treatment, so a template like <c>/bin/tool --open {path}</c> works
/// even when the tool itself is keyed off the path.</para>
/// </summary>
public sealed class ExternalEditorLauncher : IExternalEditorLauncher
{
    private readonly ISettingsService _settings;

    public ExternalEditorLauncher(ISettingsService settings)
    {
        _settings = settings;
    }

    public async Task LaunchAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path must not be empty.", nameof(path));
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"Folder does not exist: {path}");

        // A missing setting falls back to VS Code, and so does any unrecognized kind through the
        // default branch below.
        var kind = await _settings.GetAsync("editor.kind", cancellationToken)
            ?? "vscode";

        switch (kind)
        {
            case "sublime":
                LaunchSublime(path);
                break;
            case "custom":
                var customCommand = await _settings.GetAsync("editor.customCommand", cancellationToken);
                LaunchCustom(customCommand, path);
                break;
            case "vscode":
            default:
                LaunchVsCode(path);
                break;
        }
    }

    private static void LaunchVsCode(string path)
    {
        try
        {
            // Process.Start throws when the executable cannot be started. Only on macOS is that
            // caught and retried through "open -a"; elsewhere it propagates to the caller.
            Start("code", new[] { path });
        }
        catch when (OperatingSystem.IsMacOS())
        {
            Start("open", new[] { "-a", "Visual Studio Code", path });
        }
    }

    private static void LaunchSublime(string path)
    {
        try
        {
            Start("subl", new[] { path });
        }
        catch when (OperatingSystem.IsMacOS())
        {
            Start("open", new[] { "-a", "Sublime Text", path });
        }
    }

    private static void LaunchCustom(string? command, string path)
    {
        // Checked here so a missing template gives a settings-specific error rather than the
        // argument error from the parser.
        if (string.IsNullOrWhiteSpace(command))
            throw new InvalidOperationException("No custom editor command is configured.");

        var (fileName, arguments) = ParseCustomCommand(command, path);
        Start(fileName, arguments);
    }

    /// <summary>
    /// Tokenizes <paramref name="command"/> and performs literal <c>{path}</c> substitution
    /// (<c>{path}</c> may appear inside larger tokens). Every token has every occurrence of
    /// <c>"{path}"</c> replaced with <paramref name="path"/>; if that never happened,
    /// <paramref name="path"/> is appended as a final argument so a bare template like
    /// <c>subl</c> still just gets the folder passed.
    /// </summary>
    public static (string FileName, IReadOnlyList<string> Arguments) ParseCustomCommand(string command, string path)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("Command must not be empty.", nameof(command));

        var tokens = ShellCommandLine.Tokenize(command);
        if (tokens.Count == 0)
            throw new ArgumentException("Command must not be empty.", nameof(command));

        var fileName = tokens[0];
        var arguments = new List<string>(tokens.Count);
        var substituted = false;

        // Argument tokens start at index 1; token 0 is the executable, handled separately below.
        for (var i = 1; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token.Contains("{path}", StringComparison.Ordinal))
            {
                arguments.Add(token.Replace("{path}", path, StringComparison.Ordinal));
                substituted = true;
            }
            else
            {
                arguments.Add(token);
            }
        }

        // Argv[0] gets the same literal {path} treatment as the rest of the tokens, and
        // counts as "substituted" for the append check below.
        if (fileName.Contains("{path}", StringComparison.Ordinal))
        {
            fileName = fileName.Replace("{path}", path, StringComparison.Ordinal);
            substituted = true;
        }

        // The path is appended only when no token contained the placeholder. For "edit --wait" the
        // args become ["--wait", path]; for "edit --dir={path}" no extra argument is added.
        if (!substituted)
            arguments.Add(path);

        return (fileName, arguments);
    }

    /// <summary>
    /// Runs a process with the argument array passed directly (never through a shell) so a
    /// path with spaces/quotes in it is safe and isn't re-tokenized by a shell.
    /// </summary>
    private static void Start(string fileName, IReadOnlyList<string> arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
        };
        foreach (var arg in arguments)
            psi.ArgumentList.Add(arg);

        // The Process returned is not awaited or disposed; the launch is fire-and-forget, and the
        // editor's exit code is never seen.
        Process.Start(psi);
    }
}
