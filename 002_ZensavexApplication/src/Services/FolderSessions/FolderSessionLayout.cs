using System.IO;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>The folder-session storage layout and the single owner-check path logic.</summary>
///
/// <remarks>
/// One module builds every folder-session path and classifies any path fed to a file tool, so the
/// tools, recovery, and uninstall defer to one answer for "is this Zensavex storage". Paths compare
/// case-sensitively on Linux and case-insensitively on Windows/macOS.
/// </remarks>
internal static class FolderSessionLayout
{
    /// <summary>The directory a session folder gives a session's source checkout.</summary>
    internal const string WorkspaceFolderName = "workspace";

    /// <summary>The directory holding a session folder's internal metadata.</summary>
    internal const string MetadataFolderName = "metadata";

    /// <summary>The checkpoint manifest's file name inside a session's metadata directory.</summary>
    internal const string ManifestFileName = "manifest.json";

    /// <summary>The turn journal's file name inside a session's metadata directory.</summary>
    internal const string JournalFileName = "journal.jsonl";

    /// <summary>The advisory single-writer lease lock's file name.</summary>
    internal const string LeaseLockFileName = "lease.lock";

    /// <summary>The published lease owner record's file name.</summary>
    internal const string LeaseOwnerFileName = "lease-owner.json";

    /// <summary>The loose profile's on-disk baseline file name.</summary>
    internal const string LooseBaselineFileName = "loose-baseline.jsonl";

    /// <summary>The loose session-root runner's private Git area directory name.</summary>
    internal const string RootGitFolderName = "root-git";

    /// <summary>The metadata directory for repair and export material.</summary>
    internal const string RecoveryFolderName = "recovery";

    /// <summary>The branch prefix a session's folder-owned Git branch reuses.</summary>
    internal const string SessionBranchPrefix = "zensavex/folder/";

    /// <summary>Returns the folder-session data root below a canonical data root.</summary>
    public static string Root(string canonicalDataRoot) =>
        DataRootLayout.FolderSessions(Path.TrimEndingDirectorySeparator(Path.GetFullPath(canonicalDataRoot)));

    /// <summary>Returns the session key for an identifier.</summary>
    public static string KeyFor(Guid sessionId) => FolderSession.SessionKeyFor(sessionId);

    /// <summary>Returns whether a name is a canonical session key.</summary>
    public static bool IsSessionKey(string name) => FolderSession.IsSessionKey(name);

    /// <summary>Returns the session-root areas for an identifier under a storage root.</summary>
    public static FolderSessionPaths For(FolderSessionDataRoot dataRoot, Guid sessionId) => ForKey(dataRoot, KeyFor(sessionId));

    /// <summary>Returns the session-root areas for a canonical session key under a storage root.</summary>
    public static FolderSessionPaths ForKey(FolderSessionDataRoot dataRoot, string key)
    {
        // The key becomes a directory name, so only the canonical shape passes; anything else
        // could name a path outside the sessions root.
        if (!IsSessionKey(key))
        {
            throw new ArgumentException("A folder session key is eight lowercase hex characters.", nameof(key));
        }

        string sessionRoot = Path.Combine(dataRoot.SessionsRoot, key);

        return new FolderSessionPaths(
            key,
            sessionRoot,
            Path.Combine(sessionRoot, WorkspaceFolderName),
            Path.Combine(sessionRoot, MetadataFolderName));
    }

    /// <summary>Creates a new session's directories for an identifier, allocating nothing if the key exists.</summary>
    /// <remarks>
    /// The session root is probed before allocation: a key some other session already occupies is
    /// never returned.
    /// </remarks>
    /// <exception cref="IOException">Storage would allocate through a link, or this key already exists.</exception>
    public static FolderSessionPaths Allocate(FolderSessionDataRoot dataRoot, Guid sessionId)
    {
        string sessionsRoot = dataRoot.SessionsRoot;
        // The sessions root is created before the link check because GetAttributes throws on a
        // missing path.
        DiagnosticsJson.CreatePrivateDirectory(sessionsRoot);

        // Creating sessions through a linked root would place session data wherever the link
        // points.
        if (IsReparsePoint(sessionsRoot))
        {
            throw new IOException("Zensavex's folder-session storage is a link, so Zensavex won't create sessions in it.");
        }

        FolderSessionPaths paths = For(dataRoot, sessionId);

        // Unknown is refused as well as Exists, so a denied or failing read never lets an
        // allocation reuse a key.
        if (Probe(paths.SessionRoot) != FolderPathExistence.Absent)
        {
            throw new IOException("A folder session with this key already exists.");
        }

        // The root is created before its two children; a failure partway leaves a partly built
        // session with this key, which a later Allocate then refuses.
        DiagnosticsJson.CreatePrivateDirectory(paths.SessionRoot);
        DiagnosticsJson.CreatePrivateDirectory(paths.WorkspaceRoot);
        DiagnosticsJson.CreatePrivateDirectory(paths.MetadataRoot);

        return paths;
    }

