using Zensavex.Application.Services.FolderSessions;
using Zensavex.Git;
using Zensavex.Git.FileSystem;

namespace Zensavex.Application.Services;

/// <summary>
/// The Git environment for a process run inside a session workspace the agent owns.
/// Inherited Git location overrides are suppressed, and for a folder-session workspace the
/// session root is written as a ceiling, so git stops its upward search there instead of
/// reaching a repository above the workspace.
/// </summary>
public static class AgentGitEnvironment
{
    public const string CeilingVariable = "GIT_CEILING_DIRECTORIES";

    /// <summary>
    /// The location overrides this class suppresses, owned by
    /// <c>Zensavex.Git.GitChildEnvironment</c>.
    /// </summary>
    public static IReadOnlyList<string> LocationVariables => GitChildEnvironment.LocationVariables;

    /// <summary>The shell-hosted (PTY) branch.</summary>
    /// <param name="overlay">The caller's PTY overlay, mutated in place.</param>
    /// <param name="workingDirectory">The directory the child terminal runs in.</param>
    /// <param name="folderSessionsRoot">
    /// The resolved folder-session area, used to recognise a folder-session workspace.
    /// <c>null</c> leaves the ceiling untouched.
    /// </param>
    /// <param name="isWindows">The overlay's platform, for name comparison and the list separator.</param>
    /// <remarks>
    /// A location variable is suppressed with an empty value rather than removed, because
    /// the overlay adds or overwrites and cannot un-set an inherited value.
    /// </remarks>
    public static void ApplyToPtyOverlay(
        IDictionary<string, string> overlay,
        string workingDirectory,
        string? folderSessionsRoot,
        bool isWindows)
    {
        // Suppress with a present value rather than by removal: removal leaves an
        // inherited value in place.
        foreach (string name in overlay.Keys.ToArray())
        {
            // Matches existing keys by the platform's name rules, so on Windows a differently
            // cased spelling is also blanked instead of left beside the canonical one.
            if (GitChildEnvironment.IsLocationVariable(name, isWindows))
            {
                overlay[name] = string.Empty;
            }
        }
        // Also adds every known name that the overlay lacks, because a variable inherited from the
        // parent would otherwise pass through.
        foreach (string name in LocationVariables)
        {
            overlay[name] = string.Empty;
        }

        // Only a folder-session workspace gets a ceiling; any other directory keeps the inherited
        // ceiling untouched.
        string? sessionRoot = folderSessionsRoot is null
            ? null
            : FolderSessionRootFor(workingDirectory, folderSessionsRoot);
        if (sessionRoot is null)
        {
            return;
        }

        // When the session root cannot be written as a list entry, a configured ceiling
        // is left as it is.
        string variable = overlay.Keys.FirstOrDefault(k => string.Equals(
            k,
            CeilingVariable,
            isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) ?? CeilingVariable;
        overlay.TryGetValue(variable, out string? inherited);
        string? value = ComposeCeiling(sessionRoot, inherited, isWindows ? ';' : ':');
        if (value is not null)
        {
            overlay[variable] = value;
        }
    }

    /// <summary>
    /// The process-created branch: removes the Git location overrides from
    /// <paramref name="environment"/>. No ceiling is set here.
    /// </summary>
    public static void ApplyToOwnedEnvironment(IDictionary<string, string?> environment, bool isWindows)
        => GitChildEnvironment.RemoveFrom(environment, isWindows);

    /// <summary>
    /// The folder-session root <paramref name="path"/> sits inside, or <c>null</c> when it
    /// is not inside a <see cref="FolderSessionArea.Workspace"/> area under
    /// <paramref name="sessionsRoot"/>. <paramref name="path"/> may be the workspace
    /// itself or anything beneath it. It is string work only; nothing is created.
    /// </summary>
    public static string? FolderSessionRootFor(string? path, string sessionsRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(sessionsRoot))
        {
            return null;
        }

        // Rejects paths under the sessions root that are in an area other than Workspace, as well
        // as paths outside it.
        if (!FolderSessionLayout.TryParseUnder(
                sessionsRoot,
                path!,
                out string folderSegment,
                out FolderSessionArea area,
                out _) || area != FolderSessionArea.Workspace)
        {
            return null;
        }

        // Uses the full path with no trailing separator, so the ceiling names the same directory
        // however sessionsRoot was written.
        return Path.Combine(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionsRoot)), folderSegment);
    }

    /// <summary>The session's working tree (<c>&lt;session&gt;/workspace</c>) for a <paramref name="path"/> inside a folder session.</summary>
    public static string? FolderSessionWorkspaceRootFor(string? path, string sessionsRoot)
        => FolderSessionRootFor(path, sessionsRoot) is { } session ? Path.Combine(session, "workspace") : null;

    /// <summary>
    /// The folder-session area for a data root, resolved through
    /// <see cref="FolderSessionDataRoot"/> so a configured external data folder is honoured.
    /// </summary>
    public static string SessionsRootFor(string? dataRoot)
    {
        try
        {
            return FolderSessionDataRoot.Resolve(new FolderFileSystem(), dataRoot).SessionsRoot;
        }
        // Resolve probes the disk; on such failure use the conventional location rather
        // than no fence at all.
        catch (Exception ex) when (
            ex is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or PlatformNotSupportedException)
        {
            // The fallback is computed from dataRoot alone and does not touch the disk.
            return FolderSessionLayout.Root(dataRoot);
        }
    }

    /// <summary>
    /// The <paramref name="inherited"/> list with the session root prepended, the inherited
    /// list unchanged when it already names the root, or <c>null</c> when the root cannot
    /// be represented in a native colon/semicolon list. Trailing separators are stripped for
    /// the comparison only; an entry the user spelled stays as they wrote it.
    /// </summary>
    internal static string? ComposeCeiling(string sessionRoot, string? inherited, char separator)
    {
        // A session under a path containing the separator cannot be written as an entry:
        // the list would be split inside it. Leave the inherited value (possibly absent)
        // in force rather than substituting one that names the wrong directory.
        if (sessionRoot.Contains(separator))
        {
            return null;
        }

        if (string.IsNullOrEmpty(inherited))
        {
            return sessionRoot;
        }

        string comparable = Path.TrimEndingDirectorySeparator(sessionRoot);
        // Empty entries, as in "a::b", are skipped so they never count as a match.
        foreach (string entry in inherited.Split(separator))
        {
            if (entry.Length > 0
                && RepositoryHelpers.PathComparer.Equals(Path.TrimEndingDirectorySeparator(entry), comparable))
            {
                return inherited;
            }
        }

        // The session root goes first; for example, "/s/x" with inherited "/home" gives
        // "/s/x:/home".
        return string.Concat(sessionRoot, separator, inherited);
    }
}
