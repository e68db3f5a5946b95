using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.StandaloneSessions;

/// <summary>
/// Where session folder links live under the data root, and the rules for making and recognizing
/// them. Keys follow the same rule as standalone session directories.
/// </summary>
internal static class FolderLinkLayout
{
    /// <summary>The canonical root's links folder.</summary>
    public static string Root(string canonicalDataRoot)
        => DataRootLayout.FolderLinks(Path.TrimEndingDirectorySeparator(Path.GetFullPath(canonicalDataRoot)));

    /// <summary>
    /// Every spelling of the data root maps to its links folder, so a link made under one spelling
    /// is still found under another; duplicates under the path comparer are dropped.
    /// </summary>
    public static IReadOnlyList<string> Roots(FolderSessionDataRoot dataRoot)
    {
        var roots = new List<string>(2);
        foreach (var spelling in dataRoot.Spellings)
        {
            var root = Root(spelling);
            if (!roots.Any(r => RepositoryHelpers.PathComparer.Equals(r, root))) roots.Add(root);
        }
        return roots;
    }

    /// <summary>
    /// The key is checked before it is joined to a path, so a key holding separators or ".." can
    /// never leave the links folder.
    /// </summary>
    public static string LinkFor(FolderSessionDataRoot dataRoot, string key)
    {
        if (!StandaloneSession.IsKey(key))
            throw new ArgumentException("A session key is eight lowercase hex characters.", nameof(key));
        return Path.Combine(Root(dataRoot.Canonical), key);
    }

    /// <summary>Creates a fresh session link to a target folder, in the links area private to this user.</summary>
    /// <remarks>Throws when a link already sits at that key, or when the links area is a link.</remarks>
    public static string Allocate(FolderSessionDataRoot dataRoot, string key, string targetFolder, IFolderFileSystem fileSystem)
    {
        var link = LinkFor(dataRoot, key);
        var root = Root(dataRoot.Canonical);
        // The area is created before the reparse-point check, so that check always looks at
        // something that exists.
        DiagnosticsJson.CreatePrivateDirectory(root);

        // A reparse point in place of the area would put the link wherever that sent it; this area
        // is Zensavex's own, so unlike a project's there is nothing legitimate to support here.
        if (FolderSessionLayout.IsReparsePoint(root))
            throw new IOException("Zensavex's folder-link storage is a link, so Zensavex won't make session links in it.");
        // Lstat looks at the entry itself rather than what it points to, so a dangling link at
        // this key still counts as taken.
        if (fileSystem.Lstat(link).Exists)
            throw new IOException("A session link with this key already exists.");
        fileSystem.CreateDirectoryLink(link, targetFolder);
        return link;
    }

    /// <summary>Recognizes a session-link key and the path inside it.</summary>
    public static bool TryParse(FolderSessionDataRoot dataRoot, string path, out string key, out string relative)
    {
        // Recognition uses the same parsing as standalone directories, only against the links
        // roots.
        foreach (var root in Roots(dataRoot))
            if (StandaloneSessionLayout.TryParseUnder(root, path, out key, out relative))
                return true;
        key = string.Empty; relative = string.Empty;
        return false;
    }

    /// <summary>The target a link at this path names, when the path is one.</summary>
    public static string? TargetOf(string path, IFolderFileSystem fileSystem)
    {
        // Any path problem, including a missing or malformed path, yields null rather than an
        // exception, so callers treat it as "not a link".
        try
        {
            var entry = fileSystem.Lstat(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
            return entry.LinkTarget;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
