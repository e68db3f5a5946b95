namespace Zensavex.Application.Services.Automation.Format;

using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Zensavex.Application.Dto.Automation;

/// <summary>
/// One exit slot of a node kind: its key and shape, plus the shape-specific details the writer
/// needs when it re-emits the exit.
/// </summary>
public sealed record WorkflowExitSpec(string Key, WorkflowExitShape Shape)
{
    /// <summary>The run mode the exit is specific to (ffi propose_job); empty = every mode.</summary>
    public ImmutableArray<string> Modes { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>item-shape only: the record description (blocked keep, domain replan).</summary>
    public WorkflowRecordSpec Item { get; init; }

    /// <summary>exit-selection only: the reason path when the key came from the flat vocabulary.</summary>
    public WorkflowFieldSpec Selector { get; init; }

    /// <summary>cases-shape only: the allowed discriminator literals (child-blockage risk).</summary>
    public string SelectorOptions { get; init; }

    /// <summary>cases-shape only: the new-case prefix before the slug (domain:scope).</summary>
    public string NewCasePrefix { get; init; }

    /// <summary>
    /// Free-form word-sequence words, so a multi-word key survives the round trip.
    /// </summary>
    public ImmutableArray<string> Words { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>The failureExit slot (onFailure: continue): inventory-colored failure rendering.</summary>
    public bool IsFailure { get; init; }

    /// <summary>
    /// A null mode matches every exit, so callers that have not resolved a mode still see the full
    /// exit list.
    /// </summary>
    public bool AppliesTo(string mode) => Modes.IsEmpty || mode is null || Modes.Contains(mode, StringComparer.Ordinal);

    /// <summary>cases-shape only: the literal the host dispatches on.</summary>
    public WorkflowFieldSpec? Discriminator => Shape == WorkflowExitShape.Cases ? Item?.Fields[0] : null;
}

/// <summary>
/// Drawing size of a node kind, in the units the canvas uses.
/// </summary>
public readonly record struct WorkflowNodeSize(int Width, int Height);

/// <summary>
/// Column defaults for the policy knobs (spec 5.2).
/// </summary>
public sealed record WorkflowPolicyDefaults(
    int RetryMax, string RetryDelay, string RetryBackoff, string Timeout, string IdleTimeout, string OnFailure)
{
    /// <summary>The default a policy key would expand to, or null when the key is not one.</summary>
    public string? DefaultFor(YamlPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Matched on the path's text, so only these exact dotted spellings are policy keys; any
        // other path, including a prefix such as "retry", returns null.
        return path.ToString() switch
        {
            "retry.max" => RetryMax.ToString(CultureInfo.InvariantCulture),
            "retry.delay" => RetryDelay,
            "retry.backoff" => RetryBackoff,
            "timeout" => Timeout,
            "idleTimeout" => IdleTimeout,
            "onFailure" => OnFailure,
            _ => null,
        };
    }
}

/// <summary>
/// Immutable description of one node kind; the derived key lists are fixed at construction from the
/// arrays passed in.
/// </summary>
public sealed class WorkflowNodeTypeSpec
{
    public WorkflowNodeTypeSpec(
        string typeName,
        WorkflowNodeType type,
        string idPrefix,
        WorkflowNodeSize size,
        ImmutableArray<WorkflowFieldSpec> fields,
        WorkflowPolicyDefaults policy,
        ImmutableArray<WorkflowFieldSpec> policyFields,
        WorkflowExitSpec failureExit,
        ImmutableArray<WorkflowExitSpec> exits,
        WorkflowFieldSpec? modeField = null)
    {
        TypeName = typeName;
        Type = type;
        IdPrefix = idPrefix;
        Size = size;
        Fields = fields;
        Policy = policy;
        PolicyFields = policyFields;
        FailureExit = failureExit;
        Exits = exits;
        ModeField = modeField;

        // Policy keys (ffi propose substitution) - retry.* + onFailure via the failure-out slot.
        var policyKeys = new List<string>();
        // Policy fields keep their declared order and the failure-exit key, when present, always
        // comes last, so onFailure trails retry.* in PolicyKeys.
        policyKeys.AddRange(policyFields.Select(f => f.Key));
        if (failureExit is not null)
        {
            policyKeys.Add(failureExit.Key);
        }

        PolicyKeys = [.. policyKeys];
        // A selector exit contributes its selector key before its own key, so each reason path is
        // ordered just ahead of the exit it picks; exits without one contribute only their key.
        ExitKeys = [.. exits.SelectMany(e => e.Selector is null ? [e.Key] : new[] { e.Selector.Key, e.Key })];

        // The trailing keys are the policy keys followed by the exit-selection sub-keys.
        TrailingKeys = [.. PolicyKeys.Concat(ExitKeys)];
    }

    public string Label { get; init; } = "";

    public string TypeName { get; }
    public WorkflowNodeType Type { get; }
    public string IdPrefix { get; }
    public WorkflowNodeSize Size { get; }
    public ImmutableArray<WorkflowFieldSpec> Fields { get; }
    public WorkflowPolicyDefaults Policy { get; }
    public ImmutableArray<WorkflowFieldSpec> PolicyFields { get; }
    public WorkflowExitSpec FailureExit { get; }
    public ImmutableArray<WorkflowExitSpec> Exits { get; }

    public bool StartsRun { get; init; }
    /// <summary>
    /// A kind with no exits is a terminal step, regardless of whether it has a failure exit.
    /// </summary>
    public bool EndsRun => Exits.IsEmpty;

    /// <summary>The selector (mode:) field, or null for single-mode kinds.</summary>
    public WorkflowFieldSpec ModeField { get; }

    /// <summary>
    /// The node's mode as its body authors it: the selector field's scalar, its default when
    /// absent, or null when the node is not a selector or the value is outside the enum.
    /// </summary>
    public string? ModeOf(YamlMapping node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (ModeField is not { } field)
        {
            return null;
        }

        var value = node.Get(field.Key) as YamlScalar;
        // A missing key, a non-scalar value and an explicitly absent scalar all count as
        // unauthored and take the field default.
        if (value is null || value.IsAbsent)
        {
            return field.Default;
        }

        // An authored value outside the enum yields null rather than the default, so a misspelled
        // mode reads as unknown instead of silently falling back.
        return field.Values.Contains(value.Value, StringComparer.Ordinal) ? value.Value : null;
    }

    /// <summary>The head group's keys (identity-first ordering heads, hoisted supports lead).</summary>
    public ImmutableArray<string> LeadingKeys => _leadingKeys ??=
        [.. WorkflowNodeCatalog.Header.Select(f => f.Key).Concat(Fields.Select(f => f.Key))];
    private ImmutableArray<string>? _leadingKeys;

    /// <summary>
    /// Every structural key after the first exit key (spec 5.4, Keep on write). The policy keys
    /// come first (retry.*, onFailure), then the exit-selection sub-keys.
    /// </summary>
    public ImmutableArray<string> TrailingKeys { get; }

    /// <summary>The authored retry.* + onFailure keys (ffi propose substitution).</summary>
    public ImmutableArray<string> PolicyKeys { get; }

    /// <summary>The exit-selection sub-keys (ffi propose substitution; write: value-typed Keep).</summary>
    public ImmutableArray<string> ExitKeys { get; }

    /// <summary>
    /// Lookups compare keys ordinally, so case variants never match; a missing key returns null.
    /// </summary>
    public WorkflowFieldSpec FindField(string key) => Find(Fields, key);

    public WorkflowFieldSpec FindPolicyField(string key) => Find(PolicyFields, key);

    public WorkflowExitSpec FindExit(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The failure exit is checked before the ordinary exits, so it wins if a key appears in
        // both.
        if (FailureExit is not null && string.Equals(FailureExit.Key, key, StringComparison.Ordinal))
        {
            return FailureExit;
        }

        foreach (var exit in Exits)
        {
            if (string.Equals(exit.Key, key, StringComparison.Ordinal))
            {
                return exit;
            }
        }

        return null;
    }

    /// <summary>The exit whose selector (reason path or disposition/outcome) is this key, or null.</summary>
    public WorkflowExitSpec FindSelectorExit(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        foreach (var exit in Exits)
        {
            if (exit.Selector is not null && string.Equals(exit.Selector.Key, key, StringComparison.Ordinal))
            {
                return exit;
            }
        }

        return null;
    }

    private static WorkflowFieldSpec Find(ImmutableArray<WorkflowFieldSpec> fields, string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        foreach (var field in fields)
        {
            if (string.Equals(field.Key, key, StringComparison.Ordinal))
            {
                return field;
            }
        }

        return null;
    }
}
