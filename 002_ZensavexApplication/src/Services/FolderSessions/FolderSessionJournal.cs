using System.IO;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>The result of reading a generation's journal: the readable records plus the tail state the writer and recovery key off.</summary>
/// <param name="Records">Every record that decoded cleanly, in seq order and with no seq duplicated or regressed.</param>
/// <param name="TornTail">The file did not end on a line boundary; the trailing partial line was withheld, not decoded.</param>
/// <param name="SealedTornLines">
///     1-based lines that end on a newline but do not decode, and are therefore proven not to be crash-cut. They
///     follow a sealed-torn-tail marker, which exists only because a writer died mid-append — so each line between
///     that marker and the first good record after it is exactly the partial bytes the marker acknowledged. They
///     are data already lost and already acknowledged, not corruption.
/// </param>
/// <param name="CorruptLines">
///     1-based lines that are neither the trailing partial line nor attributable to a sealed torn tail. Interior
///     damage, which no crash can produce — the file provably reached a later line, and an append-only writer dies
///     mid-write only on its last bytes — so it is corruption, and it blocks replay of every line after it until
///     EnsureCompanionSnapshot compacts it away.
/// </param>
internal sealed record FolderSessionJournalReadResult(
    IReadOnlyList<FolderSessionJournalRecord> Records, bool TornTail,
    IReadOnlyList<int> SealedTornLines, IReadOnlyList<int> CorruptLines)
{
    /// <summary>The read of a generation whose journal does not exist yet.</summary>
    public static FolderSessionJournalReadResult Empty { get; } =
        new([], false, Array.Empty<int>(), Array.Empty<int>());

    /// <summary>True when no interior corruption blocks a complete ordered replay. Interior damage — unlike a torn tail — makes every later line unsafe to replay.</summary>
    public bool IsReplayable
        => CorruptLines.Count == 0;

    /// <summary>The highest seq among the readable records, or zero for an empty read.</summary>
    public long LastSeq
        => Records.Count is 0 ? 0L : Records.Max(static r => r.Seq);
}

/// <summary>
///     The append-only per-generation change journal. One self-describing record per line, appended with
///     FileStream.Flush(flushToDisk: true), which maps to fsync on Unix and FlushFileBuffers on Windows.
///     The journal carries both dirty-path overflow and TopLevelPresence, so no change signal exists outside it.
/// </summary>
internal sealed class FolderSessionJournal : IDisposable
{
    private const byte LineFeed = (byte)'\n';
    private readonly FileStream _stream;
    private readonly FolderSessionJournalCodec _codec;
    private long _lastSeq;
    private bool _disposed;

    private FolderSessionJournal(FileStream stream, FolderSessionJournalCodec codec, long lastSeq)
    {
        _stream = stream;
        _codec = codec;
        _lastSeq = lastSeq;
    }

    /// <summary>The highest seq written to this journal.</summary>
    public long LastSeq => _lastSeq;

    /// <summary>True when Open sealed a torn trailing line (SPEC.md §5.4). A reader exposing a durability signal must not treat the acknowledged prefix as forever complete — the next startup seals this away. FolderSessionService raises Attention on it rather than assert durable.</summary>
    public bool SealedTornTail { get; private set; }

    /// <summary>
    ///     Opens the journal for append, creating the file if absent, and establishes the writer's tail state. A prior
    ///     writer that crashed mid-line leaves an unterminated trailing line, which Open seals by writing a TornTailSealed
    ///     record before any further record, so an older reader still recovers the full acknowledged prefix and the next
    ///     live seq is contiguous. The existing file is inspected through the locking-compatible FolderSessionFiles.OpenShared,
    ///     which sees records appended after this open was created (FileShare.ReadWrite), matching FolderSessionManifest —
    ///     a non-sharing read would miss records a concurrent writer had already flushed. The writer itself holds
    ///     FileShare.Read, so a concurrent writer is still excluded.
    /// </summary>
    public static FolderSessionJournal Open(string path, FolderSessionJournalCodec? codec = null)
        => Open(path, codec, static (p, o) => new FileStream(p, o));

