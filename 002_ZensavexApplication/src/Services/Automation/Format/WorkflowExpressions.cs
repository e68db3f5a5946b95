using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Lets an agent see, edit and reason about the expressions a workflow is made of.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why.</b> An LLM writes an expression as a string, and Zensavex has to read it back: to draw its references as edges, to find whoever a rename
/// broke, to show the person the literal and the hole cleanly apart. This is that reader. It understands exactly the dialect
/// <see cref="WorkflowExpressionEngine"/> evaluates — no more and no less — with positions an editor can use.
/// </para>
/// <para>
/// <b>The three kinds.</b> <b>Expression</b> — one well-formed <c>{{ … }}</c> covering the whole value. <b>Template</b> — any number of
/// <c>{{ … }}</c> holes in literal text; anything outside a hole is literal. <b>Dynamic scalar</b> — a whole <see cref="string"/> field that is
/// either plain text or <i>exactly</i> one hole with nothing around it; any other mixture is a problem, held at
/// <see cref="WorkflowExpressionErrorKind.DynamicScalar"/>. The same text therefore means two different things in two different fields, which
/// is why the kind is passed in rather than inferred.
/// </para>
/// <para>
/// <b>Never throws</b> on any non-null string, however broken, and never returns null. Syntax errors are values, and
/// <see cref="WorkflowExpressionParse.References"/> still holds whatever could be found — so <c>Valid</c> and the references can disagree, and
/// that is intended: a save must see the broken value through its references before it refuses it.
/// </para>
/// </remarks>
public static class WorkflowExpressions
{
    /// <summary>
    /// The deepest an expression may nest brackets and operators. Past this is a syntax error, because an agent-written expression must not be
    /// able to exhaust the stack of whatever process reads it.
    /// </summary>
    public const int MaxDepth = 100;

    /// <summary>The six reference roots, in the order the editor's autocomplete offers them.</summary>
    public static ImmutableArray<string> RootNames { get; } = ImmutableArray.Create("trigger", "nodes", "run", "vars", "target", "event");

    /// <summary>The words that mean something in an expression rather than naming something; the root names are not here.</summary>
    public static ImmutableArray<string> Keywords { get; } = ImmutableArray.Create("true", "false", "null", "and", "or", "not", "contains", "in");

