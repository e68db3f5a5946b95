/*
 * Parses PTY output incrementally and turns terminal control sequences into signals, keeping
 * parser state in fields so a sequence split across reads is still recognised on the next Scan
 * call. In ground text only ESC and BEL matter. ESC ] starts an OSC whose numeric command decides
 * whether its payload is captured (9, 99, 777) or skipped. ESC P, X, ^ and _ start strings that
 * are skipped until ST. Captured bytes accumulate in a bounded buffer and, on BEL or ESC \, go to
 * a per-command reader that appends Bell, Progress or Notification signals to the caller's list.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Text;

namespace Zensavex.App.Services;

/// <summary>
/// Classifies terminal OSC notification and progress requests in a PTY byte stream.
/// Escape sequences are surfaced as signals and never added to visible terminal text.
/// </summary>
internal sealed class TerminalSignalScanner
{
    /// <summary>
    /// A payload longer than this is not truncated: the overflow flag makes Dispatch drop the whole
    /// sequence.
    /// </summary>
    internal const int MaxPayloadBytes = 8192;
    /// <summary>
    /// Maximum cleaned characters surfaced in a <see cref="TerminalSignal.Text"/>. Every downstream notification surface inherits this cap rather than
    /// re-deciding its own.
    /// </summary>
    internal const int MaxTextLength = 300;

    /// <summary>
    /// BEL is both a standalone bell in ground text and an OSC terminator.
    /// </summary>
    private const byte Bel = 0x07;
    private const byte Esc = 0x1B;
    /// <summary>
    /// CAN and SUB abort any sequence in progress, returning to Ground without dispatching.
    /// </summary>
    private const byte Can = 0x18;
    private const byte Sub = 0x1A;

    /// <summary>
    /// OSC bodies stop at BEL, ESC, CAN or SUB.
    /// </summary>
    private static readonly SearchValues<byte> OscStops = SearchValues.Create([Bel, Esc, Can, Sub]);
    /// <summary>
    /// Skipped strings leave BEL out, so a BEL inside a skipped string is neither a terminator nor
    /// a bell.
    /// </summary>
    private static readonly SearchValues<byte> StringStops = SearchValues.Create([Esc, Can, Sub]);

    private const int OscNotifyOrProgress = 9;
    private const int OscKittyNotify = 99;
    private const int OscRxvtExtension = 777;
    /// <summary>
    /// Digits past the fifth are still consumed but not accumulated, and the command is then
    /// skipped. For example, "]123456;" has six digits and goes to OscSkip.
    /// </summary>
    private const int MaxCommandDigits = 5;

    /// <summary>
    /// Persists between Scan calls, so a sequence may span any number of reads.
    /// </summary>
    private State _state;
    /// <summary>
    /// Records whether the ESC that led to StringEscape ended a captured OSC, so that ESC \
    /// dispatches only in that case.
    /// </summary>
    private bool _escapeEndsCapture;

    private int _command;
    private int _commandDigits;

    /// <summary>
    /// Grows lazily and is reused across sequences; only the first _payloadLength bytes are
    /// meaningful.
    /// </summary>
    private byte[] _payload = [];
    private int _payloadLength;
    private bool _payloadOverflow;

    /// <summary>
    /// OSC 99 parts accumulate across separate sequences until one arrives without d=0.
    /// </summary>
    private string? _kittyTitle;
    private string? _kittyBody;

    /// <summary>
    /// Consumes all of data and returns as soon as it is exhausted, in whatever state it reached;
    /// the next call resumes from that state.
    /// </summary>
    internal void Scan(ReadOnlySpan<byte> data, List<TerminalSignal> signals)
    {
        var index = 0;
        while (index < data.Length)
        {
            switch (_state)
            {
                case State.Ground:
                    {
                        // Visible text is skipped in bulk; nothing between control bytes is
                        // copied.
                        var found = data[index..].IndexOfAny(Esc, Bel);
                        if (found < 0)
                        {
                            return;
                        }

                        index += found;
                        if (data[index++] == Bel)
                        {
                            AddBell(signals);
                        }
                        else
                        {
                            _state = State.Escape;
                        }
                        break;
                    }

                case State.Escape:
                    switch (data[index++])
                    {
                        // ESC ESC stays in Escape, so the later ESC is the one that introduces the
                        // sequence.
                        case Esc:
                            break;
                        case (byte)']':
                            _state = State.OscCommand;
                            _command = 0;
                            _commandDigits = 0;
                            break;
                        // These introduce DCS, SOS, PM and APC strings, whose content is discarded
                        // up to ST.
                        case (byte)'P' or (byte)'X' or (byte)'^' or (byte)'_':
                            _state = State.StringSkip;
                            break;
                        // ESC BEL still counts as a bell.
                        case Bel:
                            AddBell(signals);
                            break;
                        // Any other byte ends the escape. The rest of a longer sequence, such as
                        // CSI parameters, is then read as ground text, where only ESC and BEL are
                        // acted on.
                        default:
                            _state = State.Ground;
                            break;
                    }
                    break;

                case State.OscCommand:
                    {
                        // The byte is consumed only as a digit or ';'. Any other byte, including
                        // BEL or ESC, is left for OscSkip to handle as a terminator, so "ESC ] 9
                        // BEL" ends without a dispatch.
                        var value = data[index];
                        if (value is >= (byte)'0' and <= (byte)'9')
                        {
                            index++;
                            if (++_commandDigits <= MaxCommandDigits)
                            {
                                _command = (_command * 10) + (value - (byte)'0');
                            }
                            break;
                        }

                        if (value == (byte)';')
                        {
                            index++;
                            // Capture needs one to five digits and a known command. For example,
                            // "]9;" captures, while "];" or "]52;" skip.
                            _state = _commandDigits is > 0 and <= MaxCommandDigits && IsRead(_command)
                                ? State.OscCapture
                                : State.OscSkip;
                            // A new sequence starts with an empty payload and a cleared overflow
                            // flag.
                            _payloadLength = 0;
                            _payloadOverflow = false;
                            break;
                        }

                        // A non-digit before ';', as in "]9x", makes the whole sequence skipped.
                        _state = State.OscSkip;
                        break;
                    }

                case State.OscCapture or State.OscSkip or State.StringSkip:
                    {
                        var chunk = data[index..];
                        var found = chunk.IndexOfAny(_state == State.StringSkip ? StringStops : OscStops);
                        if (_state == State.OscCapture)
                        {
                            // The chunk is appended before checking for a stop, so the tail of a
                            // read that ends mid-payload is kept.
                            Append(found < 0 ? chunk : chunk[..found]);
                        }

                        if (found < 0)
                        {
                            // No terminator yet; the sequence continues in the next call.
                            return;
                        }

                        index += found;
                        var terminator = data[index++];
                        if (terminator == Esc)
                        {
                            // ESC may begin ST (ESC \), so the decision is deferred to
                            // StringEscape.
                            _escapeEndsCapture = _state == State.OscCapture;
                            _state = State.StringEscape;
                            break;
                        }

                        // CAN, SUB, or BEL in a skip state returns to Ground without a signal.
                        if (terminator == Bel && _state == State.OscCapture)
                        {
                            Dispatch(signals);
                        }
                        _state = State.Ground;
                        break;
                    }

                case State.StringEscape:
                    // The loop condition guarantees data[index] exists here.
                    if (data[index] == (byte)'\\')
                    {
                        index++;
                        if (_escapeEndsCapture)
                        {
                            Dispatch(signals);
                        }
                        _state = State.Ground;
                    }
                    else
                    {
                        // Any byte other than '\' is not consumed and is reread as the start of a
                        // new escape; a captured payload is abandoned undispatched.
                        _state = State.Escape;
                    }
                    _escapeEndsCapture = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Only these commands are captured; every other OSC is skipped without buffering.
    /// </summary>
    private static bool IsRead(int command) =>
        command is OscNotifyOrProgress or OscKittyNotify or OscRxvtExtension;

    private static void AddBell(List<TerminalSignal> signals)
    {
        // BEL has no payload. Adjacent bare bells in one read are collapsed into one.
        if (signals.Count > 0 && signals[^1].Kind == TerminalSignalKind.Bell)
        {
            return;
        }
        // A bell carries no progress state, percent or text.
        signals.Add(new TerminalSignal(TerminalSignalKind.Bell, TerminalProgressState.Clear, null, null));
    }

    private void Append(ReadOnlySpan<byte> chunk)
    {
        // Once overflowed, later chunks of the same sequence are ignored until the next ';' resets
        // the flag.
        if (_payloadOverflow || chunk.IsEmpty)
        {
            return;
        }

        var required = _payloadLength + chunk.Length;
        if (required > MaxPayloadBytes)
        {
            _payloadOverflow = true;
            return;
        }

        if (_payload.Length < required)
        {
            // Capacity doubles from at least 256 and never exceeds MaxPayloadBytes. For example,
            // an empty buffer given 10 bytes becomes 256, and a later requirement of 300 gives
            // max(300, 512) = 512.
            Array.Resize(ref _payload,
                Math.Min(MaxPayloadBytes, Math.Max(required, Math.Max(256, _payload.Length * 2))));
        }
        chunk.CopyTo(_payload.AsSpan(_payloadLength));
        _payloadLength = required;
    }

    private void Dispatch(List<TerminalSignal> signals)
    {
        if (_payloadOverflow)
        {
            return;
        }

        var payload = _payload.AsSpan(0, _payloadLength);
        // Capture is gated by IsRead, so _command is always one of these three.
        switch (_command)
        {
            case OscNotifyOrProgress:
                ReadOsc9(payload, signals);
                break;
            case OscRxvtExtension:
                ReadOsc777(payload, signals);
                break;
            case OscKittyNotify:
                ReadOsc99(payload, signals);
                break;
        }
    }

    private static void ReadOsc9(ReadOnlySpan<byte> payload, List<TerminalSignal> signals)
    {
        var separator = 0;
        // A leading run of digits ended by ';' or by the end of the payload marks an OSC 9
        // subcommand rather than notification text.
        while (separator < payload.Length && payload[separator] is >= (byte)'0' and <= (byte)'9')
        {
            separator++;
        }

        if (separator > 0 && (separator == payload.Length || payload[separator] == (byte)';'))
        {
            // Only subcommand "4" (progress) yields a signal; other numeric subcommands such as
            // "12" produce nothing. payload[2..] skips the "4;".
            if (separator == 1 && payload[0] == (byte)'4' &&
                ParseProgress(separator == payload.Length ? [] : payload[2..]) is { } progress)
            {
                signals.Add(progress);
            }
            return;
        }

        // Plain text such as "Build done" becomes a notification; the text is null if cleaning
        // leaves nothing.
        signals.Add(new TerminalSignal(TerminalSignalKind.Notification,
            TerminalProgressState.Clear, null, CleanText(payload)));
    }

    /// <summary>
    /// Reads "state;percent". An empty state means 0, a single digit from 0 to 4 is taken as is,
    /// and anything else rejects the signal. For example, "5;10" gives null and "1;150" gives state
    /// 1 with percent 100.
    /// </summary>
    private static TerminalSignal? ParseProgress(ReadOnlySpan<byte> fields)
    {
        var separator = fields.IndexOf((byte)';');
        var state = separator < 0 ? fields : fields[..separator];
        var percent = separator < 0 ? [] : fields[(separator + 1)..];
        int value;
        if (state.IsEmpty)
        {
            value = 0;
        }
        else if (state.Length == 1 && state[0] is >= (byte)'0' and <= (byte)'4')
        {
            value = state[0] - (byte)'0';
        }
        else
        {
            return null;
        }

        int? parsedPercent = null;
        // A missing or malformed percent still yields the signal, with a null percent.
        if (!percent.IsEmpty && percent.Length <= 3 &&
            Utf8Parser.TryParse(percent, out int number, out var read) && read == percent.Length)
        {
            parsedPercent = Math.Clamp(number, 0, 100);
        }
        // The digit value is cast directly to the enum.
        return new TerminalSignal(TerminalSignalKind.Progress, (TerminalProgressState)value, parsedPercent, null);
    }

    private static void ReadOsc777(ReadOnlySpan<byte> payload, List<TerminalSignal> signals)
    {
        var separator = payload.IndexOf((byte)';');
        // The first field must be exactly "notify"; other OSC 777 extensions are ignored.
        if (!(separator < 0 ? payload : payload[..separator]).SequenceEqual("notify"u8))
        {
            return;
        }

        var fields = separator < 0 ? [] : payload[(separator + 1)..];
        var titleSeparator = fields.IndexOf((byte)';');
        var title = titleSeparator < 0 ? fields : fields[..titleSeparator];
        // The body keeps any further ';'. For example, "notify;Build;Done; 3 ok" gives the text
        // "Done; 3 ok". The title is used only when the body cleans to null.
        var body = titleSeparator < 0 ? [] : fields[(titleSeparator + 1)..];
        signals.Add(new TerminalSignal(TerminalSignalKind.Notification,
            TerminalProgressState.Clear, null, CleanText(body) ?? CleanText(title)));
    }

    private void ReadOsc99(ReadOnlySpan<byte> payload, List<TerminalSignal> signals)
    {
        // Metadata before the first ';' is a colon-separated list of single-letter key=value
        // options; without a ';' the sequence is dropped.
        var colon = payload.IndexOf((byte)';');
        if (colon < 0)
        {
            return;
        }

        var options = payload[..colon];
        var text = payload[(colon + 1)..];
        var complete = true;
        var isBody = false;
        var base64 = false;
        foreach (var range in options.Split((byte)':'))
        {
            var option = options[range];
            // Options whose '=' is not the second byte are ignored.
            if (option.IndexOf((byte)'=') != 1)
            {
                continue;
            }

            var value = option[2..];
            switch (option[0])
            {
                case (byte)'d':
                    complete = !value.SequenceEqual("0"u8);
                    break;
                case (byte)'e':
                    base64 = value.SequenceEqual("1"u8);
                    break;
                case (byte)'p' when value.SequenceEqual("body"u8):
                    isBody = true;
                    break;
                case (byte)'p' when !value.SequenceEqual("title"u8):
                    // A payload type other than title or body drops this sequence and leaves any
                    // stored parts untouched.
                    return;
            }
        }

        string? decoded;
        if (base64)
        {
            var buffer = new byte[Base64.GetMaxDecodedFromUtf8Length(text.Length)];
            // Undecodable base64 contributes no text, but the d option is still honoured.
            decoded = Base64.DecodeFromUtf8(text, buffer, out _, out var written) == OperationStatus.Done
                ? CleanText(buffer.AsSpan(0, written))
                : null;
        }
        else
        {
            decoded = CleanText(text);
        }

        if (decoded is not null)
        {
            if (isBody)
            {
                _kittyBody = AppendPart(_kittyBody, decoded);
            }
            else
            {
                _kittyTitle = AppendPart(_kittyTitle, decoded);
            }
        }

        // d=0 means more parts follow, as in "d=0;Hi" then "p=body;There", which yields "There".
        if (!complete)
        {
            return;
        }

        // The body wins over the title; both are cleared on completion even when neither holds
        // text.
        var message = _kittyBody ?? _kittyTitle;
        _kittyTitle = _kittyBody = null;
        if (message is not null)
        {
            signals.Add(new TerminalSignal(TerminalSignalKind.Notification,
                TerminalProgressState.Clear, null, message));
        }
    }

    private static string AppendPart(string? stored, string part)
    {
        // Chunked parts are joined in order and kept within MaxTextLength without splitting a
        // surrogate pair.
        var joined = stored + part;
        if (joined.Length <= MaxTextLength)
        {
            return joined;
        }
        // For example, 301 joined characters with a high surrogate at index 299 are cut to 299.
        return joined[..(char.IsHighSurrogate(joined[MaxTextLength - 1]) ? MaxTextLength - 1 : MaxTextLength)];
    }

    internal static string? CleanText(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
        {
            return null;
        }

        var decoded = Encoding.UTF8.GetString(bytes);
        var text = new StringBuilder(Math.Min(decoded.Length, MaxTextLength));
        var pendingSpace = false;
        for (var index = 0; index < decoded.Length && text.Length < MaxTextLength; index++)
        {
            var character = decoded[index];
            // Whitespace is tested before control characters, so a tab or newline becomes a
            // separating space rather than vanishing.
            if (char.IsWhiteSpace(character))
            {
                // Whitespace before any kept character never produces a space.
                pendingSpace = text.Length > 0;
                continue;
            }
            if (char.IsControl(character))
            {
                continue;
            }

            if (pendingSpace)
            {
                text.Append(' ');
                pendingSpace = false;
                // A space can fill the last slot; TrimEnd removes it afterwards.
                if (text.Length >= MaxTextLength)
                {
                    break;
                }
            }

            if (char.IsHighSurrogate(character))
            {
                // A lone high surrogate, or a pair that would not fit, ends the text there, so
                // half a pair is never emitted.
                if (index + 1 >= decoded.Length || !char.IsLowSurrogate(decoded[index + 1]) || text.Length + 2 > MaxTextLength)
                {
                    break;
                }
                text.Append(character).Append(decoded[++index]);
            }
            else
            {
                text.Append(character);
            }
        }

        var cleaned = text.ToString().TrimEnd();
        return cleaned.Length == 0 ? null : cleaned;
    }

    private enum State : byte
    {
        Ground,
        Escape,
        OscCommand,
        OscCapture,
        OscSkip,
        StringSkip,
        StringEscape,
    }
}
