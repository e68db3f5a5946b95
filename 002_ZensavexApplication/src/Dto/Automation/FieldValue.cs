using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// A parsed value inside an automation document. The shape is closed: the constructor is private, so the nested records are the only cases,
/// and each case has its own <c>ToString</c> and equality.
/// </summary>
public abstract record WorkflowFieldValue
{
    /// <summary>
    /// The private constructor keeps the set of cases closed to the nested records.
    /// </summary>
    private WorkflowFieldValue() { }

    /// <summary>A scalar value, kept as the text that was written.</summary>
    public static WorkflowFieldValue Of(string text) => new Text(text);

    /// <summary>A sequence value.</summary>
    public static WorkflowFieldValue ListOf(params IEnumerable<string> items) => new List([.. items.Select(Of)]);

    /// <summary>A mapping value.</summary>
    public static WorkflowFieldValue MapOf(params IEnumerable<(string Name, WorkflowFieldValue Value)> entries) =>
        new Map([.. entries.Select(e => new WorkflowFieldEntry(e.Name, e.Value))]);

    public sealed record Text(string Value) : WorkflowFieldValue;

    public sealed record List(ImmutableArray<WorkflowFieldValue> Items) : WorkflowFieldValue
    {
        /// <summary>
        /// A default array from the positional argument is replaced by an empty one, so Items is
        /// never default and equality and hashing need no default check.
        /// </summary>
        public ImmutableArray<WorkflowFieldValue> Items { get; init; } = Items.IsDefault ? [] : Items;

        /// <summary>
        /// Record equality would compare ImmutableArray by reference, so members are compared by
        /// content instead; GetHashCode must agree with this.
        /// </summary>
        public bool Equals(List? other) => other is not null && WorkflowFormEquality.Same(Items, other.Items);

        public override int GetHashCode() => WorkflowFormEquality.Hash(Items);
    }

    public sealed record Map(ImmutableArray<WorkflowFieldEntry> Entries) : WorkflowFieldValue
    {
        /// <summary>
        /// As with List, a default array becomes empty so Get and equality can enumerate it.
        /// </summary>
        public ImmutableArray<WorkflowFieldEntry> Entries { get; init; } = Entries.IsDefault ? [] : Entries;

        /// <summary>The member under a name, or <c>null</c> when it is absent. The comparison is ordinal because a document's keys are not locale text.</summary>
        public WorkflowFieldValue? Get(string key)
        {
            ArgumentNullException.ThrowIfNull(key);
            // A linear scan that returns the first match, so with duplicate keys the earlier entry
            // wins.
            foreach (var entry in Entries)
            {
                if (string.Equals(entry.Key, key, StringComparison.Ordinal)) return entry.Value;
            }
            return null;
        }

        public bool Equals(Map? other) => other is not null && WorkflowFormEquality.Same(Entries, other.Entries);

        public override int GetHashCode() => WorkflowFormEquality.Hash(Entries);
    }
}

/// <summary>One mapping member: a key and its value.</summary>
public sealed record WorkflowFieldEntry(string Key, WorkflowFieldValue Value);

/// <summary>
/// One step in a path into a document: a map key, or a sequence index.
/// </summary>
public sealed record WorkflowFieldStep(string? Key, int? Index)
{
    /// <summary>A map key.</summary>
    public static WorkflowFieldStep Of(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return new WorkflowFieldStep(key, null);
    }

    /// <summary>A zero-based sequence index.</summary>
    public static WorkflowFieldStep At(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        return new WorkflowFieldStep(null, index);
    }

    /// <summary>A location made only of keys.</summary>
    public static ImmutableArray<WorkflowFieldStep> Path(params IEnumerable<string> keys) =>
        [.. keys.Select(Of)];

    /// <summary>
    /// The path as text: map keys joined with <c>.</c> and sequence indexes written as <c>[index]</c>.
    /// </summary>
    public static string Dotted(ImmutableArray<WorkflowFieldStep> path)
    {
        var builder = new StringBuilder();
        // A default path renders as the empty string, the same as a path with no steps.
        foreach (var step in path.IsDefault ? [] : path)
        {
            var key = step.Key;
            if (key is not null)
            {
                // The dot goes only between steps, so a leading key has none and an index takes no
                // dot: a, b, index 0, c gives "a.b[0].c".
                if (builder.Length > 0) builder.Append('.');
                builder.Append(key);
            }
            else
            {
                // A step with no key always has an index when built through Of or At; a direct
                // constructor call with both null throws here.
                builder.Append('[').Append(step.Index!.Value.ToString(CultureInfo.InvariantCulture)).Append(']');
            }
        }
        return builder.ToString();
    }
}
