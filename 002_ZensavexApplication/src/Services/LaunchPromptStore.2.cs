using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// Stages system-prompt text in a single root directory so
/// <c>claude --append-system-prompt-file</c> can read it in place. Every launcher that spawns agents
/// reads from this root.
/// </summary>
/// <remarks>
/// Nothing references a staged file once its process has launched: <see cref="TryRelease"/> removes
/// it. <see cref="MaxAge"/> is therefore a ceiling on leaked files, not a lifetime. Keep it loose
/// enough that no session is still reading when it trips.
/// </remarks>
public sealed class LaunchPromptStore : ILaunchPromptStore
{
    /// <summary>A staged file older than this is treated as abandoned. See the class remarks.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// How long an unpromoted temp file may survive. Writes only ever promote them, so waiting out
    /// <see cref="MaxAge"/> would strand a failed write's files for a day.
    /// </summary>
    internal static readonly TimeSpan TempMaxAge = TimeSpan.FromHours(1);

    private const string Prefix = "launch-";
    private const string Extension = ".txt";
    private const string TempExtension = ".tmp";

    private static readonly Regex LaunchIdPattern = new(
        @"^[0-9]{8}-[0-9]{6}-[0-9a-f]{8}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Variant keys double as file names, so they must never carry a separator. An invalid value is
    /// rejected outright, not sanitized.
    /// </summary>
    private static readonly Regex VariantPattern = new(
        @"^[a-z]{1,16}\z", RegexOptions.CultureInvariant);

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly Func<DateTime> _utcNow;

    public LaunchPromptStore(IAppPaths paths)
        : this(DirectoryFor(paths), () => DateTime.UtcNow)
    {
    }

    internal LaunchPromptStore(string root, Func<DateTime> utcNow)
    {
        Root = root;
        _utcNow = utcNow;
    }

    public string Root { get; }

    /// <summary>The one place that decides the root directory for staged prompt files.</summary>
    public static string DirectoryFor(IAppPaths paths) => Path.Combine(paths.ArtifactsRoot, "prompts");

    /// <summary>
    /// The timestamp is 15 characters, plus a dash makes 16, and the slice to 24 keeps the first 8
    /// hex digits of the GUID. That is exactly the shape LaunchIdPattern accepts.
    /// </summary>
    internal static string NewLaunchId(DateTime utcNow)
        => $"{utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{Guid.NewGuid():N}"[..24];

    internal static bool IsLaunchId(string launchId) => launchId is not null && LaunchIdPattern.IsMatch(launchId);

    private static bool IsVariant(string variant) => variant is not null && VariantPattern.IsMatch(variant);

    public LaunchPromptFiles? TryWrite(IReadOnlyDictionary<string, string> contentsByVariant)
    {
        // Checked before any disk work, so a bad variant key or a null body creates nothing and
        // sweeps nothing.
        if (!AreValid(contentsByVariant))
        {
            return null;
        }

        // Clear out abandoned files from earlier launches before staging new ones.
        Sweep();

        var written = new List<string>();
        try
        {
            // Resolved to a full path so every destination built below and every path recorded for
            // cleanup is absolute.
            string path = Path.GetFullPath(Root);
            Directory.CreateDirectory(path);

            // One id is shared by all variants of this launch, so TryRelease can find them
            // together by prefix.
            var launchId = NewLaunchId(_utcNow());
            var filesByVariant = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (variant, contents) in contentsByVariant)
            {
                // Example: variant "system" gives launch-<id>.system.txt. VariantPattern
                // guarantees the key adds no separator.
                string destination = Path.Combine(path, $"{Prefix}{launchId}.{variant}{Extension}");
                // The random suffix keeps two concurrent writers for the same destination from
                // opening the same temp name.
                string temp = $"{destination}.{Guid.NewGuid():N}{TempExtension}";

                // `using` frees the handle even when a write throws.
                using (FileStream stream = new(temp, NewFileOptions()))
                {
                    // Recorded before writing, so a failed write still has its temp file removed
                    // by the catch below.
                    written.Add(temp);
                    stream.Write(Utf8NoBom.GetBytes(contents));
                }

                // Overwrite stays off: a taken name means a collision that should fail the launch
                // instead of silently replacing another caller's file.
                File.Move(temp, destination, overwrite: false);
                // Both the temp path and the destination are recorded. After the move only the
                // destination exists; deleting the missing temp path is harmless.
                written.Add(destination);
                filesByVariant[variant] = destination;
            }

            // Reached only when every variant was promoted; on any failure the caller gets null
            // and no files.
            return new LaunchPromptFiles(launchId, filesByVariant);
        }
        catch
        {
            // Nothing is returned to own them, so remove what this write created by exact path.
            foreach (var path in written)
            {
                TryDeleteFile(path);
            }

            return null;
        }
    }

