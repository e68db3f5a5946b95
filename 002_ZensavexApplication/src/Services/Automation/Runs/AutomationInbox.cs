using System.Globalization;
using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The IPC-unavailable fallback: the canonical file spool — one file per
/// envelope, in a private directory the parser drains on its next tick.
/// </summary>
/// <remarks>
/// <para>
/// A file is the IPC envelope itself (JSON wire shape) named
/// <c>{UtcTicks D19}-{guid}.event.json</c>. Written whole via
/// <see cref="DurableFile.WriteNew"/> (owner-only) and read in ordinal
/// file-name order, so older spooled files are processed first.
/// </para>
/// <para>
/// A file that cannot be decoded IS consumed — renamed to <c>*.corrupt</c> —
/// so a poison file cannot wedge the parser; a file that cannot be opened
/// right now is left for the next drain. Processing is at-least-once: a
/// file processed but not yet deleted when the process stops is processed
/// again next drain, and its content id dedupes it.
/// </para>
/// </remarks>
public static class AutomationInbox
{
    /// <summary>
    /// Envelope file suffix — both the spool write and the drain enumeration
    /// key on it, so a partial file (a different suffix) is invisible.
    /// </summary>
    public const string FileSuffix = ".event.json";

    /// <summary>
    /// Oversize ceiling for one envelope file: a file larger than this is
    /// neither trusted nor loaded.
    /// </summary>
    public const int MaxFileBytes = 2 * 1024 * 1024;

    /// <summary>Rename suffix for a file that cannot be decoded.</summary>
    internal const string CorruptSuffix = ".corrupt";

    /// <summary>
    /// Writes one event to <paramref name="inboxRoot"/> as the IPC envelope
    /// and returns the spool file's full path. Doubles as the producer
    /// fallback: a connector with no usable IPC wire calls this directly.
    /// </summary>
    public static string Spool(
        string inboxRoot,
        IpcAutomationEventParams automationEvent,
        DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inboxRoot);
        ArgumentNullException.ThrowIfNull(automationEvent);

        if (string.IsNullOrWhiteSpace(automationEvent.Type))
        {
            throw new ArgumentException("An event needs a type.", nameof(automationEvent));
        }

        // The size check runs on the serialized bytes, the same bound the drain later enforces
        // when it reads the file.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(automationEvent, IpcJsonOptions.Wire);
        if (bytes.Length > MaxFileBytes)
        {
            throw new ArgumentException(
                "The event is too large to spool.",
                nameof(automationEvent));
        }

        // The directory is created before the write so a first spool into a fresh root does not
        // fail.
        RunFiles.CreatePrivateDirectory(inboxRoot);

        // D19 pads the ticks to 19 digits, so ordinal name order is time order; the GUID keeps two
        // files spooled in the same tick apart.
        var name = now.UtcTicks.ToString("D19", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")
            + FileSuffix;
        var file = Path.Combine(inboxRoot, name);

        // The file is created whole with owner-only permissions under the final suffix, so a drain
        // never sees it half-written.
        DurableFile.WriteNew(file, bytes, DurableFilePermissions.Private);
        return file;
    }

    /// <summary>
    /// Every envelope file currently in the inbox, oldest-file-name first
    /// (ordinal), each with its recorded time parsed from the name. One whose
    /// envelope cannot be read or decoded is consumed (renamed
    /// <c>*.corrupt</c>) AND dropped from the result.
    /// </summary>
    internal static IReadOnlyList<SpooledEvent> Read(string inboxRoot)
    {
        string[] names;
        try
        {
            // A missing inbox means nothing was spooled yet, not a fault.
            if (!Directory.Exists(inboxRoot))
            {
                return Array.Empty<SpooledEvent>();
            }

            // Exact-name enumeration, sorted before anything else happens.
            names = Directory.EnumerateFiles(inboxRoot, "*" + FileSuffix, SearchOption.TopDirectoryOnly)
                .Where(static f => Path.GetFileName(f).EndsWith(FileSuffix, StringComparison.Ordinal))
                .Order(StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An inbox that cannot be listed now yields nothing this tick and is tried again on
            // the next drain.
            return Array.Empty<SpooledEvent>();
        }

        var found = new List<SpooledEvent>(names.Length);
        foreach (var file in names)
        {
            byte[]? bytes;
            try
            {
                // An oversize file raises InvalidDataException here, which sends it aside as
                // corrupt instead of loading it.
                bytes = RunFiles.ReadAllBytes(file, MaxFileBytes);
            }
            catch (InvalidDataException)
            {
                RunFiles.MoveAside(file, CorruptSuffix);
                continue;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A file that is locked or denied right now stays in place for the next drain.
                continue;
            }

            if (bytes is null)
            {
                continue; // Deleted between enumeration and read.
            }

            IpcAutomationEventParams? decoded;
            try
            {
                decoded = JsonSerializer.Deserialize<IpcAutomationEventParams>(bytes, IpcJsonOptions.Wire);
            }
            catch (Exception exception) when (
                exception is JsonException or NotSupportedException
                or InvalidOperationException or ArgumentException)
            {
                decoded = null;
            }

            // A decode that yields no object or no type is quarantined the same way as malformed
            // JSON, so it is never retried.
            if (decoded is null || string.IsNullOrWhiteSpace(decoded.Type))
            {
                RunFiles.MoveAside(file, CorruptSuffix);
                continue;
            }

            // The receipt time comes from the name, so a file re-read after a restart keeps its
            // first recorded time.
            found.Add(new SpooledEvent(file, decoded, SpooledAtOf(file)));
        }

        return found;
    }

    /// <summary>
    /// The consume step for everything but decode failures: the file was
    /// consumed and recorded. A file already gone is the same outcome.
    /// </summary>
    internal static void Remove(SpooledEvent spooled)
    {
        ArgumentNullException.ThrowIfNull(spooled);
        try
        {
            File.Delete(spooled.Path);
        }
        catch (DirectoryNotFoundException)
        {
            // Gone is removed.
        }
    }

    /// <summary>
    /// The file's recorded receipt time: the "{UtcTicks D19}" name prefix
    /// when a writer of this shape produced it, else the file's mtime (a
    /// hand-dropped envelope, or a name the Spool format never uses).
    /// </summary>
    private static DateTimeOffset SpooledAtOf(string file)
    {
        var name = Path.GetFileName(file);
        // Only the text before the first dash is taken as ticks; a name with no leading dash skips
        // to the mtime.
        var dash = name.IndexOf('-', StringComparison.Ordinal);

        // NumberStyles.None rejects signs and spaces, and the range check keeps the DateTimeOffset
        // constructor from throwing.
        if (dash > 0
            && long.TryParse(name.AsSpan(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
            && ticks >= DateTimeOffset.MinValue.UtcTicks
            && ticks <= DateTimeOffset.MaxValue.UtcTicks)
        {
            return new DateTimeOffset(ticks, TimeSpan.Zero);
        }

        try
        {
            return new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // When neither name nor mtime can be read, the Unix epoch stands in so the event is
            // still returned.
            return DateTimeOffset.UnixEpoch;
        }
    }
}
