using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.StandaloneSessions;
using Zensavex.Git;
using Zensavex.Git.FileSystem;

namespace Zensavex.Application.Services;

/// <summary>
/// The environment a launched CLI agent runs in. GIT_DIR and the related location
/// variables retarget every repository-discovering git command in the process tree.
/// Only the caller's PTY overlay is written; the owned process environment is scrubbed.
/// </summary>
public static class AgentGitEnvironment
{
    /// <summary>
    /// The variable that caps the upward search for a repository at a path, in the
    /// shared PTY overlay and in the owned process environment.
    /// </summary>
    public const string CeilingVariable = "GIT_CEILING_DIRECTORIES";

    public static IReadOnlyList<string> LocationVariables => GitChildEnvironment.LocationVariables;

    /// <summary>
    /// Removes inherited git location variables and bounds discovery inside an owned
    /// Zensavex data root for the PTY the caller grants to a launched CLI agent.
    /// </summary>
    public static void ApplyToPtyOverlay(
        IDictionary<string, string> overlay,
        string? workingDirectory,
        string? folderSessionsRoot,
        string? standaloneRoot,
        bool isWindows
    )
    {
        //Every key the caller already holds that git reads as a location
        //variable, whatever its case on Windows, is blanked; the assignment
        //below then writes a value for every name git reads, in its fixed
        //upper-case spelling.
        foreach (var heldKey in overlay.Keys.ToArray())
        {
            // On Windows, environment names are case-insensitive, so a key like "git_dir" would
            // otherwise still reach git next to the upper-case name written below.
            if (GitChildEnvironment.IsLocationVariable(heldKey, isWindows))
            {
                overlay[heldKey] = string.Empty;
            }
        }

        //Every git location variable empty, before the per-session decision
        //over `GIT_CEILING_DIRECTORIES` below. A value inherited from the
        //parent process would otherwise re-point the agent's own git
        //discovery outside the session root.
        foreach (var name in LocationVariables)
        {
            // An empty value is written rather than removing the key, because the overlay is
            // layered over the inherited environment and a missing key would let the parent's
            // value through.
            overlay[name] = string.Empty;
        }

        //A folder session root wins over the standalone tree when both resolve.
        var ceiling =
            (folderSessionsRoot is null
                ? null
                : FolderSessionRootFor(workingDirectory, folderSessionsRoot))
            ?? (standaloneRoot is null
                ? null
                : StandaloneCeilingFor(workingDirectory, standaloneRoot));
        // Outside a session root no ceiling is set, and the location variables stay blanked.
        if (ceiling is null)
        {
            return;
        }

        // The overlay key is reused in its existing spelling, so on Windows no second, differently
        // cased ceiling entry is added.
        var key = overlay.Keys.FirstOrDefault(existing =>
                string.Equals(
                    existing,
                    CeilingVariable,
                    isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal
                )
            )
            ?? CeilingVariable;
        overlay.TryGetValue(key, out string? inherited);
        // Git separates ceiling entries with ';' on Windows and ':' elsewhere.
        var merged = ComposeCeiling(ceiling, inherited, isWindows ? ';' : ':');
        // When the root cannot be expressed, the ceiling is left unchanged rather than written
        // with a corrupt value.
        if (merged is not null)
        {
            overlay[key] = merged;
        }
    }

    public static void ApplyToOwnedEnvironment(
        IDictionary<string, string> environment,
        bool isWindows
    )
    {
        GitChildEnvironment.RemoveFrom(environment, isWindows);
    }

    /// <summary>
    /// The session root that contains <paramref name="path"/>, or null when the path is absent
    /// or outside a session workspace. Only the root is a ceiling: deeper prefixes are creatable
    /// directories, from which Git discovery still reaches the live repository.
    /// </summary>
    public static string? FolderSessionRootFor(string? path, string? sessionsRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(sessionsRoot))
        {
            return null;
        }

