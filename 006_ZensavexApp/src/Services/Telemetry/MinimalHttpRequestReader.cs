using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Zensavex.App.Services.Telemetry;

/// <summary>
/// Reads one HTTP/1.1 request head (+ its body) from a network stream for the
/// telemetry collector (method/path routing, headers, gzip Content-Encoding).
/// </summary>
/// <remarks>
/// <para>
/// The optional head timeout covers only the request line and header block;
/// the body is read under the caller's token alone. Every terminator is
/// classified: <see cref="HttpReadOutcome.Ok"/> (body read or drained whole),
/// <see cref="HttpReadOutcome.Silent"/> (EOF before a complete head),
/// <see cref="HttpReadOutcome.Malformed"/> / <see cref="HttpReadOutcome.TooLarge"/>
/// on bad or oversized framing, or <see cref="HttpReadOutcome.Abandon"/> on a
/// stalled or broken stream.
/// </para>
/// <para>
/// Body framing follows <c>Content-Length</c> or <c>Transfer-Encoding: chunked</c>
/// (trailers read and discarded); when both headers are present the chunked
/// framing wins. A body the caller vetoes via <c>acceptBody</c> is drained to
/// its declared end rather than kept.
/// </para>
/// <para>
/// Limits: <see cref="MaxBodyBytes"/> 16 MB body cap; 16 KB head budget;
/// <see cref="MaxDrainFactor"/>× the body cap as the absolute bound on what
/// gets drained. Only gzip is inflated.
/// </para>
/// </remarks>
internal static class MinimalHttpRequestReader
{
    internal const int MaxHeadBytes = 16 * 1024;
    internal static int MaxBodyBytes = 16 * 1024 * 1024;
    /// <summary>Multiplier on <see cref="MaxBodyBytes"/> for the total bytes drained.</summary>
    internal const int MaxDrainFactor = 4;

    public static async Task<HttpReadResult> ReadAsync(Stream stream, CancellationToken ct,
        Func<HttpRequestHead, bool>? acceptBody = null, TimeSpan? headTimeout = null)
    {
        var reader = new ByteReader(stream);
        try
        {
            // the head timeout applies to the head phase only
            HttpRequestHead? head;
            // The linked source is disposed once the head is in, so its timer cannot cancel body
            // reads. A head timeout surfaces as OperationCanceledException, which the catch below
            // does not handle, so it reaches the caller.
            using (var headCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                if (headTimeout is { } limit)
                    headCts.CancelAfter(limit);
                head = await ReadHeadAsync(reader, headCts.Token);
            }
            // Eof separates a peer that closed before sending a full head from a head that was
            // over budget or malformed while the stream was still open.
            if (head is null)
                return new(reader.Eof ? HttpReadOutcome.Silent : HttpReadOutcome.Abandon, null, null, false);

            // The veto is taken before 100 Continue is sent, so a vetoed client still gets the
            // go-ahead, and its body is then drained.
            var wanted = acceptBody?.Invoke(head) ?? true;
            // answer an interim-response expectation before any body is read,
            // so a client withholding its body does not wait forever
            if (string.Equals(head.Header("expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var goAhead = Encoding.Latin1.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                await stream.WriteAsync(goAhead, ct);
                await stream.FlushAsync(ct);
            }

            byte[] body;
            var transferEncoding = head.Header("transfer-encoding");
            // when both Content-Length and Transfer-Encoding are present,
            // the chunked framing wins
            if (transferEncoding is not null)
            {
                // Only a coding list whose last entry is chunked is accepted, e.g. "gzip,
                // chunked". Any other Transfer-Encoding value is Malformed, since the body end
                // cannot be found.
                if (!transferEncoding.Trim().EndsWith("chunked", StringComparison.OrdinalIgnoreCase))
                    return new(HttpReadOutcome.Malformed, head, null, false);
                var (outcome, chunked) = await ReadChunkedAsync(reader, wanted, ct);
                if (outcome != HttpReadOutcome.Ok)
                    return new(outcome, head, null, false);
                if (!wanted)
                    return new(HttpReadOutcome.Ok, head, null, true); // consumed whole: the stream stays framed
                body = chunked;
            }
            else if (head.Header("content-length") is { } contentLengthText)
            {
                // NumberStyles.None rejects signs, so a length is never negative. Repeated
                // Content-Length fields were joined as "5, 5" and fail to parse here, which makes
                // them Malformed.
                if (!long.TryParse(contentLengthText.Trim(), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var length))
                {
                    return new(HttpReadOutcome.Malformed, head, null, false);
                }
                if (length > MaxBodyBytes || !wanted)
                {
                    // an over-cap or vetoed body is drained to its declared end;
                    // only a length past the drain cap abandons
                    if (length > MaxBodyBytes * (long)MaxDrainFactor)
                        return new(HttpReadOutcome.Abandon, head, null, false);
                    if (!await reader.DiscardAsync(length, ct))
                        return new(HttpReadOutcome.Abandon, head, null, false);
                    // Draining first keeps the stream positioned past the body even when the
                    // result is TooLarge.
                    return length > MaxBodyBytes
                        ? new(HttpReadOutcome.TooLarge, head, null, false)
                        : new(HttpReadOutcome.Ok, head, null, true); // consumed whole: the stream stays framed
                }

                using var buffer = new MemoryStream();
                if (!await reader.CopyAsync(buffer, length, ct))
                    return new(HttpReadOutcome.Abandon, head, null, false);
                body = buffer.ToArray();
            }
            else
            {
                // With neither Content-Length nor Transfer-Encoding there are no body bytes to
                // read.
                if (!wanted)
                    return new(HttpReadOutcome.Ok, head, null, true); // no framing at all → zero body bytes: consumed whole
                body = [];
            }

            // Inflation runs after framing, so the cap applies twice: once to the compressed bytes
            // on the wire and once to the inflated output.
            if (string.Equals(head.Header("content-encoding")?.Trim(), "gzip", StringComparison.OrdinalIgnoreCase))
            {
                var (outcome, inflated) = await InflateAsync(body, ct);
                if (outcome != HttpReadOutcome.Ok)
                    return new(outcome, head, null, false);
                body = inflated;
            }

            return new(HttpReadOutcome.Ok, head, body, false);
        }
        catch (IOException)
        {
            // the stream errored: abandon classification rather than blow the loop
            return new(HttpReadOutcome.Abandon, null, null, false);
        }
    }

    /// <summary>
    /// The request line and the header block up to its blank line: CRLF or
    /// bare LF terminators (lenient), case-insensitive storage, repeated
    /// fields joined with ", ". Null on EOF mid-head, an over-budget head,
    /// a malformed request line or a header line without a name.
    /// </summary>
    private static async Task<HttpRequestHead?> ReadHeadAsync(ByteReader reader, CancellationToken ct)
    {
        var budget = MaxHeadBytes; // received bytes, header names and CRLFs included — not declared sizes
        var requestLine = await reader.ReadLineAsync(budget, ct);
        // blank lines some clients send before the request line are skipped
        while (requestLine is { Length: 0 })
            requestLine = await reader.ReadLineAsync(budget, ct);
        if (requestLine is null)
            return null;
        // Two terminator bytes are charged even for a bare LF line, so the budget may be
        // overcounted by one byte per line but never undercounted.
        budget -= requestLine.Length + 2;

        // Split(' ') yields empty parts for doubled spaces, so such a request line fails the
        // three-part check.
        var parts = requestLine.Split(' ');
        if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal) || parts[0].Length == 0)
            return null;

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            if (budget <= 0)
                return null;
            var line = await reader.ReadLineAsync(budget, ct);
            if (line is null)
                return null; // EOF before the blank line
            // Latin-1 maps each byte to one char, so Length equals the bytes received.
            budget -= line.Length + 2;

            if (line.Length == 0)
                break;

            var colon = line.IndexOf(':');
            // A colon at index 0 means an empty field name.
            if (colon <= 0)
                return null; // no colon, or an empty field name

            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // Names match case-insensitively, so "Accept" and "accept" are joined into one value.
            headers[name] = headers.TryGetValue(name, out var previous) ? previous + ", " + value : value;
        }

