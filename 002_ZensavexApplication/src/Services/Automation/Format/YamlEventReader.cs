/*
 * Turns YAML text into a frozen mapping tree and a sorted list of diagnostics. After a leading BOM
 * is stripped and the size is checked, a text scan reports problems and supplies the text the
 * YamlDotNet parser actually reads. A wrapping scanner records comments and dash offsets and
 * limits flow nesting while the parser collects events. TreeBuilder then rebuilds a draft tree
 * from those events and appends its own diagnostics to the same list. Comments are attached and
 * the draft is frozen only when that list is still empty. Every parser position is mapped back to
 * a source offset through parserText.ToSource.
 */
using System.IO;
using System.Collections.Immutable;

using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Reads YAML text into a document tree: scans the text for problems, parses its events and rebuilds
/// the tree, reporting every problem as a diagnostic at its source offset.
/// </summary>
public static class YamlEventReader
{
    /// <summary>
    /// Counted in UTF-16 characters of the BOM-stripped text, so the "1 MB" in the message means
    /// 1,048,576 characters.
    /// </summary>
    public const int MaxLength = 1024 * 1024;
    /// <summary>
    /// Bounds both flow bracket nesting in the scanner wrapper and collection nesting in
    /// TreeBuilder.CheckDepth.
    /// </summary>
    public const int MaxDepth = 100;

    private const char Bom = '\uFEFF';

    private const string UnreadableText =
        "This text cannot be read as YAML; check the brackets and quotes around here.";
    private const string MissingKey = "A key is missing before ':'.";
    private const string LostColon = "A value that starts with ':' loses that ':' after a quoted key or item.";
    /// <summary>
    /// The message interpolates an int, so it cannot be a const string.
    /// </summary>
    private static readonly string TooDeep = $"The document is nested more than {MaxDepth} levels deep.";

    public static YamlReadResult Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The BOM is removed before the line map is built, so all offsets, line numbers and the
        // returned text refer to the stripped text.
        if (text.Length > 0 && text[0] == Bom)
        {
            text = text.Substring(1);
        }

        var lines = new YamlLineMap(text);
        // Oversized input skips scanning and parsing and yields one zero-length error at offset 0,
        // with no document.
        if (text.Length > MaxLength)
        {
            var tooLarge = YamlDiagnostic.Error(
                lines, "yaml.too-large", $"The file is larger than the {MaxLength / (1024 * 1024)} MB limit.", 0, 0);
            return new YamlReadResult(null, [tooLarge], lines, text);
        }

        // The parser reads parserText.Text rather than text, so every mark it reports must be
        // mapped back with ToSource before it is used as a source offset.
        var (textProblems, parserText) = YamlTextScan.Check(text, lines);
        // Passing false keeps comment tokens in the stream so the wrapper can record them.
        var scanner = new CommentRecordingScanner(new Scanner(new StringReader(parserText.Text), false), parserText);
        var events = new List<ParsingEvent>();

        YamlDocument? document = null;
        // Only the first parser failure is reported; events collected before it are not used.
        var error = Parse(text, lines, scanner, events, parserText);
        if (error is not null)
        {
            // A syntax error already explained by a scan problem is dropped rather than reported
            // twice.
            if (!FollowsFromTextProblem(error, textProblems))
            {
                textProblems.Add(error);
            }
        }
        else
        {
            // The builder adds its diagnostics straight into textProblems and dequeues the dash
            // offsets the scanner recorded during parsing.
            var builder = new TreeBuilder(text, parserText, lines, events, scanner.BlockEntries, textProblems);
            var draft = builder.Build();
            // Any diagnostic at all, from the scan or the builder, keeps the tree from being
            // frozen.
            if (draft is not null && textProblems.Count == 0)
            {
                YamlCommentAttacher.Attach(
                    text, lines, draft, builder.BlockEntries, builder.OuterFlows, scanner.Comments);
                document = new YamlDocument((YamlMapping)draft.Freeze());
            }
        }

