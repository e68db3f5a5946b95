using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

using Zensavex.Domain;

namespace Zensavex.App.Services;

/// <summary>
/// The agent plugins Zensavex ships with, laid out as marketplaces.
///
/// Each subdirectory of <see cref="Root"/> is the marketplace root for one
/// agent. The files come from TorbeNia/zensavex-plugins and are embedded into
/// the assembly at build time. Every sync writes whatever is missing or
/// differs from the embedded copy.
///
/// Sync never deletes outside <see cref="Root"/>. Within it, sync removes
/// only files named by its manifest, so files the user put there are never
/// touched.
/// </summary>
internal static class BundledAgentPlugins
{
    /// <summary>Directory name under the data root on every platform.</summary>
    internal const string DirectoryName = "agent-plugins";

    internal const string ClaudeCodeKey = "claude-code";
    internal const string CodexKey = "codex";

    /// <summary>Shared prefix for this set's embedded resource logical names.</summary>
    internal const string ResourcePrefix = "Zensavex.App.agent-plugins/";

    /// <summary>
    /// Names the manifest that records which files sync wrote, and so which files it may later
    /// delete. The leading dot keeps it out of the embedded file list under the same root.
    /// </summary>
    internal const string ManifestFileName = ".zensavex-bundle.json";

    /// <summary>
    /// Serializes every EnsureWritten call in this process. It does not guard against another
    /// process syncing the same root.
    /// </summary>
    private static readonly Lock Gate = new();

    /// <summary>The two marketplaces, and the <see cref="Root"/> subdirectory each one lives in.</summary>
    internal static IReadOnlyList<string> Keys { get; } = [ClaudeCodeKey, CodexKey];

    /// <summary>Per-user root the marketplaces are written under.</summary>
    internal static string Root => Path.Combine(PlatformPaths.GetDefaultDataRoot(), DirectoryName);

    internal static string ClaudeCodeRoot => Path.Combine(Root, ClaudeCodeKey);

    internal static string CodexRoot => Path.Combine(Root, CodexKey);

    /// <summary>
    /// Embedded relative paths for one marketplace, forward-slashed and sorted
    /// so callers get the same order on every machine.
    /// </summary>
    internal static IReadOnlyList<string> EmbeddedFiles(string key)
    {
        // The trailing slash stops one key from matching another key that merely starts with the
        // same text.
        var prefix = ResourcePrefix + key + "/";
        return typeof(BundledAgentPlugins).Assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
            .Select(name => name[prefix.Length..])
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();
    }

