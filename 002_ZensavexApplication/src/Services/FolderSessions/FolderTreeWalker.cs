using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Threading;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Walks one folder's tree and keeps its traversal state in an explicit stack of frames. Links are never
/// followed. A directory that vanishes before it is listed is not a scan failure: its listing reports
/// <see cref="Listing.Vanished"/>, and the folder contributes nothing.
/// </summary>
internal static class FolderTreeWalker
{
    /// <summary>
    /// The folder's own version-control store, matched without regard to case.
    /// </summary>
    private const string GitEntryName = ".git";

    /// <summary>
    /// Yields entries depth-first, each directory's collisions only after its whole subtree; order
    /// within a folder is ordinal. Cancellation is checked once per step.
    /// </summary>
    public static IEnumerable<FolderWalkEntry> Walk(
        IFolderFileSystem fileSystem,
        FolderWalkOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(options);

        // Copied into a set so each child's cut test is a hash lookup.
        var cuts = new HashSet<FolderPathKey>(options.Cuts, options.SourceComparer);
        var stack = new Stack<Frame>();

        // The root's listing is assumed not to vanish; one that can't be read rejects the walk.
        var rootListing = List(options.Root);
        if (rootListing.Names is null)
        {
            throw new FolderRejectedException(FolderRejection.Unreadable);
        }
        stack.Push(new Frame(string.Empty, options.Root, rootListing.Names));

        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var frame = stack.Peek();
            // Next advances before the child is handled, so a pushed child frame resumes this one
            // at the following name.
            if (frame.Next < frame.Names.Count)
            {
                var name = frame.Names[frame.Next++];
                // The store is skipped at every depth, not only at the root.
                if (string.Equals(name, GitEntryName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var child = frame.RelativePath.Length == 0 ? name : frame.RelativePath + '/' + name;
                var full = Path.Combine(frame.FullPath, name);

                // A name that makes no key is dropped silently and so never reaches the caller.
                if (!FolderPathKey.TryFrom(child, out var key, out _))
                {
                    continue;
                }

                // Lstat reads the entry itself, so a link to a directory reports as a link and is
                // never descended into.
                var stat = LstatOrAbsent(fileSystem, full);

                // A cut path is reported as excluded and never entered.
                if (cuts.Contains(key))
                {
                    yield return new FolderWalkEntry(FolderWalkEntryKind.Excluded, child, key, full, stat);
                    continue;
                }

                // A folder holding Git's entry is a repository's checkout: reported, not walked.
                if (options.StopAtGitCandidates && stat.Kind == FolderObjectType.Directory
                    && (Directory.Exists(Path.Combine(full, GitEntryName)) || File.Exists(Path.Combine(full, GitEntryName))))
                {
                    yield return new FolderWalkEntry(FolderWalkEntryKind.GitCandidate, child, key, full, stat);
                    continue;
                }

                yield return new FolderWalkEntry(
                    stat.Kind switch
                    {
                        FolderObjectType.Directory => FolderWalkEntryKind.Directory,
                        FolderObjectType.File or FolderObjectType.ExecutableFile => FolderWalkEntryKind.File,
                        FolderObjectType.Symlink or FolderObjectType.Junction => FolderWalkEntryKind.Link,
                        FolderObjectType.None => FolderWalkEntryKind.Excluded,
                        _ => FolderWalkEntryKind.Special,
                    },
                    child,
                    key,
                    full,
                    stat);

                // Non-directories, including links and unreadable entries, stop here after being
                // reported.
                if (stat.Kind is not FolderObjectType.Directory)
                {
                    continue;
                }

                var listing = List(full);
                // A folder that vanished contributes nothing.
                if (listing.Vanished)
                {
                    continue;
                }
                // A folder that can't be listed rejects the walk when the caller says so.
                if (listing.Names is null)
                {
                    if (options.UnreadableIsFatal)
                    {
                        throw new FolderRejectedException(FolderRejection.Unreadable);
                    }
                    continue;
                }

                stack.Push(new Frame(child, full, listing.Names));
            }
            else
            {
                // Popping before yielding collisions means a consumer that stops here leaves the
                // stack already past this frame.
                stack.Pop();
                foreach (var collision in Collisions(frame, cuts, options.SessionComparer))
                {
                    yield return collision;
                }
            }
        }
    }

    /// <summary>
    /// The frame's children that share a session key under different names, in first-seen order.
    /// </summary>
    private static IEnumerable<FolderWalkEntry> Collisions(
        Frame frame,
        HashSet<FolderPathKey> cuts,
        FolderPathComparer sessionComparer)
    {
        // Keys are grouped under the session comparer, so names equal only under it, for example
        // differing in case, fall into one group.
        var groups = new Dictionary<FolderPathKey, List<string>>(sessionComparer);
        var order = new List<FolderPathKey>();
        foreach (var name in frame.Names)
        {
            var child = frame.RelativePath.Length == 0 ? name : frame.RelativePath + '/' + name;

            // A name that makes no key, or that lies under a cut, takes no part in grouping.
            if (!FolderPathKey.TryFrom(child, out var key, out _) || cuts.Contains(key))
            {
                continue;
            }

            if (!groups.TryGetValue(key, out var members))
            {
                groups[key] = members = [];
                order.Add(key);
            }
            members.Add(child);
        }

        foreach (var key in order)
        {
            var members = groups[key];
            // A lone name is no collision. With ordinal-sorted names, members[0] is the ordinally
            // first spelling.
            if (members.Count < 2)
            {
                continue;
            }

            // The full path is joined from the same base the walk joins a listed child with.
            var full = Path.Combine(
                frame.FullPath,
                members[0][(frame.RelativePath.Length is 0 ? 0 : frame.RelativePath.Length + 1)..]);
            yield return new FolderWalkEntry(
                FolderWalkEntryKind.CaseCollision,
                members[0],
                key,
                full,
                FolderEntryStat.Absent,
                CollidingPaths: members);
        }
    }

    /// <summary>
    /// The entry's own metadata, or <see cref="FolderEntryStat.Absent"/> when it cannot be read because of
    /// an I/O failure or denied access.
    /// </summary>
    private static FolderEntryStat LstatOrAbsent(IFolderFileSystem fileSystem, string full)
    {
        try
        {
            return fileSystem.Lstat(full);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return FolderEntryStat.Absent;
        }
    }

    /// <summary>
    /// Nothing is skipped by attribute, so hidden and system entries are listed too.
    /// </summary>
    private static readonly EnumerationOptions ListingOptions = new()
    {
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = false,
        ReturnSpecialDirectories = false,
        MatchType = MatchType.Simple,
        MatchCasing = MatchCasing.PlatformDefault,
    };

    private static Listing List(string full)
    {
        try
        {
            var names = new FileSystemEnumerable<string>(
                full,
                static (ref entry) => entry.FileName.ToString(),
                ListingOptions)
                .ToList();
            // Sorted ordinally so the walk order does not depend on the platform's enumeration
            // order or culture.
            names.Sort(StringComparer.Ordinal);
            return new Listing(names, null, false);
        }

        // A directory that no longer exists is the ordinary skip and contributes nothing. Any other I/O
        // failure or denial is carried with the listing.
        catch (DirectoryNotFoundException)
        {
            // Only a missing directory counts as vanished. Names stays null in both failure
            // results.
            return new Listing(null, null, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new Listing(null, exception, false);
        }
    }

    private readonly record struct Listing(List<string>? Names, Exception? Error, bool Vanished);

    /// <summary>
    /// The message an unreadable folder is rejected with.
    /// </summary>
    internal static string UnreadableReason =>
        FolderRejectedException.MessageFor(FolderRejection.Unreadable);

    /// <summary>
    /// Names is fixed at push; Next is the index of the next name to visit.
    /// </summary>
    private sealed class Frame(string relativePath, string fullPath, IReadOnlyList<string> names)
    {
        public string RelativePath { get; } = relativePath;
        public string FullPath { get; } = fullPath;
        public IReadOnlyList<string> Names { get; } = names;
        public int Next { get; set; }
    }
}