    /// <summary>Test seam: injects the stream factory the writable journal open uses so a test can observe the FileStreamOptions handed to it.</summary>
    internal static FolderSessionJournal Open(string path, FolderSessionJournalCodec? codec,
        Func<string, FileStreamOptions, FileStream> openStream)
    {
        codec ??= FolderSessionJournalCodec.Default;

        // This open takes no write lock: sealing the torn tail is an in-stream append from a
        // single writer — the generation's own startup path — and a concurrent reader's
        // Read goes through FolderSessionFiles.OpenShared (locking-compatible). Mutual
        // exclusion of writers is the manifest lock's job; two writers interleaving their
        // records on one journal would not be made safe by a second lock here, because
        // the records they would interleave are still produced under the first.
        var readResult = Read(path, codec);
        var options = new FileStreamOptions
        {
            Mode = FileMode.Append,
            Access = FileAccess.Write,
            Share = FileShare.Read,
            BufferSize = 0,
        };
        // On Unix a newly created journal is readable and writable only by its owner. The setting
        // applies only to creation, so an existing file keeps its mode.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        // The writer resumes at the last seq the read accepted, so the marker and later appends
        // continue from the highest intact record and lines dropped as torn are never counted.
        var journal = new FolderSessionJournal(openStream(path, options), codec, readResult.LastSeq);
        try
        {
            if (readResult.TornTail)
            {
                // Terminate the torn trailing line, then seal it with a TornTailSealed marker, flushed before any further record.
                var marker = journal.Stamp(new TornTailSealedJournalRecord());
                // The leading LF closes off the cut-off bytes as their own line, so the marker
                // starts on a fresh line. Read later sees that junk line followed by a
                // TornTailSealed record and files it as sealed rather than corrupt.
                journal.WriteDurably([LineFeed, .. journal.EncodeLine(marker)]);
                // This is only set after the marker has been flushed, so a failed seal leaves the
                // flag false and the catch disposes the journal.
                journal.SealedTornTail = true;
            }

            return journal;
        }
        catch
        {
            journal.Dispose();
            throw;
        }
    }