    /// <summary>Parses <paramref name="value"/> the way the engine would read it, in the given kind.</summary>
    public static WorkflowExpressionParse Parse(WorkflowTextKind kind, string value)
        => kind switch
        {
            WorkflowTextKind.Expression => ParseExpression(value),
            WorkflowTextKind.Template => ParseTemplate(value),
            WorkflowTextKind.DynamicScalar => ParseDynamicScalar(value),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

    /// <summary>The same text as a <see cref="WorkflowTextKind.Expression"/>, surrounding whitespace included.</summary>
    public static WorkflowExpressionParse ParseExpression(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var c = new Collector(value);
        var (lo, hi) = Trimmed(value);
        if (hi - lo >= 2 && value[lo] == '{' && value[lo + 1] == '{')
        {
            var end = WorkflowExpressionLexer.FindHoleEnd(value, lo, out var openQuote);
            // FindHoleEnd gives the start of the closing }}, so end + 2 is the index just past it.
            // This holds only when that }} ends the trimmed value: for "  {{ a }} " lo is 2, end
            // is 7 and hi is 9.
            if (end + 2 == hi)
            {
                // The whole value, surrounding whitespace included, is the hole: the inside has to come out exactly as the Template grammar
                // would hand it back, or the same text would mean one expression as an Expression value and another as a hole of a Template.
                c.Hole(lo, end);
                return c.Result(WorkflowTextKind.Expression);
            }
            // The first }} came before the end, so the value holds more than one hole or text
            // after it; that case falls through and the whole value is parsed as one expression,
            // which then fails on the stray braces.
            if (end < 0)
            {
                c.Unclosed(lo, openQuote);
                return c.Result(WorkflowTextKind.Expression);
            }
        }

        // Not wrapped in braces: the whole raw value is the expression body, and the full span is
        // what an "empty" error marks.
        c.Region(0, value.Length, new WorkflowValueSpan(0, value.Length));
        return c.Result(WorkflowTextKind.Expression);
    }

    /// <summary>The same text as a <see cref="WorkflowTextKind.Template"/>: any number of holes in literal text.</summary>
    public static WorkflowExpressionParse ParseTemplate(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var c = new Collector(value);
        c.Template();
        return c.Result(WorkflowTextKind.Template);
    }

    /// <summary>
    /// The same text as a whole <see cref="string"/> field: either plain text or <i>exactly</i> one hole — the engine's
    /// <c>ResolveString</c> rule. Any other mixture is a problem at <see cref="WorkflowExpressionErrorKind.DynamicScalar"/>.
    /// </summary>
    public static WorkflowExpressionParse ParseDynamicScalar(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var c = new Collector(value);
        // Text with no {{ is plain text and is never tokenised, so it has no expressions, errors
        // or references.
        if (!value.Contains("{{", StringComparison.Ordinal))
        {
            return c.Result(WorkflowTextKind.DynamicScalar);
        }

        // The engine trims the value before looking for the holes, so whitespace around the one hole is allowed and is excluded from the
        // reference it contains: it is the engine's, not the hole's, to forgive.
        var (lo, hi) = Trimmed(value);
        var holes = c.Template();
        // Pure means the only hole starts at the first non-blank character and its }} ends at the
        // last one. Whitespace outside is allowed, text is not.
        var onePure = holes.Count == 1 && holes[0].Open == lo && holes[0].Close + 2 == hi;
        // When a hole is unclosed its extent is unknown, so calling the value a mixture could be
        // wrong; the Unclosed error already covers it.
        var unclosed = holes.Any(h => h.Close < 0);
        if (!onePure && !unclosed)
        {
            c.Error(
                WorkflowExpressionErrorKind.DynamicScalar,
                "This value is either plain text or exactly one {{ … }} with nothing around it.",
                new WorkflowValueSpan(lo, hi - lo));
        }

        // Unclosed is left to the Unclosed report alone: calling the whole value a mixture as well would say what is true twice.
        return c.Result(WorkflowTextKind.DynamicScalar);
    }

    /// <summary>Renames node <paramref name="oldId"/> to <paramref name="newId"/> everywhere it is referenced, splicing only the id tokens so the rest of the value is left byte for byte.</summary>
    public static string RenameNode(string value, WorkflowTextKind kind, string oldId, string newId)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(oldId);
        ArgumentNullException.ThrowIfNull(newId);
        // The new id has to survive a re-parse as one identifier token; otherwise the renamed
        // reference would read back as something else, or not at all.
        if (!WorkflowValueGrammar.IsIdShaped(newId))
        {
            throw new ArgumentException($"'{newId}' is not a node id.", nameof(newId));
        }

        // Renaming to the same id would rebuild an identical string; returning early keeps the
        // input instance.
        if (string.Equals(oldId, newId, StringComparison.Ordinal))
        {
            return value;
        }

        var output = new StringBuilder();
        // copied is the end of the last token already spliced; every span between two spliced
        // tokens is copied from the original value unchanged.
        var copied = 0;
        foreach (var reference in Parse(kind, value).References)
        {
            // Only a nodes reference carries a NodeIdSpan, so a run, vars or trigger path with the
            // same word as oldId in it is never rewritten.
            if (reference.NodeIdSpan is { } span && string.Equals(reference.NodeId, oldId, StringComparison.Ordinal))
            {
                // References come back in textual order with spans that do not overlap, so each
                // splice starts at or after copied and the Append count is never negative.
                output.Append(value, copied, span.Offset - copied).Append(newId);
                copied = span.End;
            }
        }

        // When no id token matched, copied stays 0 and the original string instance comes back, so
        // a caller can compare references to tell whether anything changed.
        return copied == 0
            ? value
            : output.Append(value, copied, value.Length - copied).ToString();
    }

    /// <summary>Every read that reads another node's output, in <paramref name="fields"/> order and textual order within a field.</summary>
    public static ImmutableArray<WorkflowDataReference> DataReferencesOf(IEnumerable<WorkflowTextField> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var found = ImmutableArray.CreateBuilder<WorkflowDataReference>();
        foreach (var field in fields)
        {
            foreach (var reference in Parse(field.Kind, field.Value).References)
            {
                if (reference.Root == WorkflowReferenceRoot.Nodes)
                {
                    found.Add(new WorkflowDataReference(field, reference));
                }
            }
        }

        return found.ToImmutable();
    }

