using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services.StandaloneSessions;

/// <summary>Where a standalone session's own storage sits, and the shared rules for recognizing it.</summary>
/// <remarks>
/// Nothing here knows sessions or requests — it is paths and names.
/// </remarks>
internal static class StandaloneSessionLayout
{
    /// <summary>
    /// Only Windows treats '/' as a separator as well; elsewhere a backslash is an ordinary name
    /// character.
    /// </summary>
    private static readonly char[] Separators = OperatingSystem.IsWindows()
        ? new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }
        : new[] { System.IO.Path.DirectorySeparatorChar };

    /// <summary>The canonical root's standalone area.</summary>
    public static string Root(string canonicalDataRoot)
        => Zensavex.Domain.DataRootLayout.Standalone(Path.TrimEndingDirectorySeparator(Path.GetFullPath(canonicalDataRoot)));

    /// <summary>The standalone area of every spelling of the data root, without duplicates.</summary>
    /// <remarks>
    /// A standalone session created under one spelling of the data root must still be recognized
    /// when her folder is asked for under another.
    /// </remarks>
    public static IReadOnlyList<string> Roots(Zensavex.Application.Services.FolderSessions.FolderSessionDataRoot dataRoot)
    {
        // Capacity two suits the usual case of a canonical spelling and one alternative.
        var roots = new List<string>(2);
        foreach (var spelling in dataRoot.Spellings)
        {
            var root = Root(spelling);
            if (!roots.Any(r => RepositoryHelpers.PathComparer.Equals(r, root))) roots.Add(root);
        }
        return roots;
    }

    /// <summary>The standalone session's directory, from its key.</summary>
    public static string DirectoryFor(FolderSessionDataRoot dataRoot, string key)
    {
        if (!StandaloneSession.IsKey(key))
            throw new ArgumentException("A session key is eight lowercase hex characters.", nameof(key));
        return Path.Combine(Root(dataRoot.Canonical), key);
    }

    /// <summary>
    /// Creates a fresh standalone session storage area: the standalone area first (private to this
    /// user where the platform has the notion), then the session's directory.
    /// </summary>
    /// <remarks>Throws when something already exists at the directory, or when the standalone area is a link.</remarks>
    public static string Allocate(
        FolderSessionDataRoot dataRoot,
        string key)
    {
        // The key is checked before use, so the session directory stays directly under the
        // standalone area.
        var directory = DirectoryFor(dataRoot, key);
        var root = Root(dataRoot.Canonical);
        DiagnosticsJson.CreatePrivateDirectory(root);

        // A reparse point in place of the standalone area would put the session wherever that
        // sent it; this area is Zensavex's own, so unlike a project's there is nothing legitimate
        // to support here.
        if (FolderSessionLayout.IsReparsePoint(root))
            throw new IOException("Zensavex's session storage is a link, so Zensavex won't create sessions in it.");
        // Anything present counts, not only a directory, so a file or link at the key also blocks
        // allocation.
        if (FolderSessionLayout.Probe(directory) != FolderPathExistence.Absent)
            throw new IOException("A session with this key already exists.");

        // The session directory is made only after the checks, with the same private permissions
        // as the area.
        DiagnosticsJson.CreatePrivateDirectory(directory);
        return directory;
    }

    /// <summary>Recognizes a standalone session directory and the path inside it.</summary>
    /// <returns>False when the path isn't somewhere a standalone session lives.</returns>
    public static bool TryParse(FolderSessionDataRoot dataRoot, string path, out string key, out string relative)
    {
        foreach (var root in Roots(dataRoot))
            if (TryParseUnder(root, path, out key, out relative)) return true;
        key = string.Empty; relative = string.Empty;
        return false;
    }

    /// <summary>Recognition against one standalone area, with a platform's rules.</summary>
    public static bool TryParseUnder(string standaloneRoot, string path, out string key, out string relative)
    {
        key = string.Empty; relative = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(standaloneRoot)
                || !Path.IsPathRooted(path) || !Path.IsPathRooted(standaloneRoot))
                return false;
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var rootDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(standaloneRoot));
            // The path must be strictly longer than the root plus one separator and break at a
            // separator right after it: "/a/standalone" and "/a/standalonex/..." are both
            // rejected.
            if (normalized.Length <= rootDirectory.Length + 1
                || !IsSeparator(normalized[rootDirectory.Length])
                || !RepositoryHelpers.PathComparer.Equals(normalized[..rootDirectory.Length], rootDirectory)) return false;

            // The first segment is the key; the rest, rejoined with '/', is the relative path
            // whatever the platform's separator.
            var parts = normalized[(rootDirectory.Length + 1)..].Split(Separators);
            // On case-insensitive platforms a key spelled in upper case names the same directory,
            // so it is lowered before the check and reported lowered.
            var candidate = IsCaseInsensitivePlatform ? parts[0].ToLowerInvariant() : parts[0];
            if (!StandaloneSession.IsKey(candidate)) return false;

            key = candidate;
            // Nothing past the key gives an empty relative path, which marks the session's own
            // directory.
            relative = parts.Length > 1 ? string.Join('/', parts[1..]) : string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>True only for the session's own directory: a real directory, not a link, whose parent isn't a link either.</summary>
    /// <remarks>
    /// One rule for the surfaces that act on a path from outside, so they agree: a reparse point
    /// at the session's location, or a path inside a session, is not a session directory.
    /// </remarks>
    public static bool IsOwnedSessionDirectory(FolderSessionDataRoot dataRoot, string path)
    {
        // Only the exact session directory qualifies; any path inside one is rejected here.
        if (!TryParse(dataRoot, path, out var key, out var relative) || relative.Length != 0) return false;

        try
        {
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // File.GetAttributes does not follow a final link, so the ReparsePoint bit reflects
            // the entry itself.
            var attributes = File.GetAttributes(normalized);
            // A real directory, not a link, and not reached through a linked parent.
            return (attributes & FileAttributes.Directory) != 0
                && (attributes & FileAttributes.ReparsePoint) == 0
                && !FolderSessionLayout.IsReparsePoint(Path.GetDirectoryName(normalized));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool IsCaseInsensitivePlatform => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    private static bool IsSeparator(char c) => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;
}

/// <summary>Thrown when a standalone session no longer exists.</summary>
public sealed class StandaloneSessionNotFoundException : InvalidOperationException
{
    public StandaloneSessionNotFoundException(System.Guid sessionId) : base("This session no longer exists.") => SessionId = sessionId;
    public System.Guid SessionId { get; }
}

/// <summary>
/// Thrown when a standalone session's folder can't be used.
/// </summary>
public sealed class StandaloneSessionFolderUnavailableException : InvalidOperationException
{
    public System.Guid SessionId { get; }
    public bool FolderMissing { get; }
}

/// <summary>What a standalone session is called when nothing more specific has been decided.</summary>
public static class StandaloneSessionNames
{
    public const string NewSession = "New session";

    /// <summary>The display name, else the agent's title, else the prompt's title, else the placeholder.</summary>
    public static string Resolve(string displayName, string agentTitle, string promptTitle)
    {
        // The first non-blank candidate wins, trimmed; whitespace-only values fall through to the
        // next.
        foreach (var candidate in new[] { displayName, agentTitle, promptTitle })
            if (!string.IsNullOrWhiteSpace(candidate)) return candidate.Trim();
        // All three blank or null gives the placeholder, so the result is never empty.
        return NewSession;
    }
}
