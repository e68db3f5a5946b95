using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Writes one <see cref="YamlDocument"/> as canonical YAML text and checks it before returning it.
/// </summary>
/// <remarks>
/// Before returning, the writer re-reads its own text and requires the result to equal
/// the document it was given. Any disagreement is a <see cref="YamlWriteException"/>
/// instead of a string.
///
/// The text holds no byte order mark and uses LF line ends only.
/// </remarks>
public static class CanonicalYamlWriter
{
    /// <summary>
    /// Returns canonical text only when it reads back as the same document; every other outcome
    /// throws YamlWriteException, so a null return never happens.
    /// </summary>
    public static string Write(YamlDocument document, YamlWriteRules rules)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(rules);

        // A tree nested too deeply is refused before it is written or read back.
        if (Depth(document.Root) > 100)
        {
            throw new YamlWriteException(
                "The document is nested more than 100 levels deep.");
        }

        // Ordering runs before emitting so the read-back is compared with the reordered tree, not
        // the caller's. The cast holds because Order returns a mapping for a mapping root.
        var root = (YamlMapping)Order(document.Root, YamlPath.Root, rules);
        var text = new Emitter(rules).Document(root);

        // A lone half of a surrogate pair has no UTF-8 bytes: the check below would pass
        // it, but the file that followed would not carry it. A whole pair is left alone.
        if (HasLoneSurrogate(text))
        {
            throw new YamlWriteException(
                "The canonical text holds a character that UTF-8 cannot encode.",
                text: text);
        }

        // The text is parsed by the same reader that will later load the file, so anything the
        // emitter spelled ambiguously shows up here and not at load time.
        var reRead = YamlEventReader.Read(text);
        if (reRead.Document is null || reRead.HasErrors)
        {
            throw new YamlWriteException(
                "The canonical text does not read back as YAML.",
                reRead.Diagnostics,
                text: text);
        }

        // The comparison is made against the ordered root, because the read-back follows the
        // emitted order and not the document's original entry order.
        var divergence = Mismatch(root, reRead.Document.Root, rules);
        if (divergence is not null)
        {
            throw new YamlWriteException(
                "The canonical text reads back as a different document.",
                path: divergence,
                text: text);
        }

