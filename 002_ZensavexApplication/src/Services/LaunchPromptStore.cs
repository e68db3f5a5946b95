/*
 * TryWrite checks a variant-to-content map, sweeps stale files, then writes each variant to a
 * uniquely named .tmp file created exclusively (owner read/write only on Unix) and renames it to
 * launch-{id}.{variant}.txt, deleting whatever it created if any step throws. TryRelease later
 * deletes every final file carrying one launch id. Sweep deletes prefixed files older than MaxAge,
 * or TempMaxAge for .tmp leftovers. All three work on Root and the injected clock, so tests can
 * fix both the directory and the time.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// Owns the short-lived generated launch prompt files: deterministic paths under
/// the app storage root, atomically created with restrictive permissions, swept by
/// age, and released by launch id.
/// </summary>
public sealed class LaunchPromptStore : ILaunchPromptStore
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    // Write-in-flight leftovers are intent without an owning launch; sweep them
    // sooner so a crash mid-write cannot leak content.
    internal static readonly TimeSpan TempMaxAge = TimeSpan.FromHours(1);

    private const string Prefix = "launch-";
    private const string Extension = ".txt";
    private const string TempExtension = ".tmp";

    /// <summary>
    /// Matches exactly what NewLaunchId produces: eight digits, six digits, then eight lowercase
    /// hex characters; \z instead of $ keeps a trailing newline from matching.
    /// </summary>
    private static readonly Regex LaunchIdPattern =
        new("^[0-9]{8}-[0-9]{6}-[0-9a-f]{8}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Variants become part of file names, so only 1 to 16 lowercase ASCII letters pass, which
    /// keeps dots, separators and path characters out of composed paths.
    /// </summary>
    private static readonly Regex VariantPattern = new("^[a-z]{1,16}\\z", RegexOptions.CultureInvariant);

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Drives both launch-id timestamps and sweep ages; the public constructor supplies
    /// DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    public LaunchPromptStore(IAppPaths paths)
        : this(DirectoryFor(paths), static () => DateTime.UtcNow)
    {
    }

    internal LaunchPromptStore(string root, Func<DateTime> utcNow)
    {
        Root = root;
        _utcNow = utcNow;
    }

    /// <summary>
    /// Absolute directory owning the prompt files. Callers must canonicalise the
    /// executable's path and reject anything whose parent differs from this value.
    /// </summary>
    public string Root { get; }

    public static string DirectoryFor(IAppPaths paths)
        => Path.Combine(paths.ArtifactsRoot, "prompts");

    /// <summary>
    /// Timestamp to the second plus the first 8 hex characters of a new GUID, so two launches in
    /// the same second still get different ids; the result always matches LaunchIdPattern.
    /// </summary>
    internal static string NewLaunchId(DateTime utcNow)
        => utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + "-"
            + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Gates TryRelease so that no arbitrary string becomes part of a deletion prefix.
    /// </summary>
    internal static bool IsLaunchId(string? launchId)
        => launchId is not null && LaunchIdPattern.IsMatch(launchId);

    private static bool IsVariant(string variant)
        => variant is not null && VariantPattern.IsMatch(variant);

    /// <summary>
    /// Returns null for invalid input or any failed file step; on success each variant maps to its
    /// final absolute path.
    /// </summary>
    public LaunchPromptFiles? TryWrite(IReadOnlyDictionary<string, string> contentsByVariant)
    {
        if (!AreValid(contentsByVariant))
        {
            return null;
        }

        // Stale files are cleared on every write, before new ones are added.
        Sweep();

        var created = new List<string>();
        try
        {
            var root = Path.GetFullPath(Root);
            Directory.CreateDirectory(root);

            var launchId = NewLaunchId(_utcNow());
            var files = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var (variant, content) in contentsByVariant)
            {
                var path = Path.Combine(root, $"{Prefix}{launchId}.{variant}{Extension}");
                // The final name appears only through the Move, so a reader never sees a partly
                // written prompt.
                var temp = $"{path}.{Guid.NewGuid():N}{TempExtension}";

                // CreateNew: never touches a pre-existing file.
                using (var stream = new FileStream(temp, NewFileOptions()))
                {
                    // Recorded before writing, so a failed write still has its temp file deleted
                    // by the rollback.
                    created.Add(temp);
                    stream.Write(Utf8NoBom.GetBytes(content));
                }

                // With overwrite false a name collision throws and rolls this launch back instead
                // of replacing an existing file.
                File.Move(temp, path, overwrite: false);
                created.Add(path);
                files[variant] = path;
            }

            return new LaunchPromptFiles(launchId, files);
        }
        catch
        {
            // Deletes temp files and moved finals alike; an already moved temp path no longer
            // exists and File.Delete does not throw for a missing file.
            foreach (var path in created)
            {
                TryDeleteFile(path);
            }

            return null;
        }
    }

    public bool TryRelease(string? launchId)
    {
        if (!IsLaunchId(launchId))
        {
            return false;
        }

        // The trailing dot keeps one id from matching a longer name; IsFileOf requires a valid
        // variant plus .txt after it, so .tmp leftovers are left to Sweep.
        var prefix = Prefix + launchId + ".";
        try
        {
            var directory = new DirectoryInfo(Root);
            if (!directory.Exists)
            {
                // A missing directory leaves nothing to release, which counts as success.
                return true;
            }

            var allReleased = true;
            foreach (var file in directory.GetFiles())
            {
                // An undeletable file makes the result false, but the loop goes on so the other
                // files are still removed.
                if (IsFileOf(file.Name, prefix) && !TryDeleteFile(file.FullName))
                {
                    allReleased = false;
                }
            }

            return allReleased;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool AreValid(IReadOnlyDictionary<string, string>? contentsByVariant)
    {
        try
        {
            // Wrapped in try because enumerating a caller-supplied dictionary can throw.
            return contentsByVariant is not null
                && contentsByVariant.Count > 0
                && contentsByVariant.All(pair => IsVariant(pair.Key) && pair.Value is not null);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsFileOf(string name, string prefix)
    {
        // The length test ensures at least one character lies between prefix and extension, so the
        // variant is never empty.
        if (!name.StartsWith(prefix, StringComparison.Ordinal)
            || !name.EndsWith(Extension, StringComparison.Ordinal)
            || name.Length <= prefix.Length + Extension.Length)
        {
            return false;
        }

        // For prefix "launch-{id}." and name "launch-{id}.main.txt", this slice yields "main".
        var variant = name[prefix.Length..^Extension.Length];
        return IsVariant(variant);
    }

    private static FileStreamOptions NewFileOptions()
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };

        // Owner-only mode is set only off Windows.
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return options;
    }

    private void Sweep()
    {
        try
        {
            var directory = new DirectoryInfo(Root);
            if (!directory.Exists)
            {
                return;
            }

            var utcNow = _utcNow();
            foreach (var file in directory.GetFiles())
            {
                // Only prefixed files are aged, so other files in the directory are never deleted.
                if (!file.Name.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // A file last written two hours ago is deleted if it ends in .tmp (over one hour)
                // but kept as .txt until it passes 24 hours.
                var age = utcNow - file.LastWriteTimeUtc;
                var maxAge = file.Name.EndsWith(TempExtension, StringComparison.Ordinal)
                    ? TempMaxAge
                    : MaxAge;
                if (age > maxAge)
                {
                    TryDeleteFile(file.FullName);
                }
            }
        }
        catch
        {
            // Best effort: a busy or vanishing directory must never fail a launch.
        }
    }

    /// <summary>
    /// A missing directory counts as deleted; IO and permission failures return false, and other
    /// exception types propagate.
    /// </summary>
    private static bool TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
