using System.Diagnostics;
using System.Text;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// How to start an agent CLI. <c>.cmd</c>/<c>.bat</c> shims on Windows run
/// through <c>cmd.exe</c>; everything else runs directly.
/// </summary>
internal static class AgentCliProcess
{
    /// <param name="isWindows">
    /// Injected host seam: the batch-shim check and the environment key
    /// comparison follow this OS; null means the host's.
    /// </param>
    internal static ProcessStartInfo CreateStartInfo(
        string cliPath,
        string augmentedPath,
        IReadOnlyList<string> arguments,
        bool? isWindows = null,
        string? claudeConfigDir = null,
        string? workingDirectory = null,
        bool scrubAgentSession = false,
        bool redirectStandardInput = false,
        // Variables to hide from the CLI. Entries match case-insensitively
        // on Windows, exactly on Unix.
        IReadOnlyList<string>? removeEnvironment = null)
    {
        // Resolved once so the shim choice, git environment and key comparison all follow the same
        // OS.
        var isWindows_ = isWindows ?? OperatingSystem.IsWindows();
        // A shim is recognized by extension alone, case-insensitively.
        var useBatchShim = isWindows_ && IsBatchShim(cliPath);
        var info = new ProcessStartInfo
        {
            FileName = useBatchShim
                ? Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe"
                : cliPath,
            // Without an explicit directory the CLI runs from the user's home.
            WorkingDirectory = workingDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (redirectStandardInput)
        {
            info.RedirectStandardInput = true;
            // UTF-8 without a byte-order mark, so the CLI's first stdin read doesn't start with
            // BOM bytes.
            info.StandardInputEncoding = new UTF8Encoding(false);
        }

        if (useBatchShim)
        {
            // `call` runs the shim so its exit code comes back as the
            // process exit code.
            info.ArgumentList.Add("/d");
            info.ArgumentList.Add("/s");
            info.ArgumentList.Add("/c");
            info.ArgumentList.Add("call");
            info.ArgumentList.Add(cliPath);
        }

        // Caller arguments follow the shim path, so on the batch route they reach the shim, not
        // cmd.exe.
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        // PATH is set before the scrub and profile steps so they can still change or remove it.
        info.Environment["PATH"] = augmentedPath;
        if (scrubAgentSession)
        {
            // Run like a fresh shell rather than like another session.
            AgentSessionEnvironment.Strip(info.Environment);
        }
        // Same git environment ownership rule the other launch sites use.
        AgentGitEnvironment.ApplyToOwnedEnvironment(info.Environment, isWindows_);

        // The profile a new session would bind through, e.g. CLAUDE_CONFIG_DIR.
        ClaudeProfileEnvironment.Apply(info.Environment, claudeConfigDir);

        if (removeEnvironment is not null)
        {
            // Windows environment names are case-insensitive, so "path" and "PATH" are the same
            // variable there.
            var comparison = isWindows_ ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Snapshot the keys once: removing from Environment while
            // walking it is undefined.
            var keys = info.Environment.Keys.ToList();
            foreach (var wanted in removeEnvironment)
            {
                // Every matching key is removed, not just the first, since on Unix several case
                // variants can coexist.
                foreach (var key in keys)
                {
                    if (string.Equals(key, wanted, comparison))
                    {
                        info.Environment.Remove(key);
                    }
                }
            }
        }
        return info;
    }

    private static bool IsBatchShim(string path)
        => path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
           || path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
}
