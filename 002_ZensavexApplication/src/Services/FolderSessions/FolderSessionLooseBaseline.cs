using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using Zensavex.Application.Services.Diagnostics;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// The seal of the loose baseline written at the fork, a JSON Lines file so a mount of
/// any size streams without a held entry list. One header line, then one completed
/// entry per line. Two hashes cover two needs: the sealed sha256 of the file, taken
/// as it was written, so no byte is read again, proves a later pass still holds
/// exactly this record, while each entry's own fingerprint is all verification may
/// trust instead of the filesystem.
/// </summary>
internal sealed record FolderLooseBaselineSeal(string Sha256, long EntryCount, long FileCount, long TotalBytes);

/// <summary>
/// Writes and reads the baseline. The file is created once, at the fork, flushed
/// there, and never opened for writing again. Its sha256 is computed by the same
/// incremental hash the writer writes through, so the fork digests the content it
/// put there rather than a second read that could disagree.
/// </summary>
internal static class FolderSessionLooseBaseline
{
    /// <summary>
    /// The schema a baseline header must name. A file entry carries its whole-file sha256,
    /// a link its target, and a folder nothing; a header naming any other schema is refused.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The size of one read from the baseline.</summary>
    private const int ChunkSize = 64 * 1024;

    /// <summary>
    /// The most any one line may grow before the reader calls the file tampered. A
    /// single entry is a path, a fingerprint and a target — a few hundred bytes — so
    /// megabytes in one line is not a real file, and buffering until a newline that
    /// may never come is the whole gap a size-bounded read closes.
    /// </summary>
    private const int MaxLineBytes = 1024 * 1024;

    /// <summary>
    /// Creates the writer, which writes the header first and creates the file private
    /// from its first byte rather than hardening it afterwards.
    /// </summary>
    public static FolderLooseBaselineWriter Create(string path, Guid sessionId) => new(path, sessionId);

