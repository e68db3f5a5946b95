using System;
using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Structural equality between two YAML trees (docs §10): mappings and sequences compare entry
/// by entry — keys by their text, each entry's leading and trailing comments and the
/// collection's dangling comments by ordinal text — and scalars through the caller's
/// comparison, or their own content equality when none is given. Layout — collection styles
/// and spans — is not compared.
/// </summary>
internal static class YamlContent
{
    public static bool Equal(YamlNode a, YamlNode b, Func<YamlScalar, YamlScalar, bool>? scalarsEqual)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // Any mismatch of node kinds, such as a scalar against a mapping, is unequal.
        return (a, b) switch
        {
            (YamlScalar x, YamlScalar y) => scalarsEqual != null ? scalarsEqual(x, y) : x.ContentEquals(y),
            (YamlMapping x, YamlMapping y) => MappingsEqual(x, y, scalarsEqual),
            (YamlSequence x, YamlSequence y) => SequencesEqual(x, y, scalarsEqual),
            _ => false,
        };
    }

    private static bool MappingsEqual(YamlMapping a, YamlMapping b, Func<YamlScalar, YamlScalar, bool>? scalarsEqual)
    {
        // Entry order matters: two mappings with the same keys in a different order are unequal,
        // and keys are compared by value only, not by style.
        if (a.Entries.Length != b.Entries.Length ||
            !CommentsEqual(a.DanglingComments, b.DanglingComments))
        {
            return false;
        }

        for (var i = 0; i < a.Entries.Length; i++)
        {
            var x = a.Entries[i];
            var y = b.Entries[i];
            if (!string.Equals(x.Key.Value, y.Key.Value, StringComparison.Ordinal) ||
                !CommentsEqual(x.LeadingComments, y.LeadingComments) ||
                !string.Equals(x.TrailingComment, y.TrailingComment, StringComparison.Ordinal) ||
                !Equal(x.Value, y.Value, scalarsEqual))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SequencesEqual(YamlSequence a, YamlSequence b, Func<YamlScalar, YamlScalar, bool>? scalarsEqual)
    {
        if (a.Items.Length != b.Items.Length ||
            !CommentsEqual(a.DanglingComments, b.DanglingComments))
        {
            return false;
        }

        for (var i = 0; i < a.Items.Length; i++)
        {
            var x = a.Items[i];
            var y = b.Items[i];
            if (!CommentsEqual(x.LeadingComments, y.LeadingComments) ||
                !string.Equals(x.TrailingComment, y.TrailingComment, StringComparison.Ordinal) ||
                !Equal(x.Value, y.Value, scalarsEqual))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Empty and default arrays are treated alike only if SequenceEqual accepts a default
    /// ImmutableArray; callers pass arrays built from lists, which are never default.
    /// </summary>
    private static bool CommentsEqual(ImmutableArray<string> a, ImmutableArray<string> b) =>
        a.SequenceEqual(b, StringComparer.Ordinal);
}