        // Only the workspace area counts; other areas under the session tree get no ceiling from
        // here.
        if (
            !FolderSessionLayout.TryParseUnder(sessionsRoot, path, out var id, out var area, out _)
            || area != FolderSessionArea.Workspace
        )
        {
            return null;
        }
        // Returns the session directory itself, one level above its workspace, using the full
        // sessions root without a trailing separator.
        return Path.Combine(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionsRoot)),
            id
        );
    }

    public static string? FolderSessionWorkspaceRootFor(string? path, string? sessionsRoot) =>
        FolderSessionRootFor(path, sessionsRoot) is { } root
            ? Path.Combine(root, "workspace")
            : null;

    /// <summary>
    /// The sessions directory under <paramref name="dataRoot"/>, through real disk
    /// state. Raw and real spellings are distinct subtrees.
    /// </summary>
    public static string SessionsRootFor(string? dataRoot)
    {
        try
        {
            return FolderSessionDataRoot.Resolve(new FolderFileSystem(), dataRoot).SessionsRoot;
        }
        catch (Exception exception)
            when (exception
                    is IOException
                        or UnauthorizedAccessException
                        or ArgumentException
                        or PlatformNotSupportedException
            )
        {
            return FolderSessionLayout.Root(dataRoot);
        }
    }

    /// <summary>
    /// The standalone tree root when <paramref name="path"/> lies in it, or null when the path
    /// is absent or outside it. git's ceiling match is string equality (no normalisation), so
    /// the tree root is returned as its full path without a trailing separator.
    /// </summary>
    public static string? StandaloneCeilingFor(string? path, string? standaloneRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(standaloneRoot))
        {
            return null;
        }

        return StandaloneSessionLayout.TryParseUnder(standaloneRoot, path, out _, out _)
            ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(standaloneRoot))
            : null;
    }

    /// <summary>
    /// The standalone standards tree under <paramref name="dataRoot"/>, through
    /// real disk state.
    /// </summary>
    public static string? StandaloneRootFor(string? dataRoot)
    {
        try
        {
            //The standalone tree lives under the canonical data root, as
            //real-state resolution reaches it.
            return StandaloneSessionLayout.Root(
                FolderSessionDataRoot.Resolve(new FolderFileSystem(), dataRoot).Canonical
            );
        }
        catch (Exception exception)
            when (exception
                    is IOException
                        or UnauthorizedAccessException
                        or ArgumentException
                        or PlatformNotSupportedException
            )
        {
            // Same fallback as SessionsRootFor: the unresolved data root is used when resolution
            // fails.
            return StandaloneSessionLayout.Root(dataRoot);
        }
    }

    /// <summary>
    /// The value of an ambient <c>GIT_CEILING_DIRECTORIES</c> with the
    /// session <paramref name="sessionRoot"/> added, or null when the value cannot be
    /// expressed (a root path containing the separator, which the variable cannot
    /// represent). A root already listed - with or without a trailing separator -
    /// leaves the inherited value as it is rather than being appended again.
    /// </summary>
    internal static string? ComposeCeiling(string sessionRoot, string? inherited, char separator)
    {
        // A root that contains the list separator would be split into two bogus entries.
        if (sessionRoot.Contains(separator))
        {
            return null;
        }

        if (string.IsNullOrEmpty(inherited))
        {
            // With no inherited list, the root alone is the whole value.
            return sessionRoot;
        }

        var normalized = Path.TrimEndingDirectorySeparator(sessionRoot);
        var members = inherited.Split(separator);
        foreach (var member in members)
        {
            // Empty members come from doubled or edge separators and are skipped; a ceiling is
            // never matched against them.
            if (
                member.Length > 0
                && RepositoryHelpers.PathComparer.Equals(
                    Path.TrimEndingDirectorySeparator(member),
                    normalized
                )
            )
            {
                // The inherited value is returned unchanged, keeping the list free of duplicates
                // and its order intact.
                return inherited;
            }
        }

        // The session root goes first; entries already inherited are kept after it.
        return $"{sessionRoot}{separator}{inherited}";
    }
}