    /// <summary>Parses a path as a session area under any installed sessions-root spelling.</summary>
    public static bool TryParse(
        FolderSessionDataRoot dataRoot,
        string path,
        out string key,
        out FolderSessionArea area,
        out string relative)
    {
        foreach (string sessionsRoot in dataRoot.SessionsRoots)
        {
            if (TryParseUnder(sessionsRoot, path, out key, out area, out relative))
            {
                return true;
            }
        }

        key = string.Empty;
        area = FolderSessionArea.SessionRoot;
        relative = string.Empty;

        return false;
    }

    /// <summary>Parses a path as a session area under one concrete sessions root.</summary>
    public static bool TryParseUnder(
        string sessionsRoot,
        string path,
        out string key,
        out FolderSessionArea area,
        out string relative)
    {
        key = string.Empty;
        area = FolderSessionArea.SessionRoot;
        relative = string.Empty;

        try
        {
            // GetFullPath would resolve a relative path against the current directory, so relative
            // input never matches.
            if (!Path.IsPathRooted(path) || !Path.IsPathRooted(sessionsRoot))
            {
                return false;
            }

            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionsRoot));

            // A path equal to the root, or one sharing only a prefix ("sessions2" beside
            // "sessions"), is rejected; the separator at root.Length marks a real child.
            if (fullPath.Length <= root.Length + 1
                || !IsSeparator(fullPath[root.Length])
                || !RepositoryHelpers.PathComparer.Equals(fullPath[..root.Length], root))
            {
                return false;
            }

            // A trailing separator was trimmed above, so a path ending in a key yields one
            // segment, not an empty second one.
            string[] segments = fullPath[(root.Length + 1)..].Split(Separators);

            string candidate = segments[0];
            // On case-insensitive platforms "ABCD1234" names the same directory as "abcd1234", so
            // it is folded to the canonical lowercase key.
            string key0 = IsCaseInsensitivePlatform ? candidate.ToLowerInvariant() : candidate;

            if (!IsSessionKey(key0))
            {
                return false;
            }

            // A bare key with no further segment is the session root itself; any third-level name
            // other than workspace or metadata is not a session area.
            if (segments.Length > 1)
            {
                if (RepositoryHelpers.PathComparer.Equals(segments[1], WorkspaceFolderName))
                {
                    area = FolderSessionArea.Workspace;
                } else if (RepositoryHelpers.PathComparer.Equals(segments[1], MetadataFolderName))
                {
                    area = FolderSessionArea.Metadata;
                } else
                {
                    return false;
                }
            }

            key = key0;
            // The remainder is rejoined with '/' on every platform, so a Windows path below the
            // area gives "a/b.txt".
            relative = segments.Length > 2 ? string.Join('/', segments[2..]) : string.Empty;

