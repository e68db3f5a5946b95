using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The run-verb outbox. An agent session acts on the run through Zensavex's CLI verbs; a verb that could
/// not reach the daemon is appended here as one compact JSON Lines record, for a watchdog to deliver
/// once the daemon answers. The file may be shared by more than one Zensavex instance, so each append and
/// each read holds an exclusive lock on it first, waiting for it only for a bounded time. JSON Lines,
/// because one call must stay one physical record.
/// </summary>
public static class RunVerbOutbox
{
    /// <summary>The bound on one record's compact JSON. Appending refuses a larger line rather than
    /// writing one a reader must then reject whole.</summary>
    public const int MaxLineBytes = 4096 * 1024;

    /// <summary>
    /// The bound on the whole file: a reader refuses a larger file rather than loading it whole.
    /// </summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// How long an open waits by default for another instance to release the file's lock.
    /// </summary>
    static readonly TimeSpan DefaultLockWait = TimeSpan.FromSeconds(3);

    /// <summary>The pause between attempts while another instance holds the lock.</summary>
    static readonly TimeSpan LockRetry = TimeSpan.FromMilliseconds(25);

    /// <summary>A call's own wire shape, compactly, so one call is one line.</summary>
    static readonly JsonSerializerOptions LineJson = new(IpcJsonOptions.Wire)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Appends one call, as its own compact line, under the file's exclusive lock, in one write
    /// followed by a flush to disk. A call too large for a reader to accept is refused.
    /// </summary>
    public static void Append(string path, IpcRunVerbParams verb, TimeSpan? lockWait = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(verb);
        // A relative path would depend on the caller's working directory.
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("An outbox path must be absolute.", nameof(path));
        if (string.IsNullOrWhiteSpace(verb.Op))
            throw new ArgumentException("A verb needs an op.", nameof(verb));

        // The relaxed encoder leaves non-ASCII text unescaped; JSON still escapes control
        // characters, so a newline inside a value cannot split the record.
        var json = JsonSerializer.SerializeToUtf8Bytes(verb, LineJson);
        // The bound is 4 MiB, 4,194,304 bytes, checked on the JSON before the newline framing is
        // added.
        if (json.Length > MaxLineBytes)
            throw new ArgumentException("The call is too large to queue.", nameof(verb));
        // The lock is taken only after serialising, so it is never held while a large call is
        // encoded.
        using var stream = OpenExclusive(path, lockWait ?? DefaultLockWait);
        // A file whose last line was never finished gets one written first — only there, in the same
        // write — so an already-complete final line never carries a second, inert blank one.
        var needsNewline = false;
        if (stream.Length > 0)
        {
            // Only the last byte is read, to tell whether the previous writer finished its line.
            stream.Seek(-1, SeekOrigin.End);
            needsNewline = stream.ReadByte() != (byte)'\n';
        }

        stream.Seek(0, SeekOrigin.End);
        // With a missing newline the buffer is one leading newline, the JSON and one trailing
        // newline, so a 10-byte record takes 12 bytes.
        var framed = new byte[(needsNewline ? 1 : 0) + json.Length + 1];
        // A record that would take the file past the bound a reader accepts is refused.
        if (stream.Length + framed.Length > MaxFileBytes)
            throw new IOException("The outbox is full.");
        if (needsNewline) framed[0] = (byte)'\n';
        json.CopyTo(framed, needsNewline ? 1 : 0);
        framed[^1] = (byte)'\n';
        // A single write makes a cut-off append leave at most one partial line, which Parse then
        // discards.
        stream.Write(framed);
        // Flushing to disk before the lock is released means a later reader sees the whole record.
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Reads the outbox's calls, in the order they were queued, under the same exclusive lock an
    /// appending verb holds. A missing file is the empty outbox; a line that is not a complete record is
    /// skipped (see <see cref="Parse"/>).
    /// </summary>
    public static IReadOnlyList<IpcRunVerbParams> Read(string path, TimeSpan? lockWait = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path)) return [];