    /// <summary>
    /// Streams the baseline's entries in the order they were written, with bounded memory:
    /// never a held entry list, however many loose entries the mount had. A file whose
    /// sha256, header, entries or counts disagree with the seal is tampered — it is the
    /// fork's own immutable output, so corruption is substitution, not damage, and there
    /// is nothing to recover.
    /// </summary>
    public static async IAsyncEnumerable<LooseBaselineEntry> ReadAsync(
        FolderSessionPaths paths, FolderSessionManifest manifest,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var seal = manifest.LooseBaseline
            ?? throw new InvalidOperationException("This folder session's loose files have no sealed baseline yet.");
        // The manifest must name the one fixed file name. A seal pointing anywhere else is refused
        // before any file is opened.
        if (!string.Equals(seal.File, "loose-baseline.jsonl", StringComparison.Ordinal))
            throw Tampered();
        await using var stream = Open(paths.LooseBaseline);

        // The whole file is hashed before one entry is trusted: it is bounded and local, and
        // a hash that fails afterwards would have had every record already acted on.
        if (!string.Equals(await HashAsync(stream, cancellationToken), seal.Sha256, StringComparison.Ordinal))
            throw Tampered();
        // The first hash read the whole stream, so it is rewound for the parse. The parse hashes
        // again as it reads. The file is only opened shared, so the first check alone does not
        // prove the bytes parsed here are the ones it hashed.
        stream.Position = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var lines = new LineReader(stream, hash);
        // An empty file has no header line and is tampered, not an empty baseline. A valid
        // baseline with no entries is still one header line.
        CheckHeader(await lines.NextAsync(cancellationToken) ?? throw Tampered(), manifest.SessionId);

        // The totals are long. A file entry's Size is already proven non-negative by InvalidReason
        // before it is added here.
        long entryCount = 0, fileCount = 0, totalBytes = 0;
        while (await lines.NextAsync(cancellationToken) is { } line)
        {
            var entry = ParseEntry(line);
            entryCount++;

            // The hash and the totals the seal claims are checked after the last line; the
            // entry count is also checked as it runs, so a file longer than its seal cannot
            // keep a client busy after the seal has already disowned it.
            if (entry.Fingerprint.Type is FolderObjectType.File or FolderObjectType.ExecutableFile)
                { fileCount++; totalBytes += entry.Fingerprint.Size; }
            // The count is checked after the entry is counted and before it is yielded. At most
            // EntryCount entries ever reach the caller, even from a longer file.
            if (entryCount > seal.EntryCount)
                throw Tampered();
            yield return entry;
        }

        // This second hash covers the bytes that were actually parsed and yielded. It catches a
        // file that changed between the two passes, although every entry has already gone to the
        // caller by then.
        if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), seal.Sha256, StringComparison.Ordinal)
            || entryCount != seal.EntryCount || totalBytes != seal.TotalBytes)
            throw Tampered();
    }

    /// <summary>The header names the right schema and for this session, or the file is refused.</summary>
    private static void CheckHeader(byte[] line, Guid sessionId)
    {
        LooseBaselineHeader? header;
        // A null header, from a literal null line, falls through to the check below and is refused
        // there.
        try { header = JsonSerializer.Deserialize<LooseBaselineHeader>(line, FolderSessionJson.Lines); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { throw Tampered(); }
        if (header is null || header.SchemaVersion != CurrentSchemaVersion || header.SessionId != sessionId)
            throw Tampered();
    }

    /// <summary>One baseline line, or tampered — and a structurally bad one is no better than a hash that does not match.</summary>
    private static LooseBaselineEntry ParseEntry(byte[] line)
    {
        FolderLooseBaselineLine? record;
        try
        {
            record = JsonSerializer.Deserialize<FolderLooseBaselineLine>(line, FolderSessionJson.Lines);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            throw Tampered();
        }
        if (record is null)
            throw Tampered();

        var entry = record.ToEntry();
        // A record that deserialises can still describe an entry the writer would have refused.
        // That entry is tampered, not trusted.
        return InvalidReason(entry) is null ? entry : throw Tampered();
    }

    /// <summary>
    /// Why the fork could not have written this entry, or null when it could — shared
    /// with the writer, which will not store it, so tampering cannot turn into a trusted
    /// record. The root path is refused outright: the fork never captures it.
    /// </summary>
    internal static string? InvalidReason(LooseBaselineEntry entry)
    {
        // TryFrom can succeed with the root key and leave no error. The fallback message covers
        // that case.
        if (!FolderPathKey.TryFrom(entry.RelativePath, out var key, out var error) || key.IsRoot)
            return error ?? "A baseline entry names the folder itself.";
        var f = entry.Fingerprint;
        return f.Type switch
        {
            FolderObjectType.File or FolderObjectType.ExecutableFile when f.Size >= 0 && IsSha256(f.Sha256) && f.LinkTarget is null => null,
            FolderObjectType.Symlink when f.Size == 0 && f.Sha256 is null && !string.IsNullOrEmpty(f.LinkTarget) => null,
            FolderObjectType.Directory when f.Size == 0 && f.Sha256 is null && f.LinkTarget is null => null,
            _ => "A baseline entry is a file with its hash, a link with its target, or a folder.",
        };
    }

    /// <summary>Lowercase hex SHA-256, which is every hash this app prints and compares.</summary>
    internal static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));

    /// <summary>Opens the baseline for the read: a missing file is tampered, any other failure unreadable.</summary>
    private static FileStream Open(string path)
    {
        try { return FolderSessionFiles.OpenShared(path); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { throw Tampered(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new FolderSessionManifestException(FolderSessionManifestProblem.Unreadable); }
    }

    /// <summary>The file's sha256, denominated like the open that preceded it.</summary>
    private static async Task<string> HashAsync(Stream stream, CancellationToken cancellationToken)
    {
        try { return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new FolderSessionManifestException(FolderSessionManifestProblem.Unreadable); }
    }

    /// <summary>
    /// Line reader with a size bound: bytes accumulate only until a newline, and past
    /// <see cref="MaxLineBytes"/> the file is decided tampered rather than buffered.
    /// <c>File.ReadLines</c> would otherwise grow without limit on one long run of
    /// bytes — a substituted baseline must not be a way to run the process out of
    /// memory before anything else checks it.
    /// </summary>
    private sealed class LineReader(Stream stream, IncrementalHash hash)
    {
        private readonly byte[] _chunk = new byte[ChunkSize];
        private readonly MemoryStream _pending = new();
        private int _start, _end;
        private bool _eof;

        /// <summary>The next line without its terminator, or null at the end of the file.</summary>
        public async Task<byte[]?> NextAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // Only the unconsumed window from _start to _end is searched. Bytes before _start
                // belong to lines already returned, and bytes past _end are stale from an earlier,
                // longer read.
                var newline = Array.IndexOf(_chunk, (byte)'\n', _start, _end - _start);
                if (newline >= 0)
                {
                    _pending.Write(_chunk, _start, newline - _start);
                    _start = newline + 1;
                    // ToArray copies the bytes out, so clearing _pending for the next line cannot
                    // change the array just handed to the caller.
                    var line = _pending.ToArray();
                    _pending.SetLength(0);
                    return line;
                }
                // No newline is left in this window, so the partial line moves into _pending and
                // the window empties before the next read. A line split across two 64 KiB reads is
                // rejoined here.
                _pending.Write(_chunk, _start, _end - _start);
                _start = _end = 0;
                // The bound is checked only after each chunk is appended, so a line can pass
                // MaxLineBytes by up to one chunk before it is refused. Memory stays bounded near
                // 1 MiB plus 64 KiB.
                if (_pending.Length > MaxLineBytes)
                    throw Tampered();
                if (_eof)
                    return _pending.Length > 0 ? throw Tampered() : null;   // a final line without its newline
                try { _end = await stream.ReadAsync(_chunk, cancellationToken); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { throw new FolderSessionManifestException(FolderSessionManifestProblem.Unreadable); }
                // Only bytes actually read are hashed, so the running hash covers exactly what was
                // split into lines. A zero-byte read sets the end flag, and the next pass of the
                // loop returns or refuses whatever is still pending.
                if (_end == 0) _eof = true; else hash.AppendData(_chunk, 0, _end);
            }
        }
    }

    private static FolderSessionManifestException Tampered() =>
        new(FolderSessionManifestProblem.Tampered);
}