    /// <summary>
    /// Requires the shape minted for a session's launch id (<c>yyyyMMdd-HHmmss-</c> followed by eight
    /// lowercase hex), not just its filename prefix: a caller-supplied relative id must not be able to
    /// climb out of the root or reach a file the store never wrote.
    /// </summary>
    public bool TryRelease(string launchId)
    {
        // Rejects null and anything not minted by NewLaunchId before the id is ever joined into a
        // file name.
        if (!IsLaunchId(launchId))
        {
            return false;
        }

        // The trailing dot stops one id from matching a longer name that merely starts with the
        // same characters.
        var prefix = Prefix + launchId + ".";
        try
        {
            var directory = new DirectoryInfo(Root);
            if (!directory.Exists)
            {
                // A missing root means nothing is staged, which counts as released.
                return true;
            }

            var allDeleted = true;
            foreach (var file in directory.GetFiles())
            {
                // Only this launch's promoted variant files are released.
                if (IsFileOf(file.Name, prefix) && !TryDeleteFile(file.FullName))
                {
                    allDeleted = false;
                }
            }

            // False if any matching file survived. It stays on disk until a sweep older than
            // MaxAge removes it.
            return allDeleted;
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

    private static bool AreValid(IReadOnlyDictionary<string, string> contentsByVariant)
    {
        try
        {
            // Enumeration itself may throw for a custom dictionary; the catch turns that into
            // plain rejection.
            return contentsByVariant is not null
                && contentsByVariant.Count > 0
                && contentsByVariant.All(pair => IsVariant(pair.Key) && pair.Value is not null);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True only for this launch's own variant files, leaving its other files untouched.</summary>
    private static bool IsFileOf(string name, string prefix)
        => name.StartsWith(prefix, StringComparison.Ordinal)
            && name.EndsWith(Extension, StringComparison.Ordinal)
            && name.Length > prefix.Length + Extension.Length
            && IsVariant(name[prefix.Length..^Extension.Length]);

    /// <summary>
    /// Creates the file exclusively. Outside Windows it is created owner-only from the start, so its
    /// mode never has to be tightened afterwards.
    /// </summary>
    private static FileStreamOptions NewFileOptions()
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };

        if (!OperatingSystem.IsWindows())
        {
            // Read and write for the owner only, set at creation so the file is never briefly
            // readable by others.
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

            // Wall-clock time, the same base the file timestamps are measured in.
            var now = _utcNow();
            foreach (var file in directory.GetFiles())
            {
                // Scope to our own files. Unpromoted temp files get the shorter window because a
                // write only ever leaves them behind when it failed.
                if (!file.Name.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // A name like launch-<id>.system.txt.<guid>.tmp ends in .tmp and gets the one-hour
                // window; promoted files get 24 hours.
                var min = file.Name.EndsWith(TempExtension, StringComparison.Ordinal) ? TempMaxAge : MaxAge;
                // Uses the injected clock, so tests can age files without waiting.
                if (now - file.LastWriteTimeUtc > min)
                {
                    TryDeleteFile(file.FullName);
                }
            }
        }
        catch
        {
            // Best-effort: this runs on every write, so a transient enumeration failure must not fail
            // the write behind it. A later sweep picks up whatever was missed.
        }
    }

    /// <summary>
    /// Deletes a file, reporting whether it is gone. A file that cannot be removed now is left for a
    /// later sweep.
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
            // The file is already gone, which is the state the caller wanted.
            return true;
        }
        catch (IOException)
        {
            // File in use.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // A directory or a read-only entry.
            return false;
        }
    }
}
