using System.IO.Compression;
using System.Security.Cryptography;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// Writes a report archive to the reporter's own disk. Entries are ordered and stamped with a fixed
/// time: the same content yields the same bytes and a digest comparable across machines.
/// </summary>
internal static class ReportZip
{
    /// <summary>A fixed stamp rather than the staging time: otherwise identical content zips to
    /// different bytes, and the reporter cannot compare or re-upload what they sent.</summary>
    public static readonly DateTimeOffset FixedTimestamp = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <param name="stored">Entries already in a compressed form, stored as-is: a second deflate pass
    /// over them recovers nothing.</param>
    public static void Write(
        string path,
        IEnumerable<KeyValuePair<string, byte[]>> entries,
        IReadOnlySet<string>? stored = null)
    {
        // Owner-only at creation. On Windows the user profile's ACL already isolates the archive.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
        };
        // UnixCreateMode applies only on Unix-like systems, so it is set only off Windows.
        if (!OperatingSystem.IsWindows())
        {
            // Mode 0600 is applied when the file is created, so no other account can open the
            // archive between creation and a later chmod.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        // CreateNew throws if the file already exists rather than overwriting an earlier archive.
        using var file = new FileStream(path, options);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: false);
        // Ordinal sort makes entry order independent of the order given and of the current
        // culture, which the identical-bytes rule needs.
        foreach (var (entryPath, bytes) in entries.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            var level = stored is not null && stored.Contains(entryPath)
                ? CompressionLevel.NoCompression
                : CompressionLevel.Optimal;
            var entry = zip.CreateEntry(entryPath, level);
            // Without this each entry would carry the time of writing, and two writes of the same
            // content would hash differently.
            entry.LastWriteTime = FixedTimestamp;
            using var stream = entry.Open();
            stream.Write(bytes);
        }
    }

    /// <summary>
    /// The entries whose expansion exceeds <paramref name="maxRatio"/> times what they store, read
    /// from the archive's directory without inflating any entry. Entries of at most
    /// <paramref name="exemptBelowBytes"/> uncompressed are never reported, being too small for the
    /// ratio to mean anything.
    /// </summary>
    public static IReadOnlyList<string> OverRatio(string path, int maxRatio, long exemptBelowBytes)
    {
        // Length and CompressedLength come from the central directory, so no entry is decompressed
        // here.
        using var zip = ZipFile.OpenRead(path);
        return zip.Entries
            .Where(entry => entry.Length > exemptBelowBytes &&
                entry.Length > maxRatio * Math.Max(entry.CompressedLength, 1))
            .Select(entry => entry.FullName)
            .ToList();
    }

    public static string Sha256Of(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Lower-case hex, so the digest string is the same on every machine for the same archive.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