            return true;
        } catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>Returns whether a path is exactly a session-root area under any root Zensavex has installed.</summary>
    /// <remarks>
    /// Neither the session root itself nor its parent may be a link, so a same-keyed directory reached
    /// through a link never becomes a seal target or a skip-seal.
    /// </remarks>
    public static bool IsOwnedSessionRoot(FolderSessionDataRoot dataRoot, string path)
    {
        // Only the bare session directory qualifies; a workspace or metadata path, or anything
        // deeper, is refused.
        if (!TryParse(dataRoot, path, out _, out var area, out var relative)
            || area is not FolderSessionArea.SessionRoot
            || relative.Length is not 0)
        {
            return false;
        }

        try
        {
            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

            // Parsing is purely textual, so the link checks on disk are what tie the answer to
            // real directories.
            return !IsReparsePoint(fullPath) && !IsReparsePoint(Path.GetDirectoryName(fullPath)!);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Returns whether a path is inside a session's root on a proven Zensavex ancestor chain.</summary>
    /// <remarks>
    /// The length/name shape alone is forgeable, and resolving through a forged hop would slip outside
    /// the controlled tree, so every intermediate must prove existence and non-reparse identity before
    /// the walk continues up to one of the installed sessions-root spellings.
    /// </remarks>
    public static bool IsOwnedPath(FolderSessionDataRoot dataRoot, string key, string path)
    {
        // The key comparison is ordinal because TryParse already returns the canonical lowercase
        // form.
        if (!TryParse(dataRoot, path, out string parsedKey, out _, out _) || !string.Equals(parsedKey, key, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var spellings = dataRoot.SessionsRoots;
            // The walk starts at the parent, so the path itself may be absent, such as a file
            // about to be created.
            string? current = Path.GetDirectoryName(fullPath);

            while (current is not null)
            {
                var existence = Probe(current);

                // An unreadable hop cannot be proven, so it fails closed.
                if (existence is FolderPathExistence.Unknown)
                {
                    return false;
                }

                // Absent intermediates are let through and only existing ones must be non-links,
                // so paths to not-yet-created subdirectories still pass.
                if (existence is FolderPathExistence.Exists && IsReparsePoint(current))
                {
                    return false;
                }

                // The walk stops at the first installed sessions-root spelling; reaching the
                // filesystem root without one returns false.
                if (spellings.Any(
                        root => RepositoryHelpers.PathComparer.Equals(
                            Path.TrimEndingDirectorySeparator(root),
                            current)))
                {
                    return true;
                }

                current = Path.GetDirectoryName(current);
            }

            return false;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Proves existence by a direct metadata read — never a directory enumeration.</summary>
    public static FolderPathExistence Probe(string path)
    {
        try
        {
            // UnauthorizedAccess deliberately lands on Unknown too: an inspect answer must name the
            // uncertainty rather than report the path clean, which a denied read is not.
            File.GetAttributes(path);

            return FolderPathExistence.Exists;
        } catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return FolderPathExistence.Absent;
        } catch
        {
            return FolderPathExistence.Unknown;
        }
    }

    /// <summary>Validates a session's source identity before any storage is created.</summary>
    /// <exception cref="FolderRejectedException">The identity is one Zensavex refuses to adopt.</exception>
    public static void ValidateSourceRoot(FolderSessionDataRoot dataRoot, string canonicalSourceRoot)
    {
        // A relative root would resolve against the current directory, so it is treated as
        // missing.
        if (string.IsNullOrWhiteSpace(canonicalSourceRoot) || !Path.IsPathRooted(canonicalSourceRoot))
        {
            throw new FolderRejectedException(FolderRejection.Missing);
        }

        string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(canonicalSourceRoot));
        string? systemRoot = Path.GetPathRoot(fullPath);

        // A whole drive or "/" is refused; trimming makes "C:\" compare equal to the trimmed "C:".
        if (systemRoot is not null && RepositoryHelpers.PathComparer.Equals(Path.TrimEndingDirectorySeparator(systemRoot), fullPath))
        {
            throw new FolderRejectedException(FolderRejection.FileSystemRoot);
        }

        // Both directions are checked against every spelling of the data root, so a source that
        // holds Zensavex data and one inside it are both refused, whichever spelling is used.
        foreach (string ancestor in dataRoot.Spellings)
        {
            if (IsSameOrUnder(ancestor, fullPath))
            {
                throw new FolderRejectedException(FolderRejection.ContainsZensavexData);
            }

            if (IsSameOrUnder(fullPath, ancestor))
            {
                throw new FolderRejectedException(FolderRejection.InsideZensavexData);
            }
        }
    }

    /// <summary>Returns whether a path is the same as, or a descendant of, an ancestor path (OS case rules).</summary>
    public static bool IsSameOrUnder(string path, string ancestor)
    {
        return IsSameOrUnder(path, ancestor, RepositoryHelpers.PathComparer);
    }

    /// <summary>Returns whether a path is the same as, or a descendant of, an ancestor path.</summary>
    public static bool IsSameOrUnder(string path, string ancestor, StringComparer comparer)
    {
        string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ancestor));

        // Equal lengths can only mean the same path, so no separator test applies.
        if (fullPath.Length == root.Length)
        {
            return comparer.Equals(fullPath, root);
        }

        // A root that still ends in a separator after trimming, such as "/" or "C:\", already ends
        // at the boundary, so the separator is looked for one position earlier.
        int rootLength = IsSeparator(root[^1]) ? root.Length - 1 : root.Length;

        // Requiring a separator after the root rejects sibling prefixes, so "/data2" is not under
        // "/data".
        return fullPath.Length > root.Length
               && IsSeparator(fullPath[rootLength])
               && comparer.Equals(fullPath[..root.Length], root);
    }

    /// <summary>Whether the file system is case-insensitive on a known best effort.</summary>
    private static bool IsCaseInsensitivePlatform => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>Whether a character is a directory separator on the current platform.</summary>
    private static bool IsSeparator(char c) => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;

    /// <summary>Separators to split a stored relative path on every platform.</summary>
    private static readonly char[] Separators = OperatingSystem.IsWindows() ? ['\\', '/'] : ['/'];

    /// <summary>Returns whether a path is a filesystem link (symlink, reparse point, or alias directory).</summary>
    internal static bool IsReparsePoint(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