    /// <summary>Everything in <paramref name="expression"/> between the one pair of braces that encloses it — the whole trimmed value when there is no pair.</summary>
    internal static string Body(string expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        var (lo, hi) = Trimmed(expression);
        if (hi - lo >= 2 && expression[lo] == '{' && expression[lo + 1] == '{')
        {
            var end = WorkflowExpressionLexer.FindHoleEnd(expression, lo, out _);
            if (end + 2 == hi)
            {
                // Trimmed is used again on the inside so "{{  x  }}" yields "x"; bodyLo and bodyHi
                // are relative to the substring and are shifted back by lo + 2.
                var (bodyLo, bodyHi) = Trimmed(expression[(lo + 2)..end]);
                return expression[(lo + 2 + bodyLo)..(lo + 2 + bodyHi)];
            }
        }

        // A value not wholly enclosed in one hole is returned trimmed but otherwise as written,
        // braces included.
        return expression[lo..hi];
    }

    /// <summary>
    /// <paramref name="text"/> as one expression string literal: quoted, with quotes, backslashes, line breaks and other control characters
    /// each as the escape the lexer reads back, so the literal holds the same text when it is re-parsed. The ordinary characters are left
    /// exactly as written, since a <c>}}</c> inside a quoted literal is not a hole at all (<see cref="WorkflowExpressionLexer.FindHoleEnd"/>).
    /// </summary>
    internal static string StringLiteral(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The capacity covers the two quotes; escapes only make the builder grow past it.
        var result = new StringBuilder(text.Length + 2).Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '"':
                    result.Append("\\\"");
                    break;
                case '\\':
                    result.Append("\\\\");
                    break;
                case '\n':
                    result.Append("\\n");
                    break;
                case '\r':
                    result.Append("\\r");
                    break;
                case '\t':
                    result.Append("\\t");
                    break;
                case '\b':
                    result.Append("\\b");
                    break;
                case '\f':
                    result.Append("\\f");
                    break;
                default:
                    if (char.IsControl(c))
                    {
                        result.Append(CultureInfo.InvariantCulture, $"\\u{(int)c:x4}");
                    }
                    else
                    {
                        result.Append(c);
                    }

                    break;
            }
        }

        return result.Append('"').ToString();
    }

    /// <summary>The span of every closed <c>{{ … }}</c> hole in <paramref name="value"/> — what the canvas greys out.</summary>
    internal static ImmutableArray<WorkflowValueSpan> HoleSpans(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var spans = ImmutableArray.CreateBuilder<WorkflowValueSpan>();
        foreach (var hole in ScanHoles(value))
        {
            if (hole.Close >= 0)
            {
                // Close is the start of }}, so the span length adds 2 to cover both closing
                // braces.
                spans.Add(new WorkflowValueSpan(hole.Open, hole.Close + 2 - hole.Open));
            }
        }

        return spans.ToImmutable();
    }

    /// <summary>Every <c>{{</c> found by string search, with the start of its closing <c>}}</c> (negative when there is none) and the position of the quote still open when the value ran out (negative when it ended elsewhere).</summary>
    private static List<HoleSpan> ScanHoles(string value)
    {
        var holes = new List<HoleSpan>();
        var at = 0;
        // The loop always moves at forward (to end + 2 or openQuote + 1), so it ends on any input.
        while ((at = value.IndexOf("{{", at, StringComparison.Ordinal)) >= 0)
        {
            var end = WorkflowExpressionLexer.FindHoleEnd(value, at, out var openQuote);
            holes.Add(new HoleSpan(at, end, openQuote));
            if (end < 0)
            {
                // An unclosed hole with no open quote runs to the end of the value. One left unclosed by an open quote is scanned again past
                // that quote, so a hole after it is still found.
                if (openQuote < 0)
                {
                    // With no open quote the hole took everything to the end of the value, so no
                    // later {{ can exist outside it.
                    break;
                }

                // Searching again just after the open quote makes a {{ written later in the value
                // count as a hole of its own, even though the unclosed quote swallowed it inside
                // the earlier hole.
                at = openQuote + 1;
            }
            else
            {
                // Searching resumes after the closing }}, so a {{ inside a closed hole never
                // starts a second hole.
                at = end + 2;
            }
        }

        return holes;
    }

    private static (int Lo, int Hi) Trimmed(string value)
    {
        var lo = 0;
        var hi = value.Length;
        // Blank is the lexer's notion, so trimming here agrees with how the tokeniser skips
        // whitespace.
        while (lo < hi && WorkflowExpressionLexer.IsBlank(value[lo]))
        {
            lo++;
        }

        while (hi > lo && WorkflowExpressionLexer.IsBlank(value[hi - 1]))
        {
            hi--;
        }

        return (lo, hi);
    }

    private static WorkflowReferenceRoot? RootOf(string name)
        => name switch
        {
            "trigger" => WorkflowReferenceRoot.Trigger,
            "nodes" => WorkflowReferenceRoot.Nodes,
            "run" => WorkflowReferenceRoot.Run,
            "vars" => WorkflowReferenceRoot.Vars,
            "target" => WorkflowReferenceRoot.Target,
            "event" => WorkflowReferenceRoot.Event,
            _ => null,
        };

    /// <summary>One <c>{{ … }}</c>: where it is, and where its closing <c>}}</c> starts (negative when there is none) — plus the position of the quote still open in it (negative when it ended elsewhere).</summary>
    private readonly record struct HoleSpan(int Open, int Close, int OpenQuote);

    /// <summary>Accumulates what one value parses into: its expressions, its errors and the references found in either.</summary>
    private sealed class Collector
    {
        private readonly string value;
        private readonly ImmutableArray<WorkflowExpression>.Builder expressions = ImmutableArray.CreateBuilder<WorkflowExpression>();
        private readonly List<WorkflowExpressionError> errors = [];
        private readonly ImmutableArray<WorkflowReference>.Builder references = ImmutableArray.CreateBuilder<WorkflowReference>();

        public Collector(string value) => this.value = value;

        /// <summary>Parses each hole, reporting an unterminated one where the holes are known to be read at all (a template's), and hands back every <c>{{</c> in the value for the caller's grammar rule.</summary>
        public List<HoleSpan> Template()
        {
            var holes = WorkflowExpressions.ScanHoles(value);
            foreach (var hole in holes)
            {
                if (hole.Close < 0)
                {
                    Unclosed(hole.Open, hole.OpenQuote);
                }
                else
                {
                    Hole(hole.Open, hole.Close);
                }
            }

            return holes;
        }

        /// <summary>Parses one hole's <i>inside</i> as an expression, spanning the whole <c>{{ … }}</c>.</summary>
        public void Hole(int open, int close)
            => Region(open + 2, close, new WorkflowValueSpan(open, close + 2 - open));

        /// <summary>An unterminated hole: what was written inside is still scanned, so an expression the person is half way through surfaces its references.</summary>
        public void Unclosed(int open, int openQuote)
        {
            // Tokenised to the end of the value because the hole has no known close; lexical
            // errors are thrown away so the only report is the Unclosed one.
            ScanReferences(WorkflowExpressionLexer.Tokenize(value, open + 2, value.Length, []));

            Error(
                WorkflowExpressionErrorKind.Syntax,
                openQuote >= 0
                    ? "This {{ is not closed: a quote inside it opens a string that never ends."
                    : "This {{ is not closed: end it with }}, or write a literal {{ as {{ \"{{\" }}.",
                new WorkflowValueSpan(open, 2));
        }

        public void Region(int start, int end, WorkflowValueSpan emptySpan)
        {
            var lexicalErrors = new List<WorkflowExpressionError>();
            var tokens = WorkflowExpressionLexer.Tokenize(value, start, end, lexicalErrors);
            ScanReferences(tokens);
            // A single token is only the End token, so the region holds nothing but whitespace.
            if (tokens.Length == 1)
            {
                Error(
                    WorkflowExpressionErrorKind.Syntax,
                    emptySpan.Length > 0 && value[emptySpan.Offset] == '{' ? "This {{ }} is empty: put an expression in it." : "The expression is empty.",
                    emptySpan);
                return;
            }

            var result = new Parser(value, tokens).TryParse(out var expression, out var error);
            if (result)
            {
                expressions.Add(expression!);
                return;
            }

            // The parser error wins over lexical ones. A null error means an Error token stopped
            // the parse, so the first lexical error stands for it; only one error is recorded per
            // region.
            if (error is not null)
            {
                errors.Add(error);
            }
            else if (lexicalErrors.Count > 0)
            {
                errors.Add(lexicalErrors[0]);
            }
        }

        public void Error(WorkflowExpressionErrorKind kind, string message, WorkflowValueSpan span) => errors.Add(new WorkflowExpressionError(kind, message, span));

        public WorkflowExpressionParse Result(WorkflowTextKind kind)
            => new(
                kind,
                value,
                expressions.ToImmutable(),
                [.. errors.OrderBy(e => e.Span.Offset)],
                references.ToImmutable());

        /// <summary>
        /// Collects the references in a region's tokens. A reference needs to be whole and the root has to be one the engine knows, so there
        /// is no risk of calling something a reference that the engine would read differently: anything else is just a name. References
        /// enclosed deeper than <see cref="MaxDepth"/> brackets are skipped.
        /// </summary>
        private void ScanReferences(ImmutableArray<WorkflowToken> tokens)
        {
            var (match, depth) = MatchBrackets(tokens);
            for (var i = 0; i < tokens.Length; i++)
            {
                var token = tokens[i];
                if (token.Kind != WorkflowTokenKind.Identifier)
                {
                    continue;
                }

                if (i > 0 && tokens[i - 1].Kind == WorkflowTokenKind.Dot)
                {
                    // A name after a dot is a member name. A root is still never taken for one: the engine reads a.trigger as member trigger,
                    // and calling it a reference there would point at a root that is not being read.
                    continue;
                }

                // depth[i] counts the open brackets before the token, so a reference nested more
                // than MaxDepth brackets deep is dropped, just as the parser would have rejected
                // it.
                if (RootOf(token.Text) is not { } root || depth[i] > MaxDepth)
                {
                    continue;
                }

                var index = i + 1;
                string? nodeId = null;
                WorkflowValueSpan? nodeIdSpan = null;
                if (root == WorkflowReferenceRoot.Nodes)
                {
                    // Indexing i + 2 is safe: the token list always ends with an End token, and an
                    // Identifier is never that last token.
                    if (tokens[index].Kind != WorkflowTokenKind.Dot || tokens[index + 1].Kind != WorkflowTokenKind.Identifier)
                    {
                        // A bare 'nodes' with no id is no reference at all; the parser reports it
                        // as a syntax error.
                        continue;
                    }

                    nodeId = tokens[index + 1].Text;
                    nodeIdSpan = tokens[index + 1].Span;
                    index += 2;
                }

                var path = new StringBuilder();
                while (true)
                {
                    // The path is built from dotted names and bracket contents; a dot followed by
                    // a non-name ends the path there instead of failing, so half-written text
                    // still yields a reference.
                    if (tokens[index].Kind == WorkflowTokenKind.Dot && tokens[index + 1].Kind == WorkflowTokenKind.Identifier)
                    {
                        if (path.Length > 0)
                        {
                            path.Append('.');
                        }

                        path.Append(tokens[index + 1].Text);
                        index += 2;
                    }
                    else if (tokens[index].Kind == WorkflowTokenKind.LeftBracket && match[index] >= 0)
                    {
                        // The bracket's inner text is copied raw and trimmed, for example
                        // nodes.A1.items[ 0 ].name gives the path "items[0].name".
                        path.Append('[').Append(value[tokens[index].Span.End..tokens[match[index]].Span.Offset].Trim()).Append(']');
                        index = match[index] + 1;
                    }
                    else
                    {
                        break;
                    }
                }

                var start = token.Span.Offset;
                // index has passed the last token that belonged to the reference, so index - 1 is
                // where its span ends.
                var endToken = tokens[index - 1];
                var whole = new WorkflowValueSpan(start, endToken.Span.End - start);
                references.Add(new WorkflowReference(root, nodeId, path.ToString(), value[whole.Offset..(whole.Offset + whole.Length)], whole, nodeIdSpan));
            }
        }

        /// <summary>Matches each bracket to its partner and records how deeply each token is enclosed in some.</summary>
        private static (int[] Match, int[] Depth) MatchBrackets(ImmutableArray<WorkflowToken> tokens)
        {
            var match = new int[tokens.Length];
            var depth = new int[tokens.Length];
            Array.Fill(match, -1);
            var open = new Stack<int>();
            for (var i = 0; i < tokens.Length; i++)
            {
                // The depth is taken before a [ is pushed, so a bracket has the depth of its
                // surroundings and its contents are one deeper.
                depth[i] = open.Count;
                if (tokens[i].Kind == WorkflowTokenKind.LeftBracket)
                {
                    open.Push(i);
                }
                else if (tokens[i].Kind == WorkflowTokenKind.RightBracket && open.TryPop(out var partner))
                {
                    match[partner] = i;
                }
            }

            return (match, depth);
        }
    }

    /// <summary>Recursive descent over one region's tokens.</summary>
    private sealed class Parser(string value, ImmutableArray<WorkflowToken> tokens)
    {
        private int position;
        private int depth;

        private const string ExpectedValue = "Expected a value";
        private const string NoArithmetic = "'-' only starts a negative number, as in -1: an expression does no arithmetic.";

        public bool TryParse(out WorkflowExpression? expression, out WorkflowExpressionError? error)
        {
            try
            {
                expression = Coalesce();
                if (Peek.Kind != WorkflowTokenKind.End)
                {
                    throw Unexpected(Peek, "Expected an operator or the end of the expression");
                }

                error = null;
                return true;
            }
            catch (Stop stop)
            {
                expression = null;
                error = stop.Error;
                return false;
            }
        }

        private WorkflowToken Peek => tokens[position];

        private WorkflowToken Next() => tokens[position++];

        private WorkflowExpression Coalesce()
        {
            // Each Coalesce level counts as one step of nesting; parentheses, list elements and
            // bracket indexes all come back through here, so MaxDepth bounds the recursion.
            Deeper();
            var start = Peek.Span.Offset;
            var left = Or();
            while (Peek.Kind == WorkflowTokenKind.Coalesce)
            {
                Next();
                left = Binary(WorkflowBinaryOperator.Coalesce, left, Or(), start);
            }

            // Depth is restored on the way out; a Stop exception ends the whole parse, so it never
            // needs restoring on failure.
            depth--;
            return left;
        }

        private void Deeper()
        {
            if (++depth > MaxDepth)
            {
                throw Fail($"This expression nests deeper than {MaxDepth} levels.", Peek.Span);
            }
        }

        private WorkflowExpression Or()
        {
            var start = Peek.Span.Offset;
            var left = And();
            while (Peek.Kind == WorkflowTokenKind.OrOr || Peek.Is("or"))
            {
                Next();
                left = Binary(WorkflowBinaryOperator.Or, left, And(), start);
            }

            return left;
        }

        private WorkflowExpression And()
        {
            var start = Peek.Span.Offset;
            var left = Not();
            while (Peek.Kind == WorkflowTokenKind.AndAnd || Peek.Is("and"))
            {
                Next();
                left = Binary(WorkflowBinaryOperator.And, left, Not(), start);
            }

            return left;
        }

        private WorkflowExpression Not()
        {
            if (Peek.Kind != WorkflowTokenKind.Bang && !Peek.Is("not"))
            {
                return Comparison();
            }

            var start = Next().Span.Offset;
            Deeper();
            // Not calls itself for each prefix, so a run of not and ! is bounded by Deeper as
            // well.
            var operand = Not();
            depth--;
            return new WorkflowNotExpression(operand, SpanFrom(start));
        }

        private WorkflowExpression Comparison()
        {
            var start = Peek.Span.Offset;
            var left = Primary();
            if (ComparisonOperator(Peek) is not { } op)
            {
                return left;
            }

            Next();
            var right = Primary();
            // After one comparison a second operator is rejected instead of left for the caller,
            // so a == b == c gets this message rather than a generic one.
            if (ComparisonOperator(Peek) is not null)
            {
                throw Fail("Comparisons do not chain: put one of them in parentheses.", Peek.Span);
            }

            return Binary(op, left, right, start);
        }

        private static WorkflowBinaryOperator? ComparisonOperator(WorkflowToken token)
            => token.Kind switch
            {
                WorkflowTokenKind.Equal => WorkflowBinaryOperator.Equal,
                WorkflowTokenKind.NotEqual => WorkflowBinaryOperator.NotEqual,
                WorkflowTokenKind.Less => WorkflowBinaryOperator.Less,
                WorkflowTokenKind.LessOrEqual => WorkflowBinaryOperator.LessOrEqual,
                WorkflowTokenKind.Greater => WorkflowBinaryOperator.Greater,
                WorkflowTokenKind.GreaterOrEqual => WorkflowBinaryOperator.GreaterOrEqual,
                WorkflowTokenKind.Identifier when token.Is("contains") => WorkflowBinaryOperator.Contains,
                WorkflowTokenKind.Identifier when token.Is("in") => WorkflowBinaryOperator.In,
                _ => null,
            };

        private WorkflowExpression Primary()
        {
            var token = Peek;
            switch (token.Kind)
            {
                case WorkflowTokenKind.String:
                    Next();
                    return new WorkflowLiteralExpression(WorkflowLiteralKind.String, token.Text, token.Span);
                case WorkflowTokenKind.Number:
                    Next();
                    return new WorkflowLiteralExpression(WorkflowLiteralKind.Number, token.Text, token.Span);
                case WorkflowTokenKind.Minus:
                    // Only ever the sign of a negative number written right against it: the engine does no arithmetic.
                    var number = tokens[position + 1];
                    // The number must start right where the '-' ends, so "- 1" is refused as
                    // arithmetic while "-1" is a literal.
                    if (number.Span.Offset == token.Span.End && number.Kind == WorkflowTokenKind.Number)
                    {
                        position += 2;
                        var negated = new WorkflowValueSpan(token.Span.Offset, number.Span.End - token.Span.Offset);
                        return new WorkflowLiteralExpression(WorkflowLiteralKind.Number, "-" + number.Text, negated);
                    }

                    // An error token right after the '-' was already reported by the lexer.
                    if (number.Span.Offset == token.Span.End && number.Kind == WorkflowTokenKind.Error)
                    {
                        throw new Stop(null);
                    }

                    throw Fail(NoArithmetic, token.Span);
                case WorkflowTokenKind.LeftParen:
                    Next();
                    var inner = Coalesce();
                    Close(token, WorkflowTokenKind.RightParen);
                    return inner;
                case WorkflowTokenKind.LeftBracket:
                    return List();
                case WorkflowTokenKind.Identifier:
                    return Name();
                case WorkflowTokenKind.Error:
                    // A lexical error was already reported with a better message than whatever the parser would say here.
                    throw new Stop(null);
                default:
                    throw Unexpected(token, ExpectedValue);
            }
        }

        private WorkflowExpression List()
        {
            var open = Next();
            var elements = ImmutableArray.CreateBuilder<WorkflowExpression>();
            if (Peek.Kind != WorkflowTokenKind.RightBracket)
            {
                elements.Add(Coalesce());
                while (Peek.Kind == WorkflowTokenKind.Comma)
                {
                    Next();
                    elements.Add(Coalesce());
                }
            }

            // orComma only changes the message, since a list can also go on with a comma.
            var close = Close(open, WorkflowTokenKind.RightBracket, orComma: true);
            return new WorkflowListExpression(elements.ToImmutable(), new WorkflowValueSpan(open.Span.Offset, close.Span.End - open.Span.Offset));
        }

        private WorkflowExpression Name()
        {
            var token = Peek;
            switch (token.Text)
            {
                case "true":
                case "false":
                    Next();
                    return new WorkflowLiteralExpression(WorkflowLiteralKind.Boolean, token.Text, token.Span);
                case "null":
                    Next();
                    return new WorkflowLiteralExpression(WorkflowLiteralKind.Null, token.Text, token.Span);
            }

            // Roots are tried before keywords; true, false and null were handled above.
            if (RootOf(token.Text) is { } root)
            {
                return Reference(root);
            }

            if (Keywords.Contains(token.Text, StringComparer.Ordinal))
            {
                throw Unexpected(token, ExpectedValue);
            }

            // This matches without regard to case only to suggest a spelling: "True" is told to
            // write 'true'; it is never accepted.
            if (RootNames.Concat(Keywords).FirstOrDefault(w => string.Equals(w, token.Text, StringComparison.OrdinalIgnoreCase)) is { } written)
            {
                throw Fail($"'{token.Text}' is not a name an expression knows: names are case-sensitive — write '{written}'.", token.Span);
            }

            throw Fail($"'{token.Text}' is not a name an expression knows: a reference starts with trigger, nodes, run, vars, target or event.", token.Span);
        }

        private WorkflowExpression Reference(WorkflowReferenceRoot root)
        {
            var rootToken = Next();
            string? nodeId = null;
            if (root == WorkflowReferenceRoot.Nodes)
            {
                // Both the dot and the id are checked before anything is consumed, so the error
                // points at 'nodes' itself.
                if (Peek.Kind != WorkflowTokenKind.Dot || tokens[position + 1].Kind != WorkflowTokenKind.Identifier)
                {
                    throw Fail("'nodes' is followed by '.' and a node id, as in nodes.A1.output.", rootToken.Span);
                }

                Next();
                nodeId = Next().Text;
            }

            var segments = ImmutableArray.CreateBuilder<WorkflowPathSegment>();
            while (true)
            {
                if (Peek.Kind == WorkflowTokenKind.Dot)
                {
                    var dot = Next();
                    if (Peek.Kind != WorkflowTokenKind.Identifier)
                    {
                        throw Unexpected(Peek, "Expected a name after '.'");
                    }

                    var name = Next();
                    segments.Add(new WorkflowPathSegment(name.Text, null, new WorkflowValueSpan(dot.Span.Offset, name.Span.End - dot.Span.Offset)));
                }
                else if (Peek.Kind == WorkflowTokenKind.LeftBracket)
                {
                    var open = Next();
                    var index = Coalesce();
                    var close = Close(open, WorkflowTokenKind.RightBracket);
                    segments.Add(new WorkflowPathSegment(null, index, new WorkflowValueSpan(open.Span.Offset, close.Span.End - open.Span.Offset)));
                }
                else
                {
                    break;
                }
            }

            return new WorkflowReferenceExpression(root, nodeId, segments.ToImmutable(), SpanFrom(rootToken.Span.Offset));
        }

        private WorkflowBinaryExpression Binary(WorkflowBinaryOperator op, WorkflowExpression left, WorkflowExpression right, int start)
            => new(op, left, right, SpanFrom(start));

        /// <summary>
        /// The span runs to the end of the last token consumed, so it never includes trailing
        /// whitespace.
        /// </summary>
        private WorkflowValueSpan SpanFrom(int start) => new(start, tokens[position - 1].Span.End - start);

        private WorkflowToken Close(WorkflowToken open, WorkflowTokenKind closing, bool orComma = false)
        {
            if (Peek.Kind == closing)
            {
                return Next();
            }

            // An error token is already the report for the same characters, and 'unexpected '⚡'' is less useful than the one that names them.
            if (Peek.Kind == WorkflowTokenKind.Error)
            {
                throw new Stop(null);
            }

            var symbol = closing == WorkflowTokenKind.RightParen ? ")" : "]";
            if (Peek.Kind == WorkflowTokenKind.End)
            {
                throw Fail($"'{open.Text}' is not closed: add '{symbol}'.", open.Span);
            }

            throw Fail($"Expected {(orComma ? "',' or " : "")}'{symbol}', found {Describe(Peek)}.", Peek.Span);
        }

        private Stop Unexpected(WorkflowToken token, string expected)
        {
            switch (token.Kind)
            {
                case WorkflowTokenKind.Error:
                    // Already reported with a better message than anything here would say about an unrecognised character.
                    return new Stop(null);
                case WorkflowTokenKind.Minus:
                    return Fail(NoArithmetic, token.Span);
                case WorkflowTokenKind.RightParen:
                    return Fail("')' has no matching '('.", token.Span);
                // When a value is expected a stray ] most often closes an empty slot, as in
                // "[1,]", so it gets the generic message instead of "no matching".
                case WorkflowTokenKind.RightBracket when expected != ExpectedValue:
                    return Fail("']' has no matching '['.", token.Span);
                default:
                    return Fail($"{expected}, found {Describe(token)}.", token.Span);
            }
        }

        private static Stop Fail(string message, WorkflowValueSpan span) => new(new WorkflowExpressionError(WorkflowExpressionErrorKind.Syntax, message, span));

        private string Describe(WorkflowToken token)
            => token.Kind != WorkflowTokenKind.End ? $"'{value[token.Span.Offset..(token.Span.Offset + token.Span.Length)]}'" : "the end";

        /// <summary>Carries one error out of the grammar; <see langword="null"/> when the lexical errors already said what is wrong.</summary>
        private sealed class Stop(WorkflowExpressionError? error) : Exception
        {
            public WorkflowExpressionError? Error { get; } = error;
        }
    }
}