/// <summary>Writes the baseline: one header line, then one entry per line.</summary>
/// <remarks>
/// The file is created new and private, written once and never reopened for writing.
/// The sha256 of everything written is accumulated as it is written, so the seal the
/// fork records is a hash of the bytes put on disk.
/// </remarks>
internal sealed class FolderLooseBaselineWriter : ILooseBaselineWriter, IDisposable
{
    private readonly FileStream _stream;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private bool _closed;

    internal FolderLooseBaselineWriter(string path, Guid sessionId)
    {
        var options = DiagnosticsJson.NewPrivateFile();
        options.BufferSize = 64 * 1024;
        // The stream uses the options from NewPrivateFile with a 64 KiB buffer, so the file's
        // permissions are set at creation.
        _stream = new FileStream(path, options);
        try
        {
            WriteLine(JsonSerializer.SerializeToUtf8Bytes(
                new LooseBaselineHeader(FolderSessionLooseBaseline.CurrentSchemaVersion, sessionId), FolderSessionJson.Lines));
        }
        catch
        {
            // If the header cannot be written, the stream and hash are released before rethrowing.
            // The created file itself is left on disk.
            Dispose();
            throw;
        }
    }

    public long EntryCount { get; private set; }

    public long FileCount { get; private set; }

    public long TotalBytes { get; private set; }

    public void Add(LooseBaselineEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Once sealed or disposed, the writer accepts no further entries, so the seal always
        // matches the file's final content.
        ObjectDisposedException.ThrowIf(_closed, this);

        // The same vouch the reader makes, turned around: a phase cannot file what
        // the reader would call tampered, so a bug cannot seal itself into the fork.
        if (FolderSessionLooseBaseline.InvalidReason(entry) is { } reason)
            throw new ArgumentException(reason, nameof(entry));

        WriteLine(JsonSerializer.SerializeToUtf8Bytes(FolderLooseBaselineLine.From(entry), FolderSessionJson.Lines));
        EntryCount++;
        if (entry.Fingerprint.Type is FolderObjectType.File or FolderObjectType.ExecutableFile)
        {
            FileCount++;
            TotalBytes += entry.Fingerprint.Size;
        }
    }

    /// <summary>Seals the baseline: flush, then the sha256 and counts of what was written.</summary>
    internal FolderLooseBaselineSeal Complete()
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        // The flush to disk comes before the seal is returned, so a recorded seal never describes
        // bytes still held only in a buffer. The hash is taken before Dispose frees it.
        try { _stream.Flush(flushToDisk: true); return new FolderLooseBaselineSeal(Convert.ToHexStringLower(_hash.GetHashAndReset()), EntryCount, FileCount, TotalBytes); }
        finally { Dispose(); }
    }

    public void Dispose()
    {
        // Dispose is idempotent. Complete always disposes, so a later Dispose does nothing, and
        // any Add or Complete after that throws ObjectDisposedException.
        if (_closed) return;
        _closed = true;
        // The hash is released even if closing the stream throws.
        try { _stream.Dispose(); }
        finally { _hash.Dispose(); }
    }

    /// <summary>One line and its terminator, fed through to the hash as written.</summary>
    private void WriteLine(byte[] json)
    {
        // Through the filesystem cache, flushed once on completion: the baseline is
        // written entry by entry during the fork it exists to back, and a forced
        // write-through per line would add disk I/O for no durability it needs.
        _stream.Write(json);
        // The newline byte is the same single '\n' the reader splits on. Both the hash and the
        // reader see exactly one terminator per line, with no carriage return.
        _stream.WriteByte((byte)'\n');
        // The hash is fed the same bytes in the same order as the stream, so the seal equals a
        // hash of the whole file as written.
        _hash.AppendData(json);
        _hash.AppendData("\n"u8);
    }
}