    internal static byte[] ReadEmbedded(string key, string relativePath)
    {
        var resourceName = ResourcePrefix + key + "/" + relativePath;
        using var stream = typeof(BundledAgentPlugins).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{resourceName}' is missing; check the agent-plugins items in Zensavex.App.csproj.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    internal static string ReadEmbeddedText(string key, string relativePath) =>
        Encoding.UTF8.GetString(ReadEmbedded(key, relativePath));

    /// <summary>Writes every marketplace under <see cref="Root"/>.</summary>
    internal static IReadOnlyList<(string Key, string Root, BundledPluginWriteResult Result)> EnsureAllWritten() =>
        Keys.Select(key =>
        {
            var destination = Path.Combine(Root, key);
            return (key, destination, EnsureWritten(destination, key));
        }).ToList();

    /// <summary>
    /// Makes <paramref name="root"/>'s embedded <paramref name="key"/> files
    /// current: writes what is missing or stale (bytes compared), removes
    /// what an earlier version shipped, and records those paths in the
    /// bundle manifest.
    ///
    /// Removing is the expensive half: a delete at the wrong path is real
    /// data loss. <paramref name="root"/> is therefore standardized, checked
    /// to end in the exact segment pair <c>agent-plugins\&lt;key&gt;</c>
    /// before any removal is attempted, and every removal is confirmed to
    /// resolve inside <paramref name="root"/> before it runs. The manifest
    /// only ever names paths Zensavex wrote itself.
    /// </summary>
    internal static BundledPluginWriteResult EnsureWritten(string root, string key)
    {
        // Everything below is read-compare-write-delete over shared paths, so
        // concurrent callers must run it one at a time: otherwise a second
        // caller's manifest write can record files as absent while the first
        // is still writing them.
        using var _ = Gate.EnterScope();
        try
        {
            // The root is made absolute first, so the later prefix checks in ResolveInside and
            // PruneEmptyDirectories compare full paths with full paths.
            return EnsureWrittenCore(Path.GetFullPath(root), key);
        }
        catch (Exception ex)
        {
            // Any failure, including one from the lock-protected core, becomes a result with
            // Changed false rather than an exception.
            return new BundledPluginWriteResult(false, ex.Message);
        }
    }

    private static BundledPluginWriteResult EnsureWrittenCore(string root, string key)
    {
        var embedded = EmbeddedFiles(key);
        // Without this check an empty embed set would make every manifest entry look obsolete and
        // delete it.
        if (embedded.Count == 0)
        {
            // An empty embed set is a build defect, not the user's problem;
            // refuse before touching anything so an old copy written by a
            // correct build is never deleted as obsolete.
            return new BundledPluginWriteResult(
                false,
                $"This build carries no {key} plugin files (agent-plugins was empty when it was built).");
        }

        var changed = false;
        var errors = new List<string>();

        foreach (var relativePath in embedded)
        {
            try
            {
                // A path that escapes the root is recorded as an error for that file only, and the
                // loop goes on.
                var destination = ResolveInside(root, relativePath)
                    ?? throw new InvalidOperationException("the embedded path leaves the marketplace root");
                var expected = ReadEmbedded(key, relativePath);

                // Comparing bytes skips rewriting files that already match, so Changed stays false
                // on a sync that finds nothing new.
                if (File.Exists(destination)
                    && File.ReadAllBytes(destination).AsSpan().SequenceEqual(expected))
                    continue;

                AtomicFile.WriteAllBytes(destination, expected);
                changed = true;
            }
            catch (Exception ex)
            {
                errors.Add($"{relativePath}: {ex.Message}");
            }
        }

        // This must run after the write loop so a path still shipped is never treated as obsolete.
        var previous = ReadManifest(root);
        var obsolete = previous.Except(embedded, StringComparer.Ordinal).ToList();
        // Every embedded path is kept in the manifest even if its write failed, so a later sync
        // can still remove it once it stops shipping.
        var keep = new List<string>(embedded);

        foreach (var relativePath in obsolete)
        {
            // A path that fails either guard is never deleted but stays in the manifest, so it is
            // not forgotten.
            if (IsGuardedRoot(root, key) && ResolveInside(root, relativePath) is { } destination)
            {
                try
                {
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                        changed = true;
                        PruneEmptyDirectories(Path.GetDirectoryName(destination), root);
                    }
                }
                catch (Exception ex)
                {
                    // A failed delete keeps its entry so the next sync tries again.
                    keep.Add(relativePath);
                    errors.Add($"{relativePath}: {ex.Message}");
                }
            }
            else
            {
                keep.Add(relativePath);
            }
        }

        // Sorting matches ReadManifest's ordinal order, so an unchanged set compares equal and the
        // manifest is not rewritten.
        keep.Sort(StringComparer.Ordinal);
        if (!previous.SequenceEqual(keep, StringComparer.Ordinal))
        {
            try
            {
                WriteManifest(root, keep);
            }
            catch (Exception ex)
            {
                errors.Add($"{ManifestFileName}: {ex.Message}");
            }
        }

        return new BundledPluginWriteResult(changed, errors.Count == 0 ? null : string.Join("; ", errors));
    }

