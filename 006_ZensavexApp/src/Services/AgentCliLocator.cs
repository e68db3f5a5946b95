namespace Zensavex.App.Services;

/// <summary>
/// Locates an agent CLI on the given search path: on Windows bare-name
/// shims resolve AND EXECUTE only through a PATHEXT-qualified name; macOS
/// runs a bare name directly. Shared by the install chip and the check probe
/// so the two never drift. Seams: <paramref name="augmentedPath"/> and the
/// existence predicate.
/// </summary>
internal static class AgentCliLocator
{
    /// <summary>
    /// Uses the augmented PATH; AgentChecks and AgentCliPresence pass the agent search path through
    /// the other overload instead.
    /// </summary>
    public static string? Locate(string baseName)
        => Locate(baseName, CliInstaller.BuildAugmentedPath(), CliInstaller.ExistsAndResolves, OperatingSystem.IsWindows());

    public static string? Locate(string baseName, string augmentedPath)
        => Locate(baseName, augmentedPath, CliInstaller.ExistsAndResolves, OperatingSystem.IsWindows());

    /// <param name="isWindows">
    /// Injected host seam: with the existence predicate injected, the host's
    /// candidate order must be injectable too, or a caller of this overload
    /// is host-dependent.
    /// </param>
    internal static string? Locate(
        string baseName,
        string augmentedPath,
        Func<string, bool> fileExists,
        bool isWindows)
    {
        // Candidates are tried in order and the first hit wins, so on Windows any qualified shim
        // beats the bare name.
        foreach (var name in Candidates(baseName, isWindows))
        {
            if (CliInstaller.FindOnPath(name, augmentedPath, fileExists) is { } found)
            {
                return found;
            }
        }
        // Null when no candidate resolves anywhere on the search path.
        return null;
    }

    internal static IEnumerable<string> Candidates(string baseName, bool isWindows)
    {
        if (!isWindows)
        {
            // PATH order is enough on macOS: Process.Start runs the
            // bare-name file, exact name or nothing, while on Windows only
            // a PATHEXT-qualified name is executable.
            yield return baseName;
            yield break;
        }
        // .exe first, then .cmd and .bat; e.g. with both `agy.exe` and `agy.cmd` present,
        // `agy.exe` is returned.
        yield return baseName + ".exe";
        yield return baseName + ".cmd";
        yield return baseName + ".bat";
        // Bare last: a POSIX script next to the .cmd can't be exec'd.
        yield return baseName;
    }
}