        // OrderBy is stable, so diagnostics at the same offset keep the order in which they were
        // added.
        var diagnostics = textProblems.OrderBy(d => d.Offset).ToImmutableArray();
        return new YamlReadResult(
            diagnostics.Any(d => d.Severity == YamlDiagnosticSeverity.Error) ? null : document, diagnostics,
            lines, text);
    }

    /// <summary>
    /// Parses the token stream into events and turns the first parser error into a diagnostic.
    /// </summary>
    private static YamlDiagnostic? Parse(
        string text, YamlLineMap lines, CommentRecordingScanner scanner, List<ParsingEvent> events,
        YamlParserText parserText)
    {
        // The parser pulls its tokens through the wrapper, so comment recording, dash queuing and
        // the flow depth limit all happen during this loop.
        var parser = new Parser(scanner);
        try
        {
            while (parser.MoveNext())
            {
                events.Add(parser.Current);
            }
            return null;
        }
        catch (NestedTooDeepException)
        {
            // The depth limit carries no span, so it points at the last non-comment token with
            // zero length.
            return YamlDiagnostic.Error(lines, "yaml.syntax", TooDeep, scanner.LastTokenIndex, 0);
        }
        catch (YamlException error)
        {
            // Error marks index parserText.Text and are mapped back to the source here.
            var start = parserText.ToSource(error.Start.Index);
            var end = parserText.ToSource(error.End.Index);
            var message = YamlQuoteHint.Applies(text, lines, start)
                ? error.Message + " Put the value in quotes."
                : error.Message;
            // Math.Max keeps the length at zero or above if the mapped end falls before the start.
            return YamlDiagnostic.Error(lines, "yaml.syntax", message, start, Math.Max(0, end - start));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any other exception, except running out of memory, is reduced to the generic message
            // at the last token read.
            return YamlDiagnostic.Error(lines, "yaml.syntax", UnreadableText, scanner.LastTokenIndex, 0);
        }
    }

    /// <summary>
    /// A syntax error that a problem found by the text scan already explains is not reported again.
    /// </summary>
    private static bool FollowsFromTextProblem(YamlDiagnostic syntaxError, List<YamlDiagnostic> textProblems)
    {
        if (textProblems.Count == 0)
        {
            return false;
        }
        // A tab-related parser message is dropped whenever the scan found tab indentation,
        // wherever it occurs.
        if (textProblems.Any(d => d.Code == "yaml.tab-indentation")
            && syntaxError.Message.Contains("tab", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Otherwise the error is dropped when it lies at or after the earliest scan problem; with
        // problems at 40 and 90, a syntax error at 55 is dropped and one at 30 is kept.
        return syntaxError.Offset >= textProblems.Min(d => d.Offset);
    }

    /// <summary>
    /// Thrown from the scanner wrapper to abort parsing; Parse turns it into the depth diagnostic.
    /// </summary>
    private sealed class NestedTooDeepException : Exception;
    /// <summary>
    /// Thrown inside TreeBuilder with a source offset; Build catches it and reports a syntax error
    /// there.
    /// </summary>
    private sealed class MalformedEventsException(int offset, string message) : Exception(message)
    {
        public int Offset { get; } = offset;
    }

    /// <summary>
    /// Wraps the scanner to record its comment tokens and to watch flow nesting, so deeply nested input is
    /// refused before it reaches the parser's recursion. It also queues the offset of each '-' token, which
    /// the tree builder uses as the start of block sequence entries.
    /// </summary>
    private sealed class CommentRecordingScanner(Scanner inner, YamlParserText parserText) : IScanner
    {
        /// <summary>
        /// Rises on each '[' or '{' token and falls on each matching close.
        /// </summary>
        private int _flowDepth;

        /// <summary>
        /// Comment spans in source offsets, in the order the scanner met them.
        /// </summary>
        public List<YamlRawComment> Comments { get; } = [];
        /// <summary>
        /// Source offsets of '-' tokens in the order they are consumed, which is document order;
        /// ParseSequence dequeues them in that same order.
        /// </summary>
        public Queue<int> BlockEntries { get; } = new();
        /// <summary>
        /// Source offset of the most recent non-comment token, used for diagnostics that have no
        /// span of their own.
        /// </summary>
        public int LastTokenIndex { get; private set; }

        public Mark CurrentPosition => inner.CurrentPosition;
        public YamlDotNet.Core.Tokens.Token? Current => inner.Current;

        public bool MoveNext()
        {
            // The current token is consumed through this wrapper's ConsumeCurrent, so a '-' the
            // parser moves past is still queued.
            if (inner.Current is not null)
            {
                ConsumeCurrent();
            }
            return MoveNextWithoutConsuming();
        }

        public bool MoveNextWithoutConsuming()
        {
            // Comment tokens are recorded and consumed here, so the parser never sees them.
            while (inner.MoveNextWithoutConsuming())
            {
                if (inner.Current is YamlDotNet.Core.Tokens.Comment comment)
                {
                    Comments.Add(new YamlRawComment(
                        parserText.ToSource(comment.Start.Index), parserText.ToSource(comment.End.Index)));
                    inner.ConsumeCurrent();
                    continue;
                }
                LastTokenIndex = parserText.ToSource(inner.Current!.Start.Index);
                if (inner.Current is YamlDotNet.Core.Tokens.FlowSequenceStart or YamlDotNet.Core.Tokens.FlowMappingStart)
                {
                    // Pre-increment: 100 nested brackets pass, and the 101st open bracket throws.
                    if (++_flowDepth > MaxDepth)
                    {
                        throw new NestedTooDeepException();
                    }
                }
                if (inner.Current is YamlDotNet.Core.Tokens.FlowSequenceEnd or YamlDotNet.Core.Tokens.FlowMappingEnd)
                {
                    _flowDepth--;
                }
                return true;
            }
            return false;
        }

        public void ConsumeCurrent()
        {
            // The dash offset is taken before the inner scanner drops the token.
            if (inner.Current is YamlDotNet.Core.Tokens.BlockEntry entry)
            {
                BlockEntries.Enqueue(parserText.ToSource(entry.Start.Index));
            }
            inner.ConsumeCurrent();
        }
    }

    /// <summary>
    /// Rebuilds the document tree from the parser's events and reports what is not supported: directives,
    /// anchors, aliases, tags, merge keys, non-scalar and repeated keys, more than one document and a root
    /// that is not a mapping.
    /// </summary>
    private sealed class TreeBuilder(
        string text, YamlParserText parserText, YamlLineMap lines, List<ParsingEvent> events,
        Queue<int> dashes, List<YamlDiagnostic> diagnostics)
    {
        /// <summary>
        /// Index into events; index 0 holds the StreamStart event, so reading begins at 1.
        /// </summary>
        private int _position;
        /// <summary>
        /// Flow nesting depth while building; when it returns to 0 in Close, the collection just
        /// closed is an outermost flow.
        /// </summary>
        private int _flowDepth;

        /// <summary>
        /// Block entries with their first line and column, added in the order they were located.
        /// </summary>
        public List<YamlDraftEntry> BlockEntries { get; } = [];
        /// <summary>
        /// Source spans of flow collections that are not nested in another flow collection.
        /// </summary>
        public List<(int Start, int End)> OuterFlows { get; } = [];

        /// <summary>
        /// Returns null after adding a diagnostic when the events cannot be turned into a root
        /// mapping.
        /// </summary>
        public YamlDraftCollection? Build()
        {
            try
            {
                return BuildDocument();
            }
            catch (MalformedEventsException error)
            {
                Error("yaml.syntax", error.Message, error.Offset, 0);
                return null;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Points at the start of the last event read, or at offset 0 if no event has been
                // read.
                var offset = _position > 0 && _position <= events.Count ? Offset(events[_position - 1].Start) : 0;
                Error("yaml.syntax", UnreadableText, offset, 0);
                return null;
            }
        }

        private YamlDraftCollection? BuildDocument()
        {
            _position = 1;
            // An event other than DocumentStart right after StreamStart means the stream holds no
            // document.
            if (Peek() is not DocumentStart document)
            {
                Error("yaml.root-not-mapping", "The file is empty: it must hold a mapping of keys and values.", 0, 0);
                return null;
            }
            _position++;
            CheckDirectives(document);
            // Depth is checked over all remaining events before ParseNode starts its recursion.
            if (!CheckDepth())
            {
                return null;
            }

            // Kept so an empty scalar root can get the empty-document message.
            var rootEvent = Peek();
            var root = ParseNode(null);
            if (Next() is not DocumentEnd)
            {
                throw new MalformedEventsException(root.End, UnreadableText);
            }
            // Only reported; the first document is still returned. An explicit '---' is
            // highlighted as three characters on its line, an implicit start with zero length.
            if (Peek() is DocumentStart second)
            {
                Error("yaml.multiple-documents",
                      "A workflow file holds one document; remove the second '---' and what follows it.",
                      second.IsImplicit ? Offset(second.Start) : DashesAtOrAfter(Offset(second.Start)),
                      second.IsImplicit ? 0 : 3);
            }
            // Example: a file holding only "---" parses to an empty plain scalar root and gets the
            // empty-document message.
            if (root is not YamlDraftCollection { IsMapping: true } mapping)
            {
                var message = rootEvent is Scalar { Value.Length: 0 }
                    ? "The document is empty: it must hold a mapping of keys and values."
                    : "The top level must be a mapping of keys and values (key: value), not a list or a single value.";
                Error("yaml.root-not-mapping", message, root.Start, Math.Max(0, root.End - root.Start));
                return null;
            }
            return mapping;
        }

        private void CheckDirectives(DocumentStart document)
        {
            if (document.IsImplicit)
            {
                return;
            }
            var flagged = false;
            // Scans every line from 1 up to the line where the document's start marker ends,
            // flagging each line that begins with '%' across its full width.
            for (int line = lines.GetLine(Offset(document.End)), l = 1; l <= line; l++)
            {
                var start = lines.GetLineStart(l);
                if (start < text.Length && text[start] == '%')
                {
                    var end = lines.GetLineEnd(l);
                    Error("yaml.directive", "Directives (%YAML, %TAG) are not supported; remove this line.", start, end - start);
                    flagged = true;
                }
            }
            // If no '%' line was found but the parser still reports a version or a tag handle
            // other than "!" and "!!", one zero-length error goes at the document start.
            if (!flagged && (document.Version is not null || (document.Tags?.Any(t => t.Handle is not ("!" or "!!")) ?? false)))
            {
                Error("yaml.directive", "Directives (%YAML, %TAG) are not supported; remove them.", Offset(document.Start), 0);
            }
        }

        /// <summary>
        /// Finds the first line at or after the offset that starts with '---'.
        /// </summary>
        private int DashesAtOrAfter(int offset)
        {
            // The line holding the offset counts only if the offset sits exactly at its start;
            // with no match the offset itself is returned.
            for (var line = lines.GetLine(offset); line <= lines.LineCount; line++)
            {
                var start = lines.GetLineStart(line);
                // CompareOrdinal is non-zero when fewer than three characters remain, so a short
                // last line never matches.
                if (start >= offset && string.CompareOrdinal(text, start, "---", 0, 3) == 0)
                {
                    return start;
                }
            }
            return offset;
        }

        private bool CheckDepth()
        {
            // Counts both block and flow collections; the first start event that goes past
            // MaxDepth is reported, and building stops.
            var depth = 0;
            for (int i = _position; i < events.Count; i++)
            {
                if (events[i] is MappingStart or SequenceStart)
                {
                    if (++depth > MaxDepth)
                    {
                        Error("yaml.syntax", TooDeep, Offset(events[i].Start), 0);
                        return false;
                    }
                }
                else if (events[i] is MappingEnd or SequenceEnd)
                {
                    depth--;
                }
            }
            return true;
        }

        /// <summary>
        /// owner is the entry whose value this node becomes; keys are parsed with null.
        /// </summary>
        private YamlDraftNode ParseNode(YamlDraftEntry? owner)
        {
            var ev = Next();
            switch (ev)
            {
                case Scalar scalar:
                    CheckProperties(scalar);
                    return MakeScalar(scalar);
                case AnchorAlias alias:
                    Error("yaml.alias", "Aliases (*name) are not supported. If '*' is part of the value, put the value in quotes.",
                          Offset(alias.Start), Offset(alias.End) - Offset(alias.Start));
                    // An alias becomes an empty plain scalar over its span so building can go on
                    // after the error.
                    return new YamlDraftScalar("", YamlScalarStyle.Plain) { Start = Offset(alias.Start), End = Offset(alias.End) };
                case MappingStart mapping:
                    CheckProperties(mapping);
                    return ParseMapping(mapping, owner);
                case SequenceStart sequence:
                    CheckProperties(sequence);
                    return ParseSequence(sequence, owner);
                default:
                    // An end event or any other event where a node is expected means the event
                    // stream is not usable.
                    throw new MalformedEventsException(Offset(ev.Start), UnreadableText);
            }
        }

        private YamlDraftScalar MakeScalar(Scalar scalar)
        {
            var style = scalar.Style switch
            {
                ScalarStyle.SingleQuoted => YamlScalarStyle.SingleQuoted,
                ScalarStyle.DoubleQuoted => YamlScalarStyle.DoubleQuoted,
                ScalarStyle.Literal => YamlScalarStyle.Literal,
                ScalarStyle.Folded => YamlScalarStyle.Folded,
                _ => YamlScalarStyle.Plain
            };
            var start = Offset(scalar.Start);
            // Math.Max keeps the span from running backwards if the mapped end lies before the
            // start.
            var end = Math.Max(start, Offset(scalar.End));

            string? observedPlain = null;
            // Example: for a plain scalar at offset 6 with ':' at 5 and a space at 4, the error
            // covers just the colon at 5.
            if (style == YamlScalarStyle.Plain && end > start && SwallowedColonBefore(start))
            {
                Error("yaml.syntax", LostColon + " Put the value in quotes.", start - 1, 1);
            }

            if (style is YamlScalarStyle.Literal or YamlScalarStyle.Folded)
            {
                // Trailing line breaks and blank lines do not belong to the value's span.
                end = BlockScalarContentEnd(start, end);
            }
            // Single-line contents are also kept verbatim.
            else if (text.AsSpan(start, end - start).IndexOfAny('\r', '\n') < 0)
            {
                // The raw source slice of the span is kept only when it has no line break.
                observedPlain = text[start..end];
            }
            return new YamlDraftScalar(scalar.Value, style, observedPlain) { Start = start, End = end };
        }

        /// <summary>
        /// Requires a ':' directly before the scalar and whitespace directly before that ':'.
        /// </summary>
        private bool SwallowedColonBefore(int start) =>
            start >= 2 && text[start - 1] == ':' && text[start - 2] is '\t' or '\n' or '\r' or ' ';

        private int BlockScalarContentEnd(int start, int end)
        {
            var contentEnd = end;
            // Example: for "x: |\n  a\n\n" with start 3 and end 10, the break at 9 and the blank
            // line are removed, the line "  a" stops the loop, and the result is 8.
            while (contentEnd > start)
            {
                // Back over the line break that precedes the token's end.
                if (text[contentEnd - 1] == '\n')
                {
                    contentEnd--;
                    if (contentEnd > start && text[contentEnd - 1] == '\r')
                    {
                        contentEnd--;
                    }
                }
                else if (text[contentEnd - 1] == '\r')
                {
                    contentEnd--;
                }
                else
                {
                    break;
                }
                // Only a line whose content is blanks, or nothing at all, is trimmed.
                var lineStart = lines.GetLineStart(lines.GetLine(contentEnd));
                // Trimming stops on the header line (lineStart <= start) or on a line with any
                // character other than a space or tab.
                if (lineStart <= start || text.AsSpan(lineStart, contentEnd - lineStart).IndexOfAnyExcept(' ', '\t') >= 0)
                {
                    break;
                }
            }
            return contentEnd;
        }

        private YamlDraftCollection ParseMapping(MappingStart start, YamlDraftEntry? owner)
        {
            var flow = start.Style == MappingStyle.Flow;
            var mapping = new YamlDraftCollection(isMapping: true, flow)
            {
                Owner = owner,
                Start = Offset(start.Start)
            };
            if (flow)
            {
                _flowDepth++;
            }

            // Keys are compared ordinally by their parsed value, so a quoted and a plain key with
            // the same text count as repeats.
            var keys = new Dictionary<string, YamlDraftEntry>(StringComparer.Ordinal);
            var swallowedFirstKey = false;

            while (Peek() is not MappingEnd)
            {
                var keyEvent = Peek();
                var key = ParseNode(null);
                // A key followed directly by MappingEnd has no value event; this stops building at
                // the key.
                if (Peek() is MappingEnd)
                {
                    throw new MalformedEventsException(key.Start, MissingKey);
                }
                // A flow mapping whose first key is another flow mapping starting one character
                // after its own '{', as in "{{ x }}", is reported once for the whole mapping after
                // it closes, not as a non-scalar key.
                if (key is not YamlDraftScalar && flow && mapping.Entries.Count == 0
                    && keyEvent is MappingStart { Style: MappingStyle.Flow } && key.Start == mapping.Start + 1 && text[mapping.Start] == '{')
                {
                    swallowedFirstKey = true;   // a value that begins with '{'
                }
                else if (key is not YamlDraftScalar)
                {
                    Error("yaml.non-scalar-key", "A key must be a single value, not a list or a mapping.",
                          key.Start, Math.Max(0, key.End - key.Start));
                }
                else if (keyEvent is Scalar { Style: ScalarStyle.Plain, Value: "<<" })
                {
                    Error("yaml.merge-key", "Merge keys (<<) are not supported; write the keys out.",
                          key.Start, key.End - key.Start);
                }
                // A non-scalar key is replaced by an empty plain scalar, so every entry keeps a
                // scalar key.
                var entry = new YamlDraftEntry(mapping, key as YamlDraftScalar ?? new YamlDraftScalar("", YamlScalarStyle.Plain), key.Start);
                // Only block entries get a line and column and join BlockEntries; flow entries do
                // not.
                if (!flow)
                {
                    Locate(entry);
                }
                // An empty plain key, as in ": value", is left out of the duplicate check and
                // reported as a missing key once its value is parsed.
                bool emptyKeyed = keyEvent is Scalar { Style: ScalarStyle.Plain, Value.Length: 0 };
                if (key is YamlDraftScalar named && keyEvent is Scalar && !emptyKeyed)
                {
                    if (keys.TryGetValue(named.Value, out var first))
                    {
                        Error("yaml.duplicate-key",
                              $"The key \"{Shorten(named.Value)}\" is repeated: lines {lines.GetLine(first.Start)} and {lines.GetLine(named.Start)}.",
                              named.Start, named.End - named.Start);
                    }
                    else
                    {
                        keys[named.Value] = entry;
                    }
                }
                entry.Value = ParseNode(entry);
                entry.LastLine = LastLine(entry);
                mapping.Entries.Add(entry);
                if (emptyKeyed)
                {
                    // Points at the ':' before the value on its line, else a '?' before the key,
                    // else the key start; length 1 only while inside the text.
                    var at = MissingKeyAt(key.Start, entry.Value.Start);
                    Error("yaml.syntax", MissingKey, at, at < text.Length ? 1 : 0);
                }
            }
            var end = Next();
            Close(mapping, end, flow ? '{' : null);
            if (swallowedFirstKey)
            {
                Error("yaml.non-scalar-key", "A value that starts with '{{' is read as a mapping, not as text. Put the value in quotes.",
                      mapping.Start, mapping.End - mapping.Start);
            }
            return mapping;
        }

        private YamlDraftCollection ParseSequence(SequenceStart start, YamlDraftEntry? owner)
        {
            var flow = start.Style == SequenceStyle.Flow;
            var sequence = new YamlDraftCollection(isMapping: false, flow)
            {
                Owner = owner,
                Start = Offset(start.Start)
            };
            if (flow)
            {
                _flowDepth++;
            }

            while (Peek() is not SequenceEnd)
            {
                // Defaults to the first value event; block sequences use the queued '-' offset
                // instead, so the entry span includes its dash.
                var entryStart = Offset(Peek().Start);
                if (!flow && dashes.TryDequeue(out var dash))
                {
                    entryStart = dash;
                }
                var entry = new YamlDraftEntry(sequence, null, entryStart);
                if (!flow)
                {
                    Locate(entry);
                }
                entry.Value = ParseNode(entry);
                entry.LastLine = LastLine(entry);
                sequence.Entries.Add(entry);
            }
            var end = Next();
            Close(sequence, end, flow ? '[' : null);
            return sequence;
        }

        private void Locate(YamlDraftEntry entry)
        {
            var position = lines.GetPosition(entry.Start);
            entry.FirstLine = position.Line;
            entry.Column = position.Column - 1;
            BlockEntries.Add(entry);
        }

        private int LastLine(YamlDraftEntry entry) => lines.GetLine(entry.End > entry.Start ? entry.End - 1 : entry.Start);

        /// <summary>
        /// A flow collection that starts with its bracket spans through the closing event plus one
        /// character, capped at the text length. Any other collection, such as the implicit mapping
        /// in "[a: b]", spans its first through last entry, or has zero length when empty.
        /// </summary>
        private void Close(YamlDraftCollection collection, ParsingEvent end, char? openBracket)
        {
            if (openBracket is { } open && collection.Start < text.Length && text[collection.Start] == open)
            {
                collection.End = Math.Min(text.Length, Offset(end.Start) + 1);
            }
            else
            {
                if (collection.Entries.Count > 0)
                {
                    collection.Start = collection.Entries[0].Start;
                    collection.End = collection.Entries[^1].End;
                }
                else
                {
                    collection.End = collection.Start;
                }
            }
            // openBracket is set only for flow collections, which are the only ones that raised
            // _flowDepth.
            if (openBracket is not null && --_flowDepth == 0)
            {
                OuterFlows.Add((collection.Start, collection.End));
            }
        }

        private void CheckProperties(NodeEvent node)
        {
            var start = Offset(node.Start);
            if (!node.Anchor.IsEmpty)
            {
                // The anchor is looked up as "&name" from the node start; if it is not found, the
                // error points at the node start.
                var token = "&" + node.Anchor.Value;
                var at = Find(token, start);
                Error("yaml.anchor", "Anchors (&name) are not supported. If '&' is part of the value, put the value in quotes.", at, token.Length);
            }
            if (!node.Tag.IsEmpty)
            {
                var at = Find("!", start);
                var end = at;
                // The tag span runs from the first '!' found up to whitespace or a flow indicator.
                while (end < text.Length && !char.IsWhiteSpace(text[end])
                       && text[end] is not ',' and not '[' and not ']' and not '{' and not '}')
                {
                    end++;
                }
                Error("yaml.tag", "Tags (!name) are not supported. If '!' is part of the value, put the value in quotes.", at, end - at);
            }
        }

        private int Find(string token, int from)
        {
            // Searches at most 4096 characters from the offset and falls back to the offset itself
            // when the token is not found.
            var window = Math.Min(text.Length - from, 4096);
            var at = window > 0 ? text.IndexOf(token, from, window, StringComparison.Ordinal) : -1;
            return at >= 0 ? at : from;
        }

        private int Offset(Mark mark) => parserText.ToSource(mark.Index);

        /// <summary>
        /// Running past the last event means the stream ended early; this is reported at the end of
        /// the text.
        /// </summary>
        private ParsingEvent Peek() => _position < events.Count
            ? events[_position]
            : throw new MalformedEventsException(text.Length, UnreadableText);

        private ParsingEvent Next()
        {
            var next = Peek();
            _position++;
            return next;
        }

        private int MissingKeyAt(int keyStart, int valueStart)
        {
            var search = Math.Max(valueStart, keyStart);
            if (Before(':', search) is { } colon)
            {
                return colon;
            }
            return Before('?', keyStart) ?? keyStart;
        }

        private int? Before(char c, int offset)
        {
            offset = Math.Min(offset, text.Length);
            // Walks backwards from offset - 1 to the start of the offset's line only; for a line "
            // : v" starting at 10, Before(':', 14) returns 12.
            for (int lineStart = lines.GetLineStart(lines.GetLine(offset)), i = offset - 1; i >= lineStart; i--)
            {
                if (text[i] == c)
                {
                    return i;
                }
            }
            return null;
        }

        private void Error(string code, string message, int offset, int length) =>
            diagnostics.Add(YamlDiagnostic.Error(lines, code, message, offset, length));

        /// <summary>
        /// Keys longer than 40 characters are cut to 40 and followed by an ellipsis in messages.
        /// </summary>
        private static string Shorten(string key) => key.Length > 40 ? key[..40] + "…" : key;
    }
}
