using System;
using System.Collections.Generic;
using System.IO;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Observes whether a volume distinguishes names that differ only in case.
/// </summary>
/// <remarks>
/// The owned probe writes one uniquely named file and looks for it under the other spelling. The
/// read-only probe inspects the spellings the caller's children already use instead: a child whose
/// flipped spelling does not address the same entry proves that the two spellings are distinct.
/// </remarks>
internal static class FolderVolumeProbe
{
    /// <summary>
    /// The name prefix of the owned probe's file.
    /// </summary>
    private const string ProbePrefix = ".zensavex-case-probe-";

    /// <summary>
    /// Needs write access; CreateNew throws if the name exists, and the GUID makes that practically
    /// never happen. The probe file is deleted even when the check throws.
    /// </summary>
    public static bool IsCaseSensitive(string ownedDirectory)
    {
        var probe = Path.Combine(ownedDirectory, ProbePrefix + Guid.NewGuid().ToString("N"));
        using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        try
        {
            // The GUID's hex digits uppercase to a different spelling; on a case-insensitive
            // volume the uppercased name still finds the file.
            return !File.Exists(Path.Combine(ownedDirectory, Path.GetFileName(probe).ToUpperInvariant()));
        }
        finally
        {
            File.Delete(probe);
        }
    }

    /// <summary>
    /// The volume at <paramref name="directory"/>, judged from the children its enumeration already
    /// reported and the entries those names address, without writing anywhere. <c>null</c> when no
    /// child's spelling can tell the answer apart.
    /// </summary>
    public static bool? IsCaseSensitiveReadOnly(
        IFolderFileSystem fileSystem,
        string directory,
        IReadOnlyCollection<string> childNames)
    {
        // A sibling that already carries the flipped spelling means both spellings coexist, which
        // proves the volume is case-sensitive without any I/O.
        var siblings = new HashSet<string>(childNames, StringComparer.Ordinal);
        foreach (var name in childNames)
        {
            var flipped = FlipCase(name);

            // A spelling that does not flip alters no name, so it is no case evidence at all.
            if (string.Equals(flipped, name, StringComparison.Ordinal))
            {
                continue;
            }

            // This check runs before any stat, so it also applies to a name that has since been
            // removed.
            if (siblings.Contains(flipped))
            {
                return true;
            }

            try
            {
                var original = fileSystem.Lstat(Path.Combine(directory, name));

                // A name that no longer exists gives no evidence either way.
                if (!original.Exists)
                {
                    continue;
                }

                // The first child that exists and flips decides the answer; later children are not
                // consulted.
                var flippedStat = fileSystem.Lstat(Path.Combine(directory, flipped));

                // A flipped spelling that addresses nothing, or another entry, proves the two spellings
                // distinct.
                return !flippedStat.Exists || !SameEntry(original, flippedStat);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // No decisive metadata from this read-only path; the answer stays undecided.
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether two stats describe one entry: identity when the volume reports it, and otherwise every
    /// compared metadata field at once.
    /// </summary>
    private static bool SameEntry(FolderEntryStat a, FolderEntryStat b)
    {
        // A zero inode on both sides means the volume reports no identity, so metadata is compared
        // instead. Matching metadata can still come from two distinct entries.
        if (a.Inode != 0 || b.Inode != 0)
        {
            return a.Device == b.Device && a.Inode == b.Inode;
        }

        return a.Kind == b.Kind
            && a.Size == b.Size
            && a.LastWriteUtc == b.LastWriteUtc
            // A symlink is also compared by its target text.
            && (a.Kind != FolderObjectType.Symlink || a.LinkTarget == b.LinkTarget);
    }

    private static string FlipCase(string name)
    {
        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            var upper = char.ToUpperInvariant(c);
            // Each character flips on its own: "aB1" becomes "Ab1", and a name without cased
            // letters comes back unchanged.
            chars[i] = upper != c ? upper : char.ToLowerInvariant(c);
        }

        return new string(chars);
    }
}