        byte[] content;
        try
        {
            // Opening without create means a reader never makes an empty outbox where none
            // existed.
            using var stream = OpenExclusive(path, lockWait ?? DefaultLockWait, create: false);
            // The same bound the appender works under: a file this large is not one this path wrote,
            // and loading it whole must not be what a damaged queue costs.
            if (stream.Length > MaxFileBytes)
                throw new InvalidDataException("The outbox is far too large to be one Zensavex wrote.");
            content = new byte[stream.Length];
            // The whole file is read under the lock, so no append can interleave with the read.
            stream.ReadExactly(content);
        }
        // A file removed between the check and the open is the empty outbox, never an error.
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }

        return Parse(content);
    }

    /// <summary>
    /// The outbox's lines, in order, read back as their calls. A blank line is skipped; a line that is not
    /// a complete record is <b>discarded</b> — a writer that died mid-write can have left one behind — so
    /// a damaged file cannot block the calls after it.
    /// </summary>
    public static IReadOnlyList<IpcRunVerbParams> Parse(ReadOnlySpan<byte> content)
    {
        var verbs = new List<IpcRunVerbParams>();
        while (!content.IsEmpty)
        {
            // Records are split on line feeds only; a final line with no newline is still parsed.
            var newline = content.IndexOf((byte)'\n');
            var line = newline < 0 ? content : content[..newline];
            content = newline < 0 ? default : content[(newline + 1)..];

            // A line of carriage returns, spaces or tabs only is skipped like an empty one.
            var trimmed = line.Trim("\r \t"u8);
            if (trimmed.IsEmpty) continue;

            IpcRunVerbParams? verb;
            try
            {
                // The untrimmed line is parsed, because JSON allows the surrounding whitespace
                // anyway.
                verb = JsonSerializer.Deserialize<IpcRunVerbParams>(line, IpcJsonOptions.Wire);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException
                                       or InvalidOperationException or ArgumentException)
            {
                continue;
            }

            // A record must name an op and carry a working directory; anything else is dropped
            // like a damaged line.
            if (verb is not null && !string.IsNullOrWhiteSpace(verb.Op) && verb.Cwd is not null)
                verbs.Add(verb);
        }

        return verbs;
    }

    /// <summary>Opens the outbox's one file for reading and writing, holding its exclusive lock. The
    /// wait is bounded: while another instance holds the lock, the open is retried until
    /// <paramref name="lockWait"/> has passed, and then the last <see cref="IOException"/> is thrown.
    /// Any other refusal is thrown at once.</summary>
    /// <param name="create">Whether a missing file is created. A reader passes <c>false</c>, so a file
    /// that was removed meanwhile is not recreated empty.</param>
    static FileStream OpenExclusive(string path, TimeSpan lockWait, bool create = true)
    {
        var options = new FileStreamOptions
        {
            Mode = create ? FileMode.OpenOrCreate : FileMode.Open,
            Access = FileAccess.ReadWrite,
            // The lock is the whole synchronisation of the file: no other process can write it between
            // this instance's read and its write.
            Share = FileShare.None,
        };
        // On Unix a newly created file is readable and writable by its owner only.
        if (create && !OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        // The deadline uses wall-clock time, so a clock change can lengthen or shorten the wait.
        var deadline = DateTime.UtcNow + lockWait;
        FileStream stream;
        while (true)
        {
            try
            {
                stream = new FileStream(path, options);
                break;
            }
            catch (IOException ex) when (IsHeldByAnother(ex) && DateTime.UtcNow < deadline)
            {
                // Retries come every 25 ms, so the default 3-second wait is about 120 attempts.
                Thread.Sleep(LockRetry);
            }
        }

        return stream;
    }

    /// <summary>A refusal that may mean another instance holds the lock, as opposed to the path being
    /// wrong — a missing file or directory, or a path too long, does not change by waiting.</summary>
    static bool IsHeldByAnother(IOException ex) => ex is not (FileNotFoundException or DirectoryNotFoundException
        or PathTooLongException);

    /// <summary>One call's compact JSON line, without the line feed.</summary>
    public static string LineOf(IpcRunVerbParams verb) =>
        Encoding.UTF8.GetString(JsonSerializer.SerializeToUtf8Bytes(
            verb ?? throw new ArgumentNullException(nameof(verb)), LineJson));
}
