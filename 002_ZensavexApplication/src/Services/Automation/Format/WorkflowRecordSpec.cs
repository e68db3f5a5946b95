using System.Linq;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A <see cref="WorkflowFieldKind.Records"/> field's fixed record structure:
/// its named field members (<see cref="Fields"/>), plus the optional
/// <c>trailing</c> members (<see cref="Trailing"/>), and the optional
/// <see cref="Flow"/> flag.
/// </summary>
public sealed record WorkflowRecordSpec(string Name, System.Collections.Immutable.ImmutableArray<WorkflowFieldSpec> Fields)
{
    /// <summary>
    /// The trailing record fields, which follow <see cref="Fields"/> in
    /// declared order.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<WorkflowFieldSpec> Trailing { get; init; } = [];

    /// <summary>
    /// Whether this record is a <i>flow</i> record. Default <c>false</c>.
    /// </summary>
    public bool Flow { get; init; }

    /// <summary>
    /// All record fields, declared order: <see cref="Fields"/> then
    /// <see cref="Trailing"/>.
    /// </summary>
    public System.Collections.Generic.IEnumerable<WorkflowFieldSpec> AllFields => Fields.Concat(Trailing);

    /// <summary>
    /// Every member's key, declared order.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<string> Keys =>
        [.. AllFields.Select(f => f.Key)];

    /// <summary>
    /// The member keyed <paramref name="key"/>, or <c>null</c> — record keys
    /// keep their declared spelling (ordinal).
    /// </summary>
    public WorkflowFieldSpec? Find(string key)
    {
        // A null key throws instead of returning null, so null means only "no such member".
        ArgumentNullException.ThrowIfNull(key);
        // Searches Fields before Trailing, so if a key appears in both, the one in Fields wins.
        foreach (var field in AllFields)
        {
            // Ordinal comparison: "Name" and "name" are different members, matching how Keys
            // reports them.
            if (string.Equals(field.Key, key, StringComparison.Ordinal))
            {
                return field;
            }
        }

        // Absent key yields null, not an exception; callers decide whether a missing member is an
        // error.
        return null;
    }
}