        return new(parts[0], parts[1], headers);
    }

    /// <summary>
    /// Chunked framing: size line [extension after ';' ignored] → chunk
    /// data → CRLF, terminated by a zero-size chunk and an optional trailer
    /// section. Past the body cap the remaining chunks are discarded as they
    /// arrive and the result is <see cref="HttpReadOutcome.TooLarge"/>; a
    /// chunk that would push the total past <see cref="MaxDrainFactor"/>×
    /// the body cap abandons the read.
    /// </summary>
    private static async Task<(HttpReadOutcome Outcome, byte[] Body)> ReadChunkedAsync(ByteReader reader, bool keep, CancellationToken ct)
    {
        using var body = new MemoryStream();
        long total = 0;
        var overflow = false;
        while (true)
        {
            var sizeLine = await reader.ReadLineAsync(1024, ct);
            if (sizeLine is null)
                return (reader.Eof ? HttpReadOutcome.Silent : HttpReadOutcome.Abandon, []);

            var extension = sizeLine.IndexOf(';');
            // AllowHexSpecifier reads bare hex with no 0x prefix, e.g. "1A" is 26. Sixteen F
            // digits parse as -1 into a long, which the sign check rejects.
            if (!long.TryParse((extension < 0 ? sizeLine : sizeLine[..extension]).Trim(),
                    NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var chunkLength)
                || chunkLength < 0)
            {
                return (HttpReadOutcome.Malformed, []);
            }

            if (chunkLength == 0)
            {
                string? trailer;
                do
                {
                    trailer = await reader.ReadLineAsync(MaxHeadBytes, ct);
                    if (trailer is null)
                        return (HttpReadOutcome.Abandon, []);
                } while (trailer.Length > 0);

                return overflow
                    ? (HttpReadOutcome.TooLarge, [])
                    : (HttpReadOutcome.Ok, body.ToArray());
            }

            // a chunk that would exceed the absolute drain bound abandons the read
            if (chunkLength > MaxBodyBytes * (long)MaxDrainFactor - total)
                return (HttpReadOutcome.Abandon, []);
            total += chunkLength;
            if (total > MaxBodyBytes)
            {
                overflow = true;
                // Once past the cap the kept bytes are released. Every later chunk is discarded,
                // so memory stays near the cap.
                body.SetLength(0);
            }
            // The conditional operator binds looser than &&, so (!overflow && keep) picks between
            // copying and discarding.
            if (!overflow && keep
                ? !await reader.CopyAsync(body, chunkLength, ct)
                : !await reader.DiscardAsync(chunkLength, ct)) // past the cap, or vetoed: still consume, counting nothing
            {
                return (HttpReadOutcome.Abandon, []);
            }

            // the CRLF closing the chunk data belongs to the framing, not the next request
            var dataCrlf = await reader.ReadLineAsync(2, ct);
            // With a limit of 2, only CR then LF yields an empty line. Stray data before the CRLF
            // gives a non-empty line or null, and either is Malformed, including EOF at this
            // point.
            if (dataCrlf is not { Length: 0 })
                return (HttpReadOutcome.Malformed, []);
        }
    }

    /// <summary>
    /// gzip via System.IO.Compression.GZipStream. Output is bounded at
    /// <see cref="MaxBodyBytes"/>; invalid compressed data is
    /// <see cref="HttpReadOutcome.Malformed"/>.
    /// </summary>
    private static async Task<(HttpReadOutcome Outcome, byte[] Body)> InflateAsync(byte[] compressed, CancellationToken ct)
    {
        try
        {
            using var input = new MemoryStream(compressed);
            await using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            int count;
            while ((count = await gzip.ReadAsync(buffer, ct)) > 0)
            {
                // The size is checked before writing, so the output never exceeds MaxBodyBytes.
                // Inflation stops at the first read that would cross it.
                if (output.Length + count > MaxBodyBytes)
                    return (HttpReadOutcome.TooLarge, []);
                output.Write(buffer, 0, count);
            }
            return (HttpReadOutcome.Ok, output.ToArray());
        }
        catch (InvalidDataException)
        {
            return (HttpReadOutcome.Malformed, []);
        }
    }

    /// <summary>
    /// A buffered byte-line reader over the raw stream — the request head is
    /// ASCII, bodies are binary, so this never line-decodes a body.
    /// </summary>
    private sealed class ByteReader(Stream stream)
    {
        private readonly byte[] _buffer = new byte[8192];
        private int _pos;
        private int _len;

        public bool Eof { get; private set; }

        /// <summary>False only at EOF; true when at least one byte is buffered.</summary>
        private async Task<bool> FillAsync(CancellationToken ct)
        {
            // The buffer is refilled only when fully consumed. Leftover bytes belong to whatever
            // is read next, such as the next request on the connection.
            if (_pos < _len)
                return true;
            _pos = 0;
            _len = await stream.ReadAsync(_buffer, ct);
            if (_len == 0)
                Eof = true;
            return _len > 0;
        }

        /// <summary>
        /// One Latin-1 line without its CRLF; null at EOF before the
        /// terminator, or past <paramref name="max"/> bytes (no terminator
        /// inside the limit — malformed, not merely truncated).
        /// </summary>
        public async Task<string?> ReadLineAsync(int max, CancellationToken ct)
        {
            var line = new List<byte>();
            // The CR counts toward max until it is stripped at the LF, so max must allow for it.
            while (line.Count <= max)
            {
                if (!await FillAsync(ct))
                    return null;

                var value = _buffer[_pos++];
                if (value == '\n')
                {
                    // Only one trailing CR is stripped. A CR elsewhere in the line is kept as a
                    // character.
                    if (line.Count > 0 && line[^1] == '\r')
                        line.RemoveAt(line.Count - 1);
                    return Encoding.Latin1.GetString(line.ToArray());
                }
                line.Add(value);
            }
            return null; // past max with no terminator
        }

        /// <returns>
        /// True when <paramref name="count"/> bytes passed to
        /// <paramref name="destination"/>; false at EOF mid-run.
        /// </returns>
        public async Task<bool> CopyAsync(Stream destination, long count, CancellationToken ct)
        {
            while (count > 0)
            {
                if (!await FillAsync(ct))
                    return false;

                // The cast is safe because the run never exceeds the bytes left in the 8192-byte
                // buffer.
                var run = (int)Math.Min(count, _len - _pos);
                destination.Write(_buffer, _pos, run);
                _pos += run;
                count -= run;
            }
            return true;
        }

        /// <returns>
        /// True when <paramref name="count"/> bytes were consumed and
        /// discarded; false at EOF mid-run.
        /// </returns>
        public async Task<bool> DiscardAsync(long count, CancellationToken ct)
        {
            while (count > 0)
            {
                if (!await FillAsync(ct))
                    return false;

                var run = (int)Math.Min(count, _len - _pos);
                _pos += run;
                count -= run;
            }
            return true;
        }
    }
}
