/*
 * Parses TOML text into a tree of TomlTable, TomlArray and scalar nodes in one forward pass, and
 * reports the first failure as a 1-based line and an error kind instead of throwing. Parse checks
 * the size bound, builds a Parser and runs ParseDocument. Every grammar or bound breach inside
 * Parser throws the private ParseFailure with a character index, and Parse turns that index into a
 * line through LineAt. All Parser methods share one cursor, _pos. Two side tables, keyed by
 * reference, hold the tree-building state: _tables records how and in which section each table was
 * created, which decides duplicate and extension errors, and _arraysOfTables keeps the mutable
 * list behind each array of tables so later [[name]] headers can append to it. Date-times are
 * validated but kept only as a TomlOpaque kind string, and nesting is bounded by MaxDepth, with a
 * stack check as a backstop.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Zensavex.App.Services.AgentConfig;

/// <summary>
/// A single-pass parser for the TOML 1.0.0 grammar. Every parse failure is reported as a line and an error kind
/// rather than thrown, so the caller can report the file unparsed.
/// </summary>
internal static partial class TomlSubsetReader
{
    /// <summary>Reader bounds: the largest accepted input and the deepest accepted nesting.</summary>
    public const int MaxInputBytes = 1_048_576;

    /// <summary>
    /// Counts one level per key segment, array and inline table: under the header [a.b] (depth 2)
    /// the line c.d = [1] has value depth 4, and the array's elements are at depth 5.
    /// </summary>
    public const int MaxDepth = 32;

    /// <summary>How a table got into the tree, which decides the duplicate and extension errors.</summary>
    private enum TableOrigin
    {
        /// <summary>Synthesized for a path prefix that was descended but never declared as its own table.</summary>
        Implicit,

        /// <summary>
        /// Declared by [name] or [[name]]; a second header naming it fails with DuplicateTable.
        /// </summary>
        Header,
        /// <summary>
        /// Created as an intermediate segment of a dotted key; only later dotted keys in the same
        /// section may extend it.
        /// </summary>
        Dotted,
        /// <summary>
        /// Written as braces; nothing outside its own braces may add to it.
        /// </summary>
        Inline,
    }

    /// <summary>
    /// The mutable state of a table: how it was created and the section that created it.
    /// </summary>
    private sealed class TableState(TableOrigin origin, int section)
    {
        /// <summary>
        /// Settable because an Implicit table is promoted to Header or Dotted when it is declared
        /// later.
        /// </summary>
        public TableOrigin Origin { get; set; } = origin;

        /// <summary>
        /// The header or inline-table section whose body created a Dotted table;
        /// DescendForDottedKey compares it so a.b = 1 and a.c = 2 can share table a only under the
        /// same header. Header and Implicit tables carry 0, and the value is not consulted for
        /// them.
        /// </summary>
        public int Section { get; set; } = section;
    }

    /// <summary>An input-controlled failure (bound breach, grammar violation, depth) — never a crash.</summary>
    private sealed class ParseFailure(int position, TomlErrorKind kind) : Exception
    {
        /// <summary>
        /// A character index into the text, turned into a line only when the error is reported.
        /// </summary>
        public int Position { get; } = position;

        public TomlErrorKind Kind { get; } = kind;
    }

    /// <summary>
    /// Never throws for bad input: the result carries either the root table or an error.
    /// </summary>
    public static TomlParseResult Parse(string text)
    {
        // A null text is parsed as an empty document, which gives an empty root table and no
        // error.
        text ??= string.Empty;
        // UTF8.GetByteCount stops counting at the first lone surrogate (it treats it as U+FFFD), which would let
        // an unencodable document clear the bound — but such a document cannot be written out verbatim either.
        if (text.Length > MaxInputBytes || Encoding.UTF8.GetByteCount(text) > MaxInputBytes)
        {
            return new TomlParseResult(null, new TomlError(0, TomlErrorKind.InputTooLarge));
        }

        // Created outside the try so that every catch block can read the cursor and map positions
        // to lines.
        var parser = new Parser(text);
        try
        {
            return new TomlParseResult(parser.ParseDocument(), null);
        }
        catch (ParseFailure fail)
        {
            // The recorded position may be the start of a header, key or value rather than the
            // cursor, so the line points at the construct that failed.
            return new TomlParseResult(null, new TomlError(parser.LineAt(fail.Position), fail.Kind));
        }
        catch (InsufficientExecutionStackException)
        {
            // Thrown by EnsureSufficientExecutionStack in ParseValue when recursion runs out of
            // stack before MaxDepth is reached; it is reported at the cursor's line.
            return new TomlParseResult(null, new TomlError(parser.LineAt(parser.Position), TomlErrorKind.NestingTooDeep));
        }
        catch
        {
            // any other failure is reported as an internal error rather than propagated
            return new TomlParseResult(null, new TomlError(parser.LineAt(parser.Position), TomlErrorKind.Internal));
        }
    }

    private sealed partial class Parser
    {
        /// <summary>
        /// These strings are the entire content of a date-time node; the date or time value itself
        /// is not kept.
        /// </summary>
        private const string KindOffsetDateTime = "offset-date-time";
        private const string KindLocalDateTime = "local-date-time";
        private const string KindLocalDate = "local-date";
        private const string KindLocalTime = "local-time";

        private readonly string _text;
        private readonly TomlTable _root;
        /// <summary>
        /// Keyed by reference so two tables with equal content keep separate state. The root and
        /// every table made by NewTable get an entry, so the indexer lookups elsewhere rely on one
        /// being present.
        /// </summary>
        private readonly Dictionary<TomlTable, TableState> _tables = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Maps each array of tables in the tree (a read-only wrapper) to the list it wraps, so
        /// appends become visible through the wrapper. Arrays written as k = [...] get no entry,
        /// which is how [[k]] tells them apart and fails with KeyConflict.
        /// </summary>
        private readonly Dictionary<TomlArray, List<TomlNode>> _arraysOfTables = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// The cursor shared by every method; each method leaves it just past what it consumed.
        /// </summary>
        private int _pos;
        /// <summary>
        /// Incremented for each header and each inline table so every body gets its own section
        /// number; 0 is the root's top-level section.
        /// </summary>
        private int _sectionCounter;

        public Parser(string text)
        {
            _text = text;
            _root = new TomlTable(isInline: false);
        }

        /// <summary>The scanner's index — the failure position once <see cref="ParseDocument"/> has thrown.</summary>
        public int Position => _pos;

        /// <summary>1-based line of a scanner index.</summary>
        public int LineAt(int position)
        {
            // Clamped because a failure index can lie past the end, for example the sixth quote of
            // a run that ends the text.
            var at = Math.Clamp(position, 0, _text.Length);
            var line = 1;
            for (var i = 0; i < at; i++)
            {
                if (_text[i] == '\n')
                {
                    line++;
                }
            }

            return line;
        }

        public TomlTable ParseDocument()
        {
            // a leading byte-order mark is skipped
            if (_text.Length > 0 && _text[0] == '\uFEFF')
            {
                // Skipping by index keeps the BOM out of the first key.
                _pos = 1;
            }

            // the implicit root is the only table that is both a header scope and a dotted scope
            _tables[_root] = new TableState(TableOrigin.Header, 0);

            // A header replaces these three values; every key/value line that follows writes into
            // that table, measured from that depth and tied to that section.
            var currentTable = _root;
            var currentDepth = 0;
            var currentSection = 0;

            while (true)
            {
                // Only blanks are skipped here; newlines are consumed by the branches below so
                // that each line's ending is checked.
                SkipWhitespace();
                if (AtEnd)
                {
                    break;
                }

                var c = _text[_pos];
                if (c == '#')
                {
                    // A comment line still needs a proper ending: LF, CRLF or end of text.
                    SkipComment();
                    ExpectLineEnd();
                    continue;
                }

                if (c is '\n' or '\r')
                {
                    // A blank line; a '\r' without a following '\n' fails here with
                    // UnexpectedCharacter.
                    ExpectLineEnd();
                    continue;
                }

                if (c == '[')
                {
                    // A fresh section number is taken before the header is parsed, so dotted keys
                    // under the new header cannot extend dotted tables opened under the previous
                    // one.
                    currentSection = ++_sectionCounter;
                    (currentTable, currentDepth) = ParseHeader();
                    SkipWhitespace();
                    if (Peek() == '#')
                    {
                        SkipComment();
                    }

                    // Anything after the closing bracket other than blanks and a comment fails
                    // with GarbageAfterHeader.
                    ExpectLineEnd(TomlErrorKind.GarbageAfterHeader);
                    continue;
                }

                // Any other first character starts a key/value pair in the current table; ParseKey
                // reports characters that cannot begin a key.
                ParseKeyValue(currentTable, currentDepth, currentSection, inlineTable: false);
                SkipWhitespace();
                if (Peek() == '#')
                {
                    SkipComment();
                }

                // Only blanks and a comment may follow a value; for example true1 leaves '1' here
                // and fails with GarbageAfterValue.
                ExpectLineEnd(TomlErrorKind.GarbageAfterValue);
            }

            return _root;
        }

        // -- document structure ------------------------------------------------------

        private (TomlTable Table, int Depth) ParseHeader()
        {
            // Every header error is reported at the opening bracket, wherever the scan stopped.
            var headerStart = _pos;
            _pos++; // '['
            // The second bracket must follow at once: "[ [a]]" is an ordinary header, whose key
            // then fails on '['.
            var arrayOfTables = Peek() == '[';
            if (arrayOfTables)
            {
                _pos++;
            }

            var keys = ParseKey();
            SkipWhitespace();
            // A newline or end of text where ']' belongs gives UnterminatedHeader, and any other
            // character gives GarbageAfterHeader; Peek's '\0' at end is why AtEnd is tested again.
            if (Peek() != ']' || AtEnd || _text[_pos] is '\n' or '\r')
            {
                Fail(AtEnd || _text[_pos] is '\n' or '\r' ? TomlErrorKind.UnterminatedHeader : TomlErrorKind.GarbageAfterHeader, headerStart);
            }

            _pos++;
            if (arrayOfTables)
            {
                // Both closing brackets of [[name]] must be adjacent, so "[[a] ]" fails.
                if (Peek() != ']')
                {
                    Fail(TomlErrorKind.UnterminatedHeader, headerStart);
                }

                _pos++;
            }

            // Checked before the tree is touched, so an over-deep header creates no tables.
            if (keys.Count > MaxDepth)
            {
                Fail(TomlErrorKind.NestingTooDeep, headerStart);
            }

            var parent = _root;
            // Only the segments before the last are walked; the last one is the table being
            // declared.
            for (var i = 0; i < keys.Count - 1; i++)
            {
                parent = DescendForHeader(parent, keys[i], headerStart);
            }

            var leaf = keys[^1];
            if (!arrayOfTables)
            {
                if (parent.TryGetValue(leaf, out var existing))
                {
                    // A scalar or a plain array already holds the name.
                    if (existing is not TomlTable table)
                    {
                        Fail(TomlErrorKind.KeyConflict, headerStart);
                        return default;
                    }

                    if (table.IsInline)
                    {
                        Fail(TomlErrorKind.InlineTableExtended, headerStart);
                    }

                    // Only an Implicit table may be declared now: [a.b] followed by [a] is
                    // accepted, while [a] twice, or [a] after a.x = 1 made a Dotted, fails with
                    // DuplicateTable.
                    var state = _tables[table];
                    if (state.Origin != TableOrigin.Implicit)
                    {
                        Fail(TomlErrorKind.DuplicateTable, headerStart);
                    }

                    // a table implicitly created by an earlier header becomes openable now that its own declaration arrives
                    state.Origin = TableOrigin.Header;
                    // Returning the key count makes it the depth that key/value lines under this
                    // header start from.
                    return (table, keys.Count);
                }

                // Section 0 is stored because Header tables are never matched by section.
                var created = NewTable(TableOrigin.Header, section: 0, isInline: false);
                parent.Add(leaf, created);
                return (created, keys.Count);
            }

            if (parent.TryGetValue(leaf, out var existingNode))
            {
                // Only an array recorded as an array of tables can take a new element; any other
                // value under the name fails.
                if (existingNode is not TomlArray array || !_arraysOfTables.TryGetValue(array, out var list))
                {
                    Fail(TomlErrorKind.KeyConflict, headerStart);
                    return default;
                }

                // The element is added to the backing list, so the read-only array already in the
                // tree shows it without being replaced.
                var element = NewTable(TableOrigin.Header, section: 0, isInline: false);
                list.Add(element);
                return (element, keys.Count);
            }

            // The first [[k]] builds the backing list and its read-only wrapper; the wrapper goes
            // into the tree and the list into _arraysOfTables.
            var first = NewTable(TableOrigin.Header, section: 0, isInline: false);
            var elements = new List<TomlNode> { first };
            var readOnly = new TomlArray(elements.AsReadOnly());
            _arraysOfTables[readOnly] = elements;
            parent.Add(leaf, readOnly);
            return (first, keys.Count);
        }

        /// <summary>
        /// Walks one intermediate header segment. A missing name gets an Implicit table that a
        /// later header or dotted key can still claim; an existing Header, Dotted or Implicit table
        /// is entered as is.
        /// </summary>
        private TomlTable DescendForHeader(TomlTable table, string key, int start)
        {
            if (!table.TryGetValue(key, out var node))
            {
                var implicitTable = NewTable(TableOrigin.Implicit, section: 0, isInline: false);
                table.Add(key, implicitTable);
                return implicitTable;
            }

            switch (node)
            {
                case TomlTable child:
                    // A table written in braces can never be reached into, not even through a
                    // header path.
                    if (child.IsInline)
                    {
                        Fail(TomlErrorKind.InlineTableExtended, start);
                    }

                    return child;

                case TomlArray array when _arraysOfTables.TryGetValue(array, out var list):
                    // The path continues into the most recently added element: [[fruit]] followed
                    // by [fruit.info] attaches info to the latest fruit. The list is never empty
                    // because it is created holding its first element.
                    return (TomlTable)list[^1];

                default:
                    // A scalar or a plain array cannot hold sub-tables.
                    Fail(TomlErrorKind.KeyConflict, start);
                    return null!;
            }
        }

        // Used from both ParseDocument and ParseInlineTable (inline tables recurse back into here).
        private void ParseKeyValue(TomlTable target, int depth, int section, bool inlineTable)
        {
            // Depth, conflict and duplicate errors point at the start of the key, not at the
            // value.
            var propertyStart = _pos;
            var keys = ParseKey();
            SkipWhitespace();
            if (Peek() != '=')
            {
                // Reported at the cursor, for example at the first character after a bare key
                // written without '='.
                Fail(TomlErrorKind.ExpectedEquals);
            }

            _pos++;
            SkipWhitespace();

            // Under [a] (depth 1), the line b.c = 1 has valueDepth 3.
            var valueDepth = depth + keys.Count;
            if (valueDepth > MaxDepth)
            {
                Fail(TomlErrorKind.NestingTooDeep, propertyStart);
            }

            // The depth check and the value both come before any table on the dotted path is
            // created or promoted, so an error in the value is reported before a conflict on the
            // path.
            var value = ParseValue(valueDepth);

            var parent = target;
            // Only the segments before the last are tables; the last one receives the value.
            for (var i = 0; i < keys.Count - 1; i++)
            {
                parent = DescendForDottedKey(parent, keys[i], section, inlineTable, propertyStart);
            }

            // The final name must be new in its table: a.b = 1 followed by a = 2 fails, because a
            // already holds the table created for the dotted key.
            if (parent.ContainsKey(keys[^1]))
            {
                Fail(TomlErrorKind.DuplicateKey, propertyStart);
            }

            parent.Add(keys[^1], value);
        }

        private TomlTable DescendForDottedKey(TomlTable table, string key, int section, bool inlineTable, int start)
        {
            if (!table.TryGetValue(key, out var node))
            {
                // A missing segment becomes a Dotted table owned by the current section; inside
                // braces it is also marked inline so it is sealed once the braces close.
                var created = NewTable(TableOrigin.Dotted, section, inlineTable);
                table.Add(key, created);
                return created;
            }

            if (node is not TomlTable child)
            {
                Fail(TomlErrorKind.KeyConflict, start);
                return null!;
            }

            // The indexer relies on every table having been registered by NewTable or by
            // ParseDocument for the root.
            var state = _tables[child];

            // A table opened by a dotted key in this same section may be extended by further dotted keys.
            if (state.Origin == TableOrigin.Dotted && state.Section == section)
            {
                return child;
            }

            // Reached when the section differs: an inline table, or a dotted table from inside
            // braces, cannot be extended after its braces have closed.
            if (child.IsInline)
            {
                Fail(TomlErrorKind.InlineTableExtended, start);
            }

            // A Header table, or a Dotted table from another section, cannot be reopened by dotted
            // keys: [a.b], then [a], then b.c = 1 fails because b came from a header.
            if (state.Origin != TableOrigin.Implicit)
            {
                Fail(TomlErrorKind.DuplicateTable, start);
            }

            // An Implicit table is claimed by this section: [a.b.c], then [a], then b.d = 1 is
            // accepted, and after that only dotted keys under [a] may extend b.
            state.Origin = TableOrigin.Dotted;
            state.Section = section;
            return child;
        }

        /// <summary>
        /// The only place tables are made apart from the root, so registering the state here keeps
        /// _tables complete.
        /// </summary>
        private TomlTable NewTable(TableOrigin origin, int section, bool isInline)
        {
            var table = new TomlTable(isInline);
            _tables[table] = new TableState(origin, section);
            return table;
        }

        /// <summary>
        /// Blanks are allowed around each dot, so a . "b.c" yields the two segments a and b.c, and
        /// the dot inside quotes is kept.
        /// </summary>
        private List<string> ParseKey()
        {
            var keys = new List<string>();
            while (true)
            {
                SkipWhitespace();
                keys.Add(ParseSimpleKey());
                SkipWhitespace();
                if (Peek() != '.')
                {
                    break;
                }

                _pos++;
            }

            return keys;
        }

        /// <summary>
        /// Quoted keys go through the same string scanners as values, so escapes work in
        /// basic-string keys and an empty quoted key is accepted.
        /// </summary>
        private string ParseSimpleKey()
        {
            var c = Peek();
            switch (c)
            {
                case '"':
                    // A triple quote would start a multi-line string, which is not allowed as a
                    // key.
                    if (StartsWith("\"\"\""))
                    {
                        Fail(TomlErrorKind.InvalidKey);
                    }

                    return ParseBasicString();
                case '\'':
                    if (StartsWith("'''"))
                    {
                        Fail(TomlErrorKind.InvalidKey);
                    }

                    return ParseLiteralString();
                default:
                    var start = _pos;
                    while (!AtEnd && IsBareKeyChar(_text[_pos]))
                    {
                        _pos++;
                    }

                    // An empty run means the current character cannot begin a key, for example '='
                    // on a line with no key.
                    if (_pos == start)
                    {
                        Fail(TomlErrorKind.InvalidKey);
                    }

                    return _text[start.._pos];
            }
        }

        private static bool IsBareKeyChar(char c)
        {
            // Bare keys are limited to ASCII letters, digits, '-' and '_'.
            return c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';
        }

        // -- values ------------------------------------------------------------------

        private TomlNode ParseValue(int depth)
        {
            // Defense in depth behind the explicit MaxDepth check: these methods recurse into each other.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            // End of text after '=' means the value is absent.
            if (AtEnd)
            {
                Fail(TomlErrorKind.MissingValue);
            }

            switch (_text[_pos])
            {
                // These characters can only end a value, so a value is missing here, as in a = or
                // [1,,2].
                case '\n':
                case '\r':
                case '#':
                case ',':
                case ']':
                case '}':
                    Fail(TomlErrorKind.MissingValue);
                    return null!;
                case '"':
                    // The run of three quotes is checked first, so "" is an empty single-line
                    // string and """ opens a multi-line one.
                    return new TomlString(StartsWith("\"\"\"") ? ParseMultiLineBasicString() : ParseBasicString());
                case '\'':
                    return new TomlString(StartsWith("'''") ? ParseMultiLineLiteralString() : ParseLiteralString());
                case '[':
                    return ParseArray(depth);
                case '{':
                    return ParseInlineTable(depth);
                // Nothing checks what follows the keyword: truex leaves x for the caller, which
                // fails with GarbageAfterValue.
                case 't' when StartsWith("true"):
                    _pos += 4;
                    return new TomlBool(true);
                case 'f' when StartsWith("false"):
                    _pos += 5;
                    return new TomlBool(false);
                // Digits and signs start numbers and date-times; 'i' and 'n' start inf and nan.
                case '0' or '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9' or
                     '+' or '-' or 'i' or 'n':
                    return ParseNumberOrDateTime();
                default:
                    // Any other start, such as a bare word, is not a value.
                    Fail(TomlErrorKind.InvalidValue);
                    return null!;
            }
        }

        private TomlArray ParseArray(int depth)
        {
            var start = _pos;
            _pos++;
            // The array itself is one nesting level, so its elements sit one deeper than the
            // array.
            var elementDepth = depth + 1;
            if (elementDepth > MaxDepth)
            {
                Fail(TomlErrorKind.NestingTooDeep, start);
            }

            var items = new List<TomlNode>();
            while (true)
            {
                // Newlines and comments may appear anywhere between elements, and because ']' is
                // checked before each element a trailing comma such as [1, 2,] is accepted.
                SkipWhitespaceCommentsAndNewlines();
                if (AtEnd)
                {
                    Fail(TomlErrorKind.UnterminatedArray, start);
                }

                if (_text[_pos] == ']')
                {
                    _pos++;
                    break;
                }

                // Elements are not required to share a type.
                items.Add(ParseValue(elementDepth));
                SkipWhitespaceCommentsAndNewlines();
                if (AtEnd)
                {
                    Fail(TomlErrorKind.UnterminatedArray, start);
                }

                // After each element only a comma or the closing bracket may follow.
                switch (_text[_pos])
                {
                    case ',':
                        _pos++;
                        continue;
                    case ']':
                        _pos++;
                        return new TomlArray(items.AsReadOnly());
                    default:
                        Fail(TomlErrorKind.GarbageAfterValue);
                        return null!;
                }
            }

            return new TomlArray(items.AsReadOnly());
        }

        private TomlTable ParseInlineTable(int depth)
        {
            var start = _pos;
            _pos++;
            // The check counts the braces as one level; the keys inside are measured from depth,
            // and each key segment adds one.
            if (depth + 1 > MaxDepth)
            {
                Fail(TomlErrorKind.NestingTooDeep, start);
            }

            // An inline table is sealed: no header or dotted key may reach into it later
            var section = ++_sectionCounter;
            // A fresh section number lets dotted keys inside the braces, such as {a.b = 1, a.c =
            // 2}, extend each other but not be extended from outside.
            var table = NewTable(TableOrigin.Inline, section, isInline: true);

            while (true)
            {
                // Inside the braces, newlines, comments and a comma before '}' are all skipped
                // over by this loop.
                SkipWhitespaceCommentsAndNewlines();
                if (AtEnd)
                {
                    Fail(TomlErrorKind.UnterminatedInlineTable, start);
                }

                if (_text[_pos] == '}')
                {
                    _pos++;
                    return table;
                }

                // Passing inlineTable: true keeps dotted sub-tables created inside the braces
                // sealed too, and DuplicateKey applies within the braces as usual.
                ParseKeyValue(table, depth, section, inlineTable: true);
                SkipWhitespaceCommentsAndNewlines();
                if (AtEnd)
                {
                    Fail(TomlErrorKind.UnterminatedInlineTable, start);
                }

                switch (_text[_pos])
                {
                    case ',':
                        _pos++;
                        continue;
                    case '}':
                        _pos++;
                        return table;
                    default:
                        Fail(TomlErrorKind.GarbageAfterValue);
                        return null!;
                }
            }
        }

        // -- strings -----------------------------------------------------------------

        private string ParseBasicString()
        {
            // Unterminated strings are reported at the opening quote; control characters are
            // reported where they occur.
            var start = _pos;
            _pos++;
            var sb = new StringBuilder();
            while (true)
            {
                if (AtEnd)
                {
                    Fail(TomlErrorKind.UnterminatedString, start);
                }

                var c = _text[_pos];
                switch (c)
                {
                    case '"':
                        _pos++;
                        return sb.ToString();
                    case '\\':
                        // ParseEscape consumes the backslash and everything the escape covers, and
                        // appends the decoded text.
                        ParseEscape(sb);
                        break;
                    // A single-line string cannot span lines, so a newline before the closing
                    // quote makes it unterminated.
                    case '\n' or '\r':
                        Fail(TomlErrorKind.UnterminatedString, start);
                        break;
                    default:
                        // Tab passes; the other C0 controls and DEL fail.
                        if (IsForbiddenControl(c))
                        {
                            Fail(TomlErrorKind.ControlCharacter);
                        }

                        sb.Append(c);
                        _pos++;
                        break;
                }
            }
        }

        /// <summary>
        /// Has no escapes, so the value is a plain slice of the text with any backslashes kept.
        /// </summary>
        private string ParseLiteralString()
        {
            var start = _pos;
            _pos++; // '
            var valueStart = _pos;
            while (true)
            {
                if (AtEnd)
                {
                    Fail(TomlErrorKind.UnterminatedString, start);
                }

                var c = _text[_pos];
                if (c == '\'')
                {
                    var value = _text[valueStart.._pos];
                    _pos++;
                    return value;
                }

                if (c is '\n' or '\r')
                {
                    Fail(TomlErrorKind.UnterminatedString, start);
                }

                if (IsForbiddenControl(c))
                {
                    Fail(TomlErrorKind.ControlCharacter);
                }

                _pos++;
            }
        }

        private string ParseMultiLineBasicString()
        {
            var start = _pos;
            _pos += 3;
            // A newline directly after the opening delimiter is not part of the value.
            SkipOneNewline();
            var sb = new StringBuilder();
            while (true)
            {
                if (AtEnd)
                {
                    Fail(TomlErrorKind.UnterminatedString, start);
                }

                var c = _text[_pos];
                switch (c)
                {
                    case '"':
                        // A run of fewer than three quotes becomes part of the value and scanning
                        // continues.
                        if (TryCloseMultiLine('"', sb))
                        {
                            return sb.ToString();
                        }

                        break;
                    case '\\':
                        // A backslash at the end of a line (blanks before the newline are allowed)
                        // joins the lines; any other backslash is decoded as an escape.
                        if (!TrySkipLineEndingBackslash())
                        {
                            ParseEscape(sb);
                        }

                        break;
                    default:
                        AppendMultiLineChar(sb, c);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the same rules for the opening newline, closing run and line endings as the basic
        /// form, but has no escapes, so backslashes are kept.
        /// </summary>
        private string ParseMultiLineLiteralString()
        {
            var start = _pos;
            _pos += 3;
            SkipOneNewline();
            var sb = new StringBuilder();
            while (true)
            {
                if (AtEnd)
                {
                    Fail(TomlErrorKind.UnterminatedString, start);
                }

                var c = _text[_pos];
                if (c == '\'')
                {
                    if (TryCloseMultiLine('\'', sb))
                    {
                        return sb.ToString();
                    }

                    // The short quote run has been appended and the cursor moved past it, so the
                    // loop resumes after the quotes.
                    continue;
                }

                AppendMultiLineChar(sb, c);
            }
        }

        /// <summary>
        /// TOML lets three to five quote characters in a row close a multi-line string: the run, minus the three
        /// closing quotes, belongs to the value. Returns false when the run is shorter than three quotes, in which case
        /// the quotes have been appended and the caller keeps scanning.
        /// </summary>
        private bool TryCloseMultiLine(char quote, StringBuilder sb)
        {
            // Counts the whole run of quotes. A run of 4 closes the string with one quote added to
            // the value, a run of 2 is appended and scanning goes on, and a run of 6 fails at the
            // sixth quote.
            var run = 0;
            while (_pos + run < _text.Length && _text[_pos + run] == quote)
            {
                run++;
            }

            if (run < 3)
            {
                sb.Append(quote, run);
                _pos += run;
                return false;
            }

            // trailing data after the closing quotes starts at the 6th quote
            if (run > 5)
            {
                Fail(TomlErrorKind.GarbageAfterValue, _pos + 5);
            }

            sb.Append(quote, run - 3);
            _pos += run;
            return true;
        }

        /// <summary>
        /// CRLF is stored as '\n', a bare '\r' fails, and '\n' and tab are kept as they are.
        /// </summary>
        private void AppendMultiLineChar(StringBuilder sb, char c)
        {
            switch (c)
            {
                case '\r':
                    if (_pos + 1 < _text.Length && _text[_pos + 1] == '\n')
                    {
                        sb.Append('\n');
                        _pos += 2;
                        return;
                    }

                    Fail(TomlErrorKind.ControlCharacter);
                    break;
                default:
                    if (c != '\n' && IsForbiddenControl(c))
                    {
                        Fail(TomlErrorKind.ControlCharacter);
                    }

                    sb.Append(c);
                    _pos++;
                    break;
            }
        }

        /// <summary>
        /// Line-ending backslash: a backslash followed only by blanks, then a newline, swallows that newline and
        /// the leading whitespace of the next line. Returns false when the backslash is an ordinary escape, which the
        /// caller hands to <see cref="ParseEscape"/>.
        /// </summary>
        private bool TrySkipLineEndingBackslash()
        {
            // Scans blanks after the backslash without moving the cursor, so that a non-newline
            // result leaves the backslash for ParseEscape.
            var i = _pos + 1;
            while (i < _text.Length && _text[i] is '\t' or ' ')
            {
                i++;
            }

            var newlineLength = i < _text.Length && _text[i] == '\n' ? 1
                              : i < _text.Length && _text[i] == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n' ? 2
                              : 0;
            if (newlineLength == 0)
            {
                return false;
            }

            // Skips every tab, space, LF and CRLF from the newline up to the next other character,
            // so several blank lines vanish as well. A bare '\r' stops the skip and then fails in
            // AppendMultiLineChar.
            _pos = i;
            while (!AtEnd)
            {
                var c = _text[_pos];
                if (c is '\t' or '\n' or ' ')
                {
                    _pos++;
                    continue;
                }

                if (c == '\r' && _pos + 1 < _text.Length && _text[_pos + 1] == '\n')
                {
                    _pos += 2;
                    continue;
                }

                break;
            }

            return true;
        }

        /// <summary>
        /// Errors point at the backslash. Only the escapes listed below are accepted; any other
        /// letter fails with InvalidEscape.
        /// </summary>
        private void ParseEscape(StringBuilder sb)
        {
            var start = _pos;
            _pos++; // backslash
            if (AtEnd)
            {
                Fail(TomlErrorKind.InvalidEscape, start);
            }

            // The post-increment consumes the escape letter before the switch runs.
            switch (_text[_pos++])
            {
                case 'b':
                    sb.Append('\b');
                    break;
                case 't':
                    sb.Append('\t');
                    break;
                case 'n':
                    sb.Append('\n');
                    break;
                case 'f':
                    sb.Append('\f');
                    break;
                case 'r':
                    sb.Append('\r');
                    break;
                case '"':
                    sb.Append('"');
                    break;
                case '\\':
                    sb.Append('\\');
                    break;
                case 'u':
                    sb.Append(ParseUnicodeEscape(4, start));
                    break;
                case 'U':
                    sb.Append(ParseUnicodeEscape(8, start));
                    break;
                default:
                    Fail(TomlErrorKind.InvalidEscape, start);
                    break;
            }
        }

        private string ParseUnicodeEscape(int digits, int at)
        {
            // Too few characters left for the digit count fails before any digit is read.
            if (_pos + digits > _text.Length)
            {
                Fail(TomlErrorKind.InvalidEscape, at);
            }

            var value = 0;
            for (var i = 0; i < digits; i++)
            {
                var digit = HexValue(_text[_pos + i]);
                if (digit < 0)
                {
                    Fail(TomlErrorKind.InvalidEscape, at);
                }

                // bounded so the eight-digit form cannot overflow int32 before the range check below
                if (value > 0x10FFFF)
                {
                    // After this check the shifted value stays at or below 0x10FFFFF, well within
                    // int range.
                    Fail(TomlErrorKind.InvalidEscape, at);
                }

                value = (value << 4) | digit;
            }

            _pos += digits;
            if (value is > 0x10FFFF or >= 0xD800 and <= 0xDFFF)
            {
                Fail(TomlErrorKind.InvalidEscape, at);
            }

            // Code points above 0xFFFF become two UTF-16 chars.
            return char.ConvertFromUtf32(value);
        }

        private static int HexValue(char c)
        {
            // Returns -1 for a non-hex character; ParseRadixInteger also compares the result with
            // the radix, so 'a' in a binary number fails.
            return c is >= '0' and <= '9' ? c - '0'
                 : c is >= 'a' and <= 'f' ? c - 'a' + 10
                 : c is >= 'A' and <= 'F' ? c - 'A' + 10
                 : -1;
        }

        /// <summary>Control characters TOML forbids in string material and comments: US-ASCII minus TAB, plus DEL.</summary>
        private static bool IsForbiddenControl(char c)
        {
            // Newlines are forbidden here too, so each caller that allows them handles them before
            // calling this.
            return c < 0x20 && c != '\t' || c == 0x7F;
        }

        // -- numbers and date-times ----------------------------------------------------

        private TomlNode ParseNumberOrDateTime()
        {
            var start = _pos;
            // Takes a run of token characters; whether the run is a valid number or date-time is
            // left to the regexes.
            while (!AtEnd && IsNumberTokenChar(_text[_pos]))
            {
                _pos++;
            }
            // one space separating a full date from a time is part of the token, so `2078-11-20 12:30:45`
            // resolves to a single value. Exactly one space, and exactly YYYY-MM-DD followed by HH.
            if (_pos - start == 10
                && LocalDateRegex().IsMatch(_text.AsSpan(start, 10))
                && _pos + 3 < _text.Length
                && _text[_pos] == ' ' && char.IsAsciiDigit(_text[_pos + 1]) && char.IsAsciiDigit(_text[_pos + 2]) && _text[_pos + 3] == ':')
            {
                // Consumes the separating space and the whole time part as one token.
                _pos++;
                while (!AtEnd && IsNumberTokenChar(_text[_pos]))
                {
                    _pos++;
                }
            }

            var token = _text.AsSpan(start, _pos - start);
            if (token.Length == 0)
            {
                Fail(TomlErrorKind.InvalidValue, start);
            }

            // dates are never numbers: a value spelled like one is a date-time, so the number patterns never see it
            if ((token.Length >= 5 && token[2] == ':') || (token.Length >= 10 && token[4] == '-' && char.IsAsciiDigit(token[0])))
            {
                // A colon at index 2 marks a time such as HH:MM, and a digit followed by a dash at
                // index 4 marks a date; 1e5 or 12 fall through to ParseNumber.
                return ParseDateTime(token, start);
            }

            return ParseNumber(token, start);
        }

        private static bool IsNumberTokenChar(char c)
        {
            // digits, signs, the fraction/exponent dot, radix prefixes, underscores, and the time a date-time
            // carries — interior letters the string patterns do not admit (`0xGG`, `1e5x`) simply fail the match
            return c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '-' or '.' or ':' or '_';
        }

        /// <summary>
        /// The regex checks the shape, then the numeric fields are range-checked, and the result
        /// records only which of the four kinds was written.
        /// </summary>
        private TomlNode ParseDateTime(ReadOnlySpan<char> token, int start)
        {
            // Converted to a string so the match exposes named groups.
            var match = DateTimeRegex().Match(token.ToString());
            if (!match.Success)
            {
                Fail(TomlErrorKind.InvalidDateTime, start);
            }

            // A successful year group means a date was written, and a successful hour group means
            // a time was written.
            var hasDate = match.Groups["year"].Success;
            var hasTime = match.Groups["hour"].Success;

            if (hasDate)
            {
                var year = int.Parse(match.Groups["year"].ValueSpan, CultureInfo.InvariantCulture);
                var month = int.Parse(match.Groups["month"].ValueSpan, CultureInfo.InvariantCulture);
                var day = int.Parse(match.Groups["day"].ValueSpan, CultureInfo.InvariantCulture);
                // Year 0 is checked as 2000 because DaysInMonth rejects year 0; being a leap year,
                // 2000 lets day 29 of month 2 pass for year 0, while year 2001 allows only 28.
                if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year == 0 ? 2000 : year, month))
                {
                    Fail(TomlErrorKind.InvalidDateTime, start);
                }
            }

            if (hasTime)
            {
                var hour = int.Parse(match.Groups["hour"].ValueSpan, CultureInfo.InvariantCulture);
                var minute = int.Parse(match.Groups["minute"].ValueSpan, CultureInfo.InvariantCulture);
                var second = match.Groups["second"].Success ? int.Parse(match.Groups["second"].ValueSpan, CultureInfo.InvariantCulture) : 0;
                // Second 60 is accepted to allow a leap second; fractional seconds are not
                // range-checked.
                if (hour > 23 || minute > 59 || second > 60)
                {
                    Fail(TomlErrorKind.InvalidDateTime, start);
                }

                if (match.Groups["offhour"].Success)
                {
                    var offHour = int.Parse(match.Groups["offhour"].ValueSpan, CultureInfo.InvariantCulture);
                    var offMinute = int.Parse(match.Groups["offminute"].ValueSpan, CultureInfo.InvariantCulture);
                    // An offset may be up to 23 hours and 59 minutes in either direction.
                    if (offHour > 23 || offMinute > 59)
                    {
                        Fail(TomlErrorKind.InvalidDateTime, start);
                    }
                }
            }

            // Date and time with an offset give offset-date-time, without one local-date-time; a
            // date alone is local-date, a time alone is local-time, and a time with an offset but
            // no date fails.
            return (hasDate, hasTime) switch
            {
                (true, true) => new TomlOpaque(match.Groups["offset"].Success ? KindOffsetDateTime : KindLocalDateTime),
                (true, false) => new TomlOpaque(KindLocalDate),
                (false, _) => match.Groups["offset"].Success ? Fail<TomlNode>(TomlErrorKind.InvalidDateTime, start) : new TomlOpaque(KindLocalTime),
            };
        }

        /// <summary>
        /// Tries the float keywords, then radix prefixes, then decimal integers, then floats, and
        /// fails if none apply.
        /// </summary>
        private TomlNode ParseNumber(ReadOnlySpan<char> token, int start)
        {
            if (token.SequenceEqual("inf") || token.SequenceEqual("+inf"))
            {
                return new TomlFloat(double.PositiveInfinity);
            }

            if (token.SequenceEqual("-inf"))
            {
                return new TomlFloat(double.NegativeInfinity);
            }

            if (token.SequenceEqual("nan") || token.SequenceEqual("+nan") || token.SequenceEqual("-nan"))
            {
                return new TomlFloat(double.NaN);
            }

            // The prefix must be a lowercase b, o or x right after a leading 0, so a signed form
            // like +0x1 is not read as a radix number here.
            if (token.Length > 2 && token[0] == '0' && token[1] is 'b' or 'o' or 'x')
            {
                var radix = token[1] == 'b' ? 2 : token[1] == 'o' ? 8 : 16;
                return new TomlInteger(ParseRadixInteger(token[2..], radix, start));
            }

            var normalized = token.ToString();

            // Rejects leading zeros such as 01 and any underscore that is not between two digits.
            if (DecimalIntegerRegex().IsMatch(normalized))
            {
                // Underscores are removed first; a value outside the long range fails with
                // InvalidNumber.
                if (!long.TryParse(normalized.Replace("_", string.Empty, StringComparison.Ordinal), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
                {
                    Fail(TomlErrorKind.InvalidNumber, start);
                }

                return new TomlInteger(value);
            }

            // Requires digits on both sides of the dot, so 1. fails.
            if (FloatRegex().IsMatch(normalized))
            {
                // A value that overflows to infinity, such as 1e400, fails; infinity is reachable
                // only through the inf keywords.
                if (!double.TryParse(normalized.Replace("_", string.Empty, StringComparison.Ordinal), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || double.IsInfinity(value))
                {
                    Fail(TomlErrorKind.InvalidNumber, start);
                }

                return new TomlFloat(value);
            }

            // Reached by tokens no pattern accepts, such as 1e5x or 1__0.
            Fail(TomlErrorKind.InvalidNumber, start);
            return null!;
        }

        private long ParseRadixInteger(ReadOnlySpan<char> digits, int radix, int start)
        {
            // Underscores may not lead or trail, and a bare prefix such as 0x with no digits
            // fails.
            if (digits.Length == 0 || digits[0] == '_' || digits[^1] == '_')
            {
                Fail(TomlErrorKind.InvalidNumber, start);
            }

            var value = 0UL;
            var previousUnderscore = false;
            foreach (var c in digits)
            {
                if (c == '_')
                {
                    // Two underscores in a row fail, so an underscore always sits between two
                    // digits.
                    if (previousUnderscore)
                    {
                        Fail(TomlErrorKind.InvalidNumber, start);
                    }

                    previousUnderscore = true;
                    continue;
                }

                previousUnderscore = false;
                var digit = HexValue(c);
                // Rejects any digit the radix does not have, such as 8 in an octal number.
                if (digit < 0 || digit >= radix)
                {
                    Fail(TomlErrorKind.InvalidNumber, start);
                }

                // Checked before multiplying, so value * radix cannot overflow the ulong.
                if (value > long.MaxValue / (ulong)radix)
                {
                    Fail(TomlErrorKind.InvalidNumber, start);
                }

                value = value * (ulong)radix + (ulong)digit;
                // Checked after adding the digit: a value that passed the first check may still
                // exceed long.MaxValue once the digit is added.
                if (value > long.MaxValue)
                {
                    Fail(TomlErrorKind.InvalidNumber, start);
                }
            }

            return (long)value;
        }

        /// <summary>
        /// An optional sign, then 0 alone or a nonzero first digit, with single underscores allowed
        /// only between digits.
        /// </summary>
        [GeneratedRegex("^[+-]?(?:0|[1-9](?:_?[0-9])*)$", RegexOptions.CultureInvariant)]
        private static partial Regex DecimalIntegerRegex();

        /// <summary>
        /// Used only to decide whether a following space joins a date to a time.
        /// </summary>
        [GeneratedRegex("^[0-9]{4}-[0-9]{2}-[0-9]{2}$", RegexOptions.CultureInvariant)]
        private static partial Regex LocalDateRegex();

        /// <summary>
        /// The integer part follows the decimal-integer rules, then either a fraction with an
        /// optional exponent or an exponent alone.
        /// </summary>
        [GeneratedRegex("^[+-]?(?:0|[1-9](?:_?[0-9])*)(?:(?:\\.[0-9](?:_?[0-9])*)(?:[eE][+-]?[0-9](?:_?[0-9])*)?|[eE][+-]?[0-9](?:_?[0-9])*)$", RegexOptions.CultureInvariant)]
        private static partial Regex FloatRegex();

        /// <summary>
        /// The date is optional, and the conditional (?(year)[Tt ]) demands a T, t or space only
        /// when a date came first. Seconds are optional and the fraction may have any number of
        /// digits; ExplicitCapture keeps only the named groups.
        /// </summary>
        [GeneratedRegex("^(?:(?<year>[0-9]{4})-(?<month>[0-9]{2})-(?<day>[0-9]{2}))?(?:(?(year)[Tt ])(?<hour>[0-9]{2}):(?<minute>[0-9]{2})(?::(?<second>[0-9]{2})(?:\\.[0-9]+)?)?(?<offset>[Zz]|[+-](?<offhour>[0-9]{2}):(?<offminute>[0-9]{2}))?)?$", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
        private static partial Regex DateTimeRegex();

        // -- cursor and diagnostics ------------------------------------------------------

        private bool AtEnd => _pos >= _text.Length;

        /// <summary>
        /// '\0' at end of text matches none of the characters the callers look for.
        /// </summary>
        private char Peek() => _pos < _text.Length ? _text[_pos] : '\0';

        /// <summary>
        /// The match is ordinal, so keywords and delimiters must match exactly in case.
        /// </summary>
        private bool StartsWith(string s) => _text.AsSpan(_pos).StartsWith(s, StringComparison.Ordinal);

        /// <summary>
        /// Skips spaces and tabs only; newlines are left for the callers.
        /// </summary>
        private void SkipWhitespace()
        {
            while (!AtEnd && _text[_pos] is '\t' or ' ')
            {
                _pos++;
            }
        }

        /// <summary>
        /// Stops before LF or CRLF and leaves the line ending to the caller; a bare '\r' inside a
        /// comment fails as a control character.
        /// </summary>
        private void SkipComment()
        {
            _pos++; // '#'
            while (!AtEnd)
            {
                var c = _text[_pos];
                if (c == '\n' || (c == '\r' && _pos + 1 < _text.Length && _text[_pos + 1] == '\n'))
                {
                    return;
                }

                if (IsForbiddenControl(c))
                {
                    Fail(TomlErrorKind.ControlCharacter);
                }

                _pos++;
            }
        }

        /// <summary>
        /// End of text counts as a line end; otherwise exactly one LF or CRLF is consumed.
        /// </summary>
        private void ExpectLineEnd(TomlErrorKind kind = TomlErrorKind.UnexpectedCharacter)
        {
            if (AtEnd)
            {
                return;
            }

            switch (_text[_pos])
            {
                case '\n':
                    _pos++;
                    break;
                case '\r' when _pos + 1 < _text.Length && _text[_pos + 1] == '\n':
                    _pos += 2;
                    break;
                default:
                    // the caller's kind for trailing characters, "unexpected character" for a lone '\r'
                    Fail(_text[_pos] == '\r' ? TomlErrorKind.UnexpectedCharacter : kind);
                    break;
            }
        }

        /// <summary>
        /// Removes at most one newline, so any further blank lines stay part of the string.
        /// </summary>
        private void SkipOneNewline()
        {
            if (Peek() == '\n')
            {
                _pos++;
            }
            else if (StartsWith("\r\n"))
            {
                _pos += 2;
            }
        }

        /// <summary>
        /// Used between elements of arrays and inline tables, where values may span lines; a bare
        /// '\r' goes through ExpectLineEnd and fails with UnexpectedCharacter.
        /// </summary>
        private void SkipWhitespaceCommentsAndNewlines()
        {
            while (!AtEnd)
            {
                var c = _text[_pos];
                if (c is '\t' or '\n' or ' ')
                {
                    _pos++;
                }
                else if (c == '\r')
                {
                    ExpectLineEnd();
                }
                else if (c == '#')
                {
                    SkipComment();
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Fails at the cursor. [DoesNotReturn] lets flow analysis treat every call as the end of
        /// its branch.
        /// </summary>
        [DoesNotReturn]
        private void Fail(TomlErrorKind kind) => throw new ParseFailure(_pos, kind);

        /// <summary>
        /// Fails at an earlier position, such as the start of a header, key or string, so the
        /// reported line points at that construct.
        /// </summary>
        [DoesNotReturn]
        private static void Fail(TomlErrorKind kind, int position) => throw new ParseFailure(position, kind);

        /// <summary>
        /// Has a return type so it can be used as an expression, such as a switch-expression arm.
        /// </summary>
        [DoesNotReturn]
        private static T Fail<T>(TomlErrorKind kind, int position) => throw new ParseFailure(position, kind);
    }
}