    /// <summary>
    ///     Appends a single record, stamping its Seq and At from the writer's tail state, and forces it to disk before
    ///     returning. Returns the assigned seq.
    /// </summary>
    public long Append(FolderSessionJournalRecord record)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var stamped = Stamp(record);
        WriteDurably(EncodeLine(stamped));
        return stamped.Seq;
    }

    /// <summary>
    ///     Stamps and appends several records with one write and one flush. Could a crash interleave a batch? Yes, at
    ///     any line boundary, which is exactly why every record is self-describing and carries its own Seq: recovery
    ///     replays the surviving prefix in seq order and a missing suffix is just lost change data that a rescan
    ///     alert covers (SPEC.md §5.4).
    /// </summary>
    public void AppendBatch(IReadOnlyList<FolderSessionJournalRecord> records)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (records.Count is 0)
            return;

        using var buffer = new MemoryStream();
        // Seqs are stamped into a local counter and _lastSeq is moved before the durable write, as
        // Append's Stamp does: a write that throws may already have put some lines on disk, so the
        // next append never reuses their seqs.
        var next = _lastSeq;
        foreach (var record in records)
        {
            // Each record gets its own UtcNow, so records in one batch can carry slightly
            // different At values even though they share one flush.
            var stamped = record with { Seq = ++next, At = DateTime.UtcNow };
            buffer.Write(EncodeLine(stamped));
        }

        // The whole batch goes out in a single write and flush. A crash can still cut it at any
        // line boundary, or mid-line, which the next Open seals.
        _lastSeq = next;
        WriteDurably(buffer.ToArray());
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _stream.Dispose();
    }

    /// <summary>Reads every decodable record of a journal file, tolerating a torn final line and skipping duplicate or regressed seq.</summary>
    public static FolderSessionJournalReadResult Read(string path, FolderSessionJournalCodec? codec = null)
    {
        codec ??= FolderSessionJournalCodec.Default;

        byte[] bytes;
        try
        {
            using var stream = FolderSessionFiles.OpenShared(path);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            bytes = buffer.ToArray();
        }
        // A missing file and a missing directory both mean "no journal on disk yet".
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return FolderSessionJournalReadResult.Empty;
        }

        // Split on raw LF bytes only — File.ReadLines treats CR, LF, and CRLF all as newlines, which would diverge from the
        // byte positions the torn-tail decision and the seq units use.
        var lines = new List<(int Offset, int Length)>();
        var start = 0;
        for (var index = 0; index < bytes.Length; index++)
        {
            if (bytes[index] != LineFeed)
                continue;
            lines.Add((start, index - start));
            start = index + 1;
        }

        // Any bytes after the last LF, even bytes that would decode, make up the crash-cut line.
        // They are held back from decoding and never add to the records.
        var tornTail = start < bytes.Length;
        if (tornTail)
            lines.Add((start, bytes.Length - start));

        var decodableCount = tornTail ? lines.Count - 1 : lines.Count;

        // Classify interior lines before the torn-tail's proof below, which reads the decoded values: a null Decode is
        // corruption (never a silent skip), and a decodable record whose seq does not exceed every prior accepted seq
        // is a duplicate or regression to discard.
        var decoded = new FolderSessionJournalRecord?[decodableCount];
        for (var index = 0; index < decodableCount; index++)
        {
            var (offset, length) = lines[index];
            decoded[index] = TryDecode(codec, System.Text.Encoding.UTF8.GetString(bytes, offset, length));
        }

        // Sealing appends a torn-tail marker after a dying write's partial bytes, so a bad line is provably
        // not crash-cut when a TornTailSealed marker follows it.
        bool[] sealed_ = new bool[decodableCount];
        // Starting at 1 because a marker on the first line has no line before it to seal.
        for (var index = 1; index < decodableCount; index++)
        {
            if (decoded[index] is not TornTailSealedJournalRecord)
                continue;
            // The line just before a marker is the one the seal closed, so it counts as sealed
            // whether or not it decodes.
            sealed_[index - 1] = true;
            // The walk goes back over earlier undecodable lines in a row, stopping at a line that
            // decodes or one an earlier marker already claimed. This lets several failed runs that
            // were each sealed all be absorbed.
            for (var bad = index - 2; bad >= 0 && decoded[bad] is null && !sealed_[bad]; bad--)
                sealed_[bad] = true;
        }

        // Physical crash-cut: an unterminated final line proves the writer died mid-line, whatever it holds
        // (STORAGE-FORMATS.md #2) — it does not follow a terminator, so the torn-marker proof above can never
        // reach it, and the holdback keeps it out of the replayable region. Only records that end in LF are
        // complete, replayable, and eligible to advance LastSeq; a missing suffix is lost change data the
        // SPEC.md §5.4 capture-path rescan alert covers, not a reason to fail the read.
        var replayableCount = decodableCount;
        // Undecodable lines at the end of the terminated region, with no marker after them, are
        // treated as part of the crash cut and trimmed from replay. For example, in good, bad, bad
        // (all ending in LF), only line 1 is replayed and tornTail becomes true.
        while (replayableCount > 0 && decoded[replayableCount - 1] is null && !sealed_[replayableCount - 1])
            replayableCount--;

        // A trimmed trailing run is reported as a torn tail, so the next Open writes a seal marker
        // after it even though the file ended on LF.
        tornTail |= replayableCount < decodableCount;

        var records = new List<FolderSessionJournalRecord>();
        var sealedTorn = new List<int>();
        var corrupt = new List<int>();
        long lastSeq = 0L;
        for (var index = 0; index < replayableCount; index++)
        {
            var lineNumber = index + 1;
            if (sealed_[index])
            {
                sealedTorn.Add(lineNumber);
                continue;
            }

            var record = decoded[index];
            if (record is null)
            {
                corrupt.Add(lineNumber);
                continue;
            }

            // A seq that does not rise above the last accepted one is recorded as corrupt and left
            // out, even though it decoded. This makes IsReplayable false. For example, seqs 1, 2,
            // 2, 3 give records 1, 2, 3 and mark line 3 corrupt.
            if (record.Seq <= lastSeq)
            {
                corrupt.Add(lineNumber);
                continue;
            }

            lastSeq = record.Seq;
            records.Add(record);
        }

        return new FolderSessionJournalReadResult(records, tornTail, sealedTorn, corrupt);
    }

    private static FolderSessionJournalRecord? TryDecode(FolderSessionJournalCodec codec, string line)
    {
        try
        {
            return codec.Decode(line);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }

    private FolderSessionJournalRecord Stamp(FolderSessionJournalRecord record)
        => record with { Seq = ++_lastSeq, At = DateTime.UtcNow };

    private byte[] EncodeLine(FolderSessionJournalRecord record)
    {
        var payload = System.Text.Encoding.UTF8.GetBytes(_codec.Encode(record));
        // The line is built in one array with the LF included, so payload and terminator go out in
        // the same write.
        var line = new byte[payload.Length + 1];
        payload.CopyTo(line.AsSpan());
        line[^1] = LineFeed;
        return line;
    }

    private void WriteDurably(byte[] bytes)
    {
        _stream.Write(bytes);
        _stream.Flush(flushToDisk: true);
    }
}