    /// <summary>
    /// True when <paramref name="root"/> is shaped like one of Zensavex's own
    /// embed roots: its last two segments are exactly <c>agent-plugins</c>
    /// then <paramref name="key"/>. This is the guard that stops the
    /// embed helpers removing files from anywhere else.
    /// </summary>
    internal static bool IsGuardedRoot(string root, string key)
    {
        // Both separator kinds are split on, so a Windows path and a forward-slashed path give the
        // same segments. For example, "/x/agent-plugins/codex" gives [..., "agent-plugins",
        // "codex"].
        var segments = Path.TrimEndingDirectorySeparator(root)
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return segments.Length >= 2
            && string.Equals(segments[^1], key, StringComparison.Ordinal)
            && string.Equals(segments[^2], DirectoryName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps a forward-slashed relative path onto <paramref name="root"/>,
    /// returning null when the path is rooted, descends out with <c>..</c>,
    /// or otherwise resolves outside the root.
    /// </summary>
    private static string? ResolveInside(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            return null;

        var segments = relative.Split('/');
        // Empty, "." and ".." segments and backslashes are all refused before resolving, so "a//b"
        // or "a/../b" never reach Path.Combine.
        if (segments.Any(segment => segment is "" or "." or ".." || segment.Contains('\\')))
            return null;

        var destination = Path.GetFullPath(Path.Combine([root, .. segments]));
        // Adding a separator to the end of the root stops a sibling such as "codex2" from passing
        // the prefix test for "codex".
        var boundary = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        return destination.StartsWith(boundary, StringComparison.Ordinal) ? destination : null;
    }

    /// <summary>
    /// Removes empty directories from <paramref name="directory"/> upward,
    /// stopping at <paramref name="root"/>. Never recurses into a directory,
    /// so user files are unreachable whatever they contain: a non-empty
    /// directory simply ends the pruning.
    /// </summary>
    private static void PruneEmptyDirectories(string? directory, string root)
    {
        var stop = Path.TrimEndingDirectorySeparator(root);
        // The loop stops at the root itself and at anything outside it, so the root directory is
        // never removed.
        while (directory is not null
            && !string.Equals(Path.TrimEndingDirectorySeparator(directory), stop, StringComparison.Ordinal)
            && directory.StartsWith(stop, StringComparison.Ordinal))
        {
            try
            {
                // A non-empty check followed by a non-recursive delete means a file that appears
                // in between makes Delete throw, and the catch then stops pruning.
                if (Directory.EnumerateFileSystemEntries(directory).Any())
                    break;
                Directory.Delete(directory);
            }
            catch
            {
                break;
            }
            directory = Path.GetDirectoryName(directory);
        }
    }

    private static IReadOnlyList<string> ReadManifest(string root)
    {
        try
        {
            var path = Path.Combine(root, ManifestFileName);
            if (!File.Exists(path))
                return [];

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("files", out var files)
                || files.ValueKind != JsonValueKind.Array)
                return [];

            // Entries that are not strings are dropped. The list is sorted ordinally so it can be
            // compared directly with the sorted keep list.
            return files.EnumerateArray()
                .Where(file => file.ValueKind == JsonValueKind.String)
                .Select(file => file.GetString()!)
                .OrderBy(file => file, StringComparer.Ordinal)
                .ToList();
        }
        catch
        {
            // An unreadable manifest means no removals this round; the next
            // successful sync records whatever is still on disk.
            return [];
        }
    }

    private static void WriteManifest(string root, IReadOnlyList<string> files)
    {
        var document = new ManifestDocument(
            "Files Zensavex wrote here from its bundled copy of TorbeNia/zensavex-plugins. " +
            "Zensavex deletes only these when a later version stops shipping them.",
            files);

        var json = JsonSerializer.SerializeToUtf8Bytes(
            document,
            new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        // The manifest is written atomically, so a crash leaves either the old list or the new
        // one, never a partial file that would drop entries.
        AtomicFile.WriteAllBytes(Path.Combine(root, ManifestFileName), json);
    }

    private sealed record ManifestDocument(string Comment, IReadOnlyList<string> Files);
}

/// <summary>
/// Outcome of syncing one bundled marketplace.
/// Non-fatal: failures are reported in <see cref="Error"/>, never thrown.
/// </summary>
internal readonly record struct BundledPluginWriteResult(bool Changed, string? Error);