        return text;
    }

    // ----- The model this writer accepts ---------------------------------------------

    /// <summary>
    /// Applies the rules' ordering to copies of the mappings the rules name, at any
    /// depth. Anything else is handed through unchanged.
    /// </summary>
    private static YamlNode Order(YamlNode node, YamlPath path, YamlWriteRules rules)
    {
        if (node is YamlMapping mapping)
        {
            var moved = rules.OrderEntries(path, mapping);
            // The rules may only reorder. An entry that is added, dropped, repeated or copied
            // would change the document without the read-back noticing, since the read-back
            // compares against this result.
            if (!IsPermutation(mapping.Entries, moved))
            {
                throw new YamlWriteException(
                    "The write rules returned entries that are not a reordering of the mapping's own.",
                    path: path);
            }

            // Comparing by reference means a reordered mapping counts as changed even when every
            // child stays the same, so it still gets a new copy.
            var changed = !moved.SequenceEqual(mapping.Entries, ReferenceEquals);
            var entries = ImmutableArray.CreateBuilder<YamlEntry>(moved.Length);
            foreach (var entry in moved)
            {
                // Comments lifted from an empty child are appended after the entry's own leading
                // comments. For example, an entry with one comment whose empty value held two ends
                // up with three, in that order.
                var value = LiftComments(Order(entry.Value, path.Append(entry.Key.Value), rules), out var lifted);
                changed |= !ReferenceEquals(value, entry.Value);

                // Only a changed value gains comments — one left as it was keeps its own,
                // and its entry is returned unchanged.
                entries.Add(ReferenceEquals(value, entry.Value)
                    ? entry
                    : entry with { Value = value, LeadingComments = entry.LeadingComments.AddRange(lifted) });
            }

            // An untouched subtree keeps its original instance, so the ReferenceEquals checks one
            // level up still report it as unchanged.
            return changed ? mapping with { Entries = entries.MoveToImmutable() } : mapping;
        }

        if (node is YamlSequence sequence)
        {
            var changed = false;
            var items = ImmutableArray.CreateBuilder<YamlItem>(sequence.Items.Length);
            for (var i = 0; i < sequence.Items.Length; i++)
            {
                var item = sequence.Items[i];
                // Sequence items are never reordered; only their values are recursed into, with
                // the index as the path step.
                var value = LiftComments(Order(item.Value, path.Append(i), rules), out var lifted);
                changed |= !ReferenceEquals(value, item.Value);

                items.Add(ReferenceEquals(value, item.Value)
                    ? item
                    : item with { Value = value, LeadingComments = item.LeadingComments.AddRange(lifted) });
            }

            return changed ? sequence with { Items = items.MoveToImmutable() } : sequence;
        }

        return node;
    }

    /// <summary>
    /// Empties an empty collection's own comments and returns them, so the comments can
    /// be put back where the collection now reads.
    /// </summary>
    /// <remarks>
    /// An empty collection is written inline and cannot carry comments, so they move to
    /// the entry or item that holds it instead of being lost.
    /// </remarks>
    private static YamlNode LiftComments(YamlNode value, out ImmutableArray<string> lifted)
    {
        // Only an empty collection with comments is rewritten. A non-empty one keeps its dangling
        // comments, because block form can print them after its last child.
        switch (value)
        {
            case YamlMapping { Entries.IsEmpty: true, DanglingComments: { IsEmpty: false } dangling } mapping:
                lifted = dangling;
                return mapping with { DanglingComments = ImmutableArray<string>.Empty };
            case YamlSequence { Items.IsEmpty: true, DanglingComments: { IsEmpty: false } dangling } sequence:
                lifted = dangling;
                return sequence with { DanglingComments = ImmutableArray<string>.Empty };
            default:
                lifted = [];
                return value;
        }
    }

    private static bool IsPermutation(ImmutableArray<YamlEntry> own, ImmutableArray<YamlEntry> ordered)
    {
        // A default (uninitialised) array from the rules is rejected here before Length is read,
        // since reading Length on it would throw.
        if (ordered.IsDefault || ordered.Length != own.Length)
        {
            return false;
        }

        // Each returned entry must be one the mapping actually holds, exactly once.
        var remaining = new HashSet<YamlEntry>(own, ReferenceEqualityComparer.Instance);
        // Remove returns false for an entry that was already removed or never held, so a duplicate
        // or a foreign entry stops the check at once.
        return ordered.All(remaining.Remove);
    }

    /// <summary>Whether the text holds a char that cannot travel on its own.</summary>
    /// <remarks>
    /// .NET's UTF-8 encoder substitutes U+FFFD for a lone half of a pair, so the file
    /// would hold a value that did not survive the trip, with nothing to show it.
    /// </remarks>
    internal static bool HasLoneSurrogate(string text)
    {
        // Any surrogate not consumed as the first half of a valid pair is lone. That covers a low
        // half first, a high half at the end, and a high half followed by a non-low char.
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                i++; // A whole pair survives the encoder.
            }
            else if (char.IsSurrogate(text[i]))
            {
                return true;
            }
        }

        return false;
    }

    // ----- The read-back --------------------------------------------------------------

    /// <summary>
    /// The deepest nesting of collections under <paramref name="root"/>, counting the
    /// root as one. Counting stops as soon as it passes 100.
    /// </summary>
    private static int Depth(YamlNode root)
    {
        var deepest = 0;
        var pending = new Stack<(YamlNode Node, int Depth)>();
        pending.Push((root, 1));

        while (pending.Count > 0)
        {
            var (node, depth) = pending.Pop();
            if (node is YamlScalar)
            {
                continue;
            }

            // Scalars are skipped before this update, so a mapping holding only scalars counts as
            // depth 1 and its scalar children add nothing.
            deepest = Math.Max(deepest, depth);
            // Stopping early keeps the walk bounded on very deep trees; the caller only needs to
            // know the depth passed 100.
            if (deepest > 100)
            {
                return deepest;
            }

            // An explicit stack is used instead of recursion, so a very deep tree cannot overflow
            // the call stack while it is being measured.
            foreach (var child in node switch
            {
                YamlMapping mapping => mapping.Entries.Select(e => e.Value),
                YamlSequence sequence => sequence.Items.Select(i => i.Value),
                _ => Enumerable.Empty<YamlNode>(),
            })
            {
                pending.Push((child, depth + 1));
            }
        }

        return deepest;
    }

    /// <summary>
    /// Compares two documents the way the writer means them to be read back: by what
    /// they hold, position by position, and by whether each scalar reads as text.
    /// Returns the first path at which they differ, or <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Keys, comments and entry order are compared exactly; a key renamed, an entry
    /// dropped, an order changed or a scalar read back as a different kind is a mismatch.
    /// </remarks>
    internal static YamlPath? Mismatch(YamlNode expected, YamlNode actual, YamlWriteRules rules)
        => Mismatch(expected, actual, YamlPath.Root, rules);

    private static YamlPath? Mismatch(YamlNode expected, YamlNode actual, YamlPath path, YamlWriteRules rules)
    {
        switch (expected)
        {
            case YamlScalar e when actual is YamlScalar a:
                // The kind is looked up at the expected path, so the rules type the read-back by
                // where the scalar sits, not by what it turned into.
                return SameScalar(e, a, rules.KindOf(path, e)) ? null : path;

            case YamlMapping e when actual is YamlMapping a:
                // Lengths are checked first so the index loop below never reads past the shorter
                // side.
                if (e.Entries.Length != a.Entries.Length || !SameComments(e.DanglingComments, a.DanglingComments))
                {
                    return path;
                }

                for (var i = 0; i < e.Entries.Length; i++)
                {
                    var entry = e.Entries[i];
                    var pair = a.Entries[i];
                    var field = path.Append(entry.Key.Value);

                    if (!string.Equals(entry.Key.Value, pair.Key.Value, StringComparison.Ordinal)
                        || !SameComments(entry.LeadingComments, pair.LeadingComments)
                        || !string.Equals(entry.TrailingComment, pair.TrailingComment, StringComparison.Ordinal))
                    {
                        return field;
                    }

                    if (Mismatch(entry.Value, pair.Value, field, rules) is { } below)
                    {
                        return below;
                    }
                }

                return null;

            case YamlSequence e when actual is YamlSequence a:
                if (e.Items.Length != a.Items.Length || !SameComments(e.DanglingComments, a.DanglingComments))
                {
                    return path;
                }

                for (var i = 0; i < e.Items.Length; i++)
                {
                    var item = e.Items[i];
                    var pair = a.Items[i];
                    var position = path.Append(i);

                    if (!SameComments(item.LeadingComments, pair.LeadingComments)
                        || !string.Equals(item.TrailingComment, pair.TrailingComment, StringComparison.Ordinal))
                    {
                        return position;
                    }

                    if (Mismatch(item.Value, pair.Value, position, rules) is { } below)
                    {
                        return below;
                    }
                }

                return null;

            default:
                // This also catches a scalar read back where a collection was written, or the
                // other way round, and reports the path where the kind changed.
                return path; // Different node kinds, or a shape neither side can be.
        }
    }

    /// <summary>
    /// Whether two scalars hold the same text, absence included, and read as the same
    /// kind. Two absent scalars are the same whatever the rules declared for the place
    /// they sit. A scalar the rules declare as a string counts as text on the
    /// expected side.
    /// </summary>
    private static bool SameScalar(YamlScalar expected, YamlScalar actual, YamlFieldKind kind)
    {
        if (expected.IsAbsent || actual.IsAbsent)
        {
            // An absent scalar matches only another absent scalar, never empty text.
            return expected.IsAbsent && actual.IsAbsent;
        }

        return string.Equals(expected.Value, actual.Value, StringComparison.Ordinal)
            && (kind == YamlFieldKind.String || ReadsAsString(expected)) == ReadsAsString(actual);
    }

    /// <summary>
    /// Whether <paramref name="scalar"/> is text after the reader has typed it — by its
    /// origin, its quoting, or the reader's own implicit types.
    /// </summary>
    private static bool ReadsAsString(YamlScalar scalar)
        => scalar.Origin == YamlScalarOrigin.String
        || !scalar.IsPlain
        || !YamlImplicitTypes.ResolvesToNonString(scalar.Value);

    private static bool SameComments(ImmutableArray<string> a, ImmutableArray<string> b)
        => a.SequenceEqual(b, StringComparer.Ordinal);

    // ----- Spelling -------------------------------------------------------------------

    private sealed class Emitter
    {
        private readonly YamlWriteRules _rules;
        private readonly StringBuilder _text = new();
        private bool _lastLineBlank;

        public Emitter(YamlWriteRules rules) => _rules = rules;

        public string Document(YamlMapping root)
        {
            // An empty root mapping is written as {} with its comments after it, because block
            // form would produce no lines at all.
            if (root.Entries.IsEmpty)
            {
                Line("{}");
                foreach (var comment in root.DanglingComments)
                {
                    Comment(0, comment);
                }

                return _text.ToString();
            }

            BlockMapping(root, YamlPath.Root, 0, null);
            return _text.ToString();
        }

        /// <summary>
        /// Emits each line of a mapping at <paramref name="indent"/>, except
        /// <paramref name="firstPrefix"/> when it is not null — the case in which the
        /// mapping is the item of a sequence already started on that line and the first
        /// key must follow its dash instead of being indented afresh.
        /// </summary>
        private void BlockMapping(YamlMapping mapping, YamlPath path, int indent, string? firstPrefix)
        {
            for (var i = 0; i < mapping.Entries.Length; i++)
            {
                var entry = mapping.Entries[i];
                var child = path.Append(entry.Key.Value);

                // No blank line ever goes before the first child, so a nested block never starts
                // with a gap under its head.
                if (i > 0 && _rules.BlankLineBefore(child))
                {
                    BlankLine();
                }

                foreach (var comment in entry.LeadingComments)
                {
                    Comment(indent, comment);
                }

                // The prefix already contains the dash and its indent, so the first key takes no
                // Spaces of its own.
                var prefix = i == 0 && firstPrefix is not null ? firstPrefix : Spaces(indent);
                var key = YamlScalarFormat.Spell(entry.Key, YamlFieldKind.String, YamlScalarContext.Block, isKey: true, indent);
                Value(prefix + key.Text + ":", entry.Value, child, indent, entry.TrailingComment, inSequence: false);
            }

            foreach (var comment in mapping.DanglingComments)
            {
                Comment(indent, comment);
            }
        }

        private void BlockSequence(YamlSequence sequence, YamlPath path, int indent, string? firstPrefix)
        {
            for (var i = 0; i < sequence.Items.Length; i++)
            {
                var item = sequence.Items[i];
                var child = path.Append(i);

                if (i > 0 && _rules.BlankLineBefore(child))
                {
                    BlankLine();
                }

                foreach (var comment in item.LeadingComments)
                {
                    Comment(indent, comment);
                }

                var prefix = i == 0 && firstPrefix is not null ? firstPrefix : Spaces(indent);
                Value(prefix + "-", item.Value, child, indent, item.TrailingComment, inSequence: true);
            }

            foreach (var comment in sequence.DanglingComments)
            {
                Comment(indent, comment);
            }
        }

        /// <summary>
        /// Emits <paramref name="value"/> after <paramref name="head"/> — either inline,
        /// or as a nested block one level in.
        /// </summary>
        /// <remarks>
        /// A collection that is a sequence item, carries no trailing comment and whose
        /// first child has no leading comments starts on the dash's own line; any other
        /// block collection starts on the line after its head.
        /// </remarks>
        private void Value(string? head, YamlNode value, YamlPath path, int indent, string? trailing, bool inSequence)
        {
            switch (value)
            {
                case YamlScalar scalar:
                    Scalar(head, scalar, path, indent, trailing);
                    break;
                case YamlMapping { Entries.IsEmpty: true }:
                    Line(head + " {}" + Trailing(trailing));
                    break;
                case YamlSequence { Items.IsEmpty: true }:
                    Line(head + " []" + Trailing(trailing));
                    break;
                default:
                    if (Flow(head, value, path, trailing) is { } flow)
                    {
                        Line(head + " " + flow + Trailing(trailing));
                        break;
                    }

                    // Dereferencing element 0 is safe here: empty collections were handled by the
                    // earlier cases.
                    var nested = inSequence
                        && trailing is null
                        && value switch
                        {
                            YamlMapping mapping => mapping.Entries[0].LeadingComments.IsEmpty,
                            YamlSequence sequence => sequence.Items[0].LeadingComments.IsEmpty,
                            _ => false,
                        };

                    // A nested collection shares the dash line, so no separate head line is
                    // written; otherwise the head stands alone with any trailing comment.
                    if (!nested)
                    {
                        Line(head + Trailing(trailing));
                    }

                    if (value is YamlMapping block)
                    {
                        // When nested, the mapping's first key shares the item's line and its dash.
                        BlockMapping(block, path, indent + 2, nested ? head + " " : null);
                    }
                    else
                    {
                        BlockSequence((YamlSequence)value, path, indent + 2, nested ? head + " " : null);
                    }

                    break;
            }
        }

        private void Scalar(string? head, YamlScalar scalar, YamlPath path, int indent, string? trailing)
        {
            if (scalar.IsAbsent)
            {
                Line(head + Trailing(trailing));
                return;
            }

            var spelling = YamlScalarFormat.Spell(scalar, _rules.KindOf(path, scalar), YamlScalarContext.Block, isKey: false, indent);

            // A block scalar's first text stays on the head line and its body lines follow, with
            // the indentation already supplied by the spelling.
            Line(head + " " + spelling.Text + Trailing(trailing));
            foreach (var line in spelling.BlockLines)
            {
                Line(line);
            }
        }

        /// <summary>
        /// The node spelled as a flow collection, or <c>null</c> when the rules do not
        /// want one, it cannot be spelled as one, or it is too wide for one line — in
        /// which case the caller's own block form is the answer.
        /// </summary>
        /// <remarks>
        /// Comments rule a collection out, because a flow collection cannot carry any.
        /// </remarks>
        private string? Flow(string? head, YamlNode collection, YamlPath path, string? trailing)
        {
            if (!_rules.WantsFlow(path, collection) || FlowText(collection, path) is not { } flow)
            {
                return null;
            }

            // The width is the head, a space, the flow text and, when there is a trailing comment,
            // "  #" plus the comment. For example, head 10, flow 20 and comment 5 give 10+1+20+3+5
            // = 39.
            var width = head!.Length + 1 + flow.Length + (trailing is null ? 0 : 3 + trailing.Length);
            return width <= _rules.MaxLineLength ? flow : null;
        }

        /// <summary>
        /// The node in flow text, or <c>null</c> when something inside it will not
        /// survive one: a comment between the entries, a line break in a value or key,
        /// or a shape the writer emits none of.
        /// </summary>
        private string? FlowText(YamlNode node, YamlPath path)
        {
            switch (node)
            {
                case YamlScalar scalar:
                    // Line breaks are refused before spelling is attempted, so a multi-line value
                    // always falls back to block form.
                    if (scalar.Value.AsSpan().IndexOfAny('\n', '\r') >= 0)
                    {
                        return null;
                    }

                    if (YamlScalarFormat.Spell(scalar, _rules.KindOf(path, scalar), YamlScalarContext.Flow, isKey: false, 0) is not { } spelling)
                    {
                        return null;
                    }

                    return spelling.Text;

                // A collection with dangling comments falls to the default case and returns null,
                // keeping the block form that can hold them.
                case YamlMapping { DanglingComments.IsEmpty: true } mapping:
                    var pairs = new List<string>(mapping.Entries.Length);
                    foreach (var entry in mapping.Entries)
                    {
                        if (!entry.LeadingComments.IsEmpty
                            || entry.TrailingComment is not null
                            || entry.Key.Value.AsSpan().IndexOfAny('\n', '\r') >= 0)
                        {
                            return null;
                        }

                        var keyText = YamlScalarFormat.Spell(entry.Key, YamlFieldKind.String, YamlScalarContext.Flow, isKey: true, 0).Text;
                        if (FlowText(entry.Value, path.Append(entry.Key.Value)) is not { } valueText)
                        {
                            return null;
                        }

                        pairs.Add(keyText + ": " + valueText);
                    }

                    return "{" + string.Join(", ", pairs) + "}";

                case YamlSequence { DanglingComments.IsEmpty: true } sequence:
                    var items = new List<string>(sequence.Items.Length);
                    for (var i = 0; i < sequence.Items.Length; i++)
                    {
                        var item = sequence.Items[i];
                        if (item.LeadingComments.IsEmpty && item.TrailingComment is null
                            && FlowText(item.Value, path.Append(i)) is { } itemText)
                        {
                            items.Add(itemText);
                        }
                        else
                        {
                            return null;
                        }
                    }

                    return "[" + string.Join(", ", items) + "]";

                default:
                    return null;
            }
        }

        /// <summary>
        /// Two spaces before # keep the comment separate from a plain scalar, where a single space
        /// could be read as part of the value.
        /// </summary>
        private static string Trailing(string? comment)
            => comment is null ? "" : "  #" + comment;

        private void Comment(int indent, string raw) => Line(Spaces(indent) + "#" + raw);

        private void Line(string line)
        {
            _text.Append(line).Append('\n');
            _lastLineBlank = false;
        }

        private void BlankLine()
        {
            // This never writes a blank line at the start of the text or two blank lines in a row.
            if (_text.Length == 0 || _lastLineBlank)
            {
                return;
            }

            _text.Append('\n');
            _lastLineBlank = true;
        }

        private static string Spaces(int count) => new(' ', count);
    }
}
