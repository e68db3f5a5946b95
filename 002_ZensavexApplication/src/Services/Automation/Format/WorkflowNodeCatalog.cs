/*
 * Declares, as static data built once, the node-type catalog that the workflow validator,
 * formatter and editor share. It also declares the document and loop records and the retry,
 * timeout and failure specs the node types reuse. Lookups go through three paths: Find uses the
 * name dictionary, Get scans Types, and Classify tries header, field, policy, exit, selector and
 * foreign-exit keys in that order. Static property initializers and static readonly fields run in
 * textual order, so anything Types uses must be declared above it. ByName and ForeignExits must
 * come after Types, or they would be built from an empty array.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The single authoritative catalog of workflow node types, shared by the
/// validator, the formatter and the editor.
/// </summary>
/// <remarks>
/// <para>
/// Every node type's legal fields, their order, kind, value set, optionality and
/// constraints are declared here once.
/// </para>
/// <para>
/// A node's exits are part of its type. The modes of a <c>human</c>, the cases of a
/// <c>switch</c> and the named branches of a <c>parallel</c> are declared in its
/// <c>exits</c>.
/// </para>
/// </remarks>
public static class WorkflowNodeCatalog
{
    public const string LoopIdPrefix = "L";

    /// <summary>The field spec for <paramref name="typeName"/>, or <see langword="null"/> when unknown.</summary>
    public static WorkflowNodeTypeSpec? Find(string typeName)
    {
        ArgumentNullException.ThrowIfNull(typeName);

        // The lookup is ordinal and case-sensitive, so "agent" finds the AI Agent spec while
        // "Agent" returns null.
        return ByName.GetValueOrDefault(typeName);
    }

    /// <summary>
    /// The field spec for an already-resolved type. <see cref="WorkflowNodeType.Unknown"/>
    /// has no spec of its own.
    /// </summary>
    public static WorkflowNodeTypeSpec Get(WorkflowNodeType type)
    {
        // Unknown gets no spec, so callers must resolve unknown type words through Find, which
        // returns null, or use UnknownTypeSize for drawing.
        if (type == WorkflowNodeType.Unknown)
        {
            throw new ArgumentOutOfRangeException(nameof(type), "Unknown has no spec.");
        }

        // This is a linear scan of Types, and First throws when no entry carries the requested
        // enum value. Every resolvable WorkflowNodeType therefore needs its own Node(...) entry
        // below.
        return Types.First(t => t.Type == type);
    }

    /// <summary>Any type's exit, or the failure exit, by key.</summary>
    public static WorkflowExitSpec? FindAnyExit(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // ForeignExits keeps the first exit seen for each key, so shared keys resolve to the
        // earliest declaring type. For example, "next" resolves to the trigger's Next and "routes"
        // to the router's routes rather than the human's.
        return ForeignExits.GetValueOrDefault(key);
    }

    /// <summary>
    /// Classifies a key on a node of the given type: a header, a field, a policy
    /// field, an exit, an exit's selector, another type's exit, or unknown.
    /// </summary>
    internal static WorkflowNodeKey Classify(WorkflowNodeTypeSpec type, string key)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(key);

        // The header is checked first, so "type" and "name" always classify as Header, even if a
        // type also declared a field with one of those keys.
        foreach (var header in Header)
        {
            if (string.Equals(header.Key, key, StringComparison.Ordinal))
            {
                return new WorkflowNodeKey(WorkflowNodeKeyRole.Header, header, null);
            }
        }

        // Plain fields are matched before policy fields and exits, so a key declared in more than
        // one place takes the earliest role in this sequence.
        if (type.FindField(key) is { } field)
        {
            return new WorkflowNodeKey(WorkflowNodeKeyRole.Field, field, null);
        }

        if (type.FindPolicyField(key) is { } policy)
        {
            return new WorkflowNodeKey(WorkflowNodeKeyRole.Policy, policy, null);
        }

        if (type.FindExit(key) is { } exit)
        {
            return new WorkflowNodeKey(WorkflowNodeKeyRole.Exit, null, exit);
        }

        // A selector key names the exit it steers. On a human node, "routeBy" yields the Selector
        // role, with the routeBy field and the routes exit that owns it.
        if (type.FindSelectorExit(key) is { } selector)
        {
            return new WorkflowNodeKey(WorkflowNodeKeyRole.Selector, selector.Selector, selector);
        }

        // The key is not legal on this type but is an exit elsewhere. For example, "then" on an
        // agent node returns condition's then. "onFailure" on a condition node lands here too,
        // because a type without a policy has no failure exit.
        if (FindAnyExit(key) is { } foreign)
        {
            return new WorkflowNodeKey(WorkflowNodeKeyRole.ForeignExit, null, foreign);
        }

        // Unknown carries neither a field nor an exit, so callers must check the role before
        // reading either.
        return new WorkflowNodeKey(WorkflowNodeKeyRole.Unknown, null, null);
    }

    /// <summary>The canvas size of a node whose type is unknown.</summary>
    public static WorkflowNodeSize UnknownTypeSize { get; } = new(160, 56);

    /// <summary>The ids of the agent presets.</summary>
    public static ImmutableArray<string> PresetIds { get; } = [.. WorkflowAgentPresets.All.Select(p => p.Id)];

    /// <summary>
    /// Header fields every node carries, whatever its type.
    /// </summary>
    public static ImmutableArray<WorkflowFieldSpec> Header { get; } =
    [
        new("type", WorkflowFieldKind.Enum)
        {
            // A type word outside TypeNames() is an error rather than a warning. That list is
            // separate from the names passed to Node(...), so adding a node type means updating
            // both.
            UnknownValueIsError = true,
            Values = [.. TypeNames()],
            IsRequired = true,
        },
        Prose("name"),
    ];

    /// <summary>
    /// The flow record a target is written as:
    /// <c>{ to, label, back }</c>.
    /// </summary>
    public static WorkflowRecordSpec Target { get; } = new("target", TargetFields()) { Flow = true };

    /// <summary>Retry policy groups. The <c>retry:</c> key owns this record.</summary>
    public static WorkflowRecordSpec Retry { get; } =
        new("retry",
        [
            Integer("max", minimum: 0),
            Duration("delay"),
            Strict("backoff", "double", "fixed"),
        ]);

    /// <summary>The <c>retry:</c> field, written as the retry record.</summary>
    public static WorkflowFieldSpec RetryField { get; } =
        new("retry", WorkflowFieldKind.Record) { Record = Retry };

    /// <summary>The policy fields that sit flat on a type, declared once.</summary>
    public static WorkflowFieldSpec TimeoutField { get; } = Duration("timeout");

    /// <summary>
    /// IdleTimeoutField is attached only to types whose policy defaults carry an idle timeout; in
    /// this catalog only AgentPolicy does.
    /// </summary>
    public static WorkflowFieldSpec IdleTimeoutField { get; } = Duration("idleTimeout");

    /// <summary>The failure exit of every node type that has a policy.</summary>
    public static WorkflowExitSpec OnFailure { get; } =
        new("onFailure", WorkflowExitShape.Single)
        {
            Words = ["ask", "fail"],
            IsFailure = true,
        };

    // ---- document and loops ------------------------------------------

    private static readonly WorkflowPolicyDefaults AgentPolicy = new(2, "30s", "double", "45m", "10m", "ask");

    /// <summary>
    /// The idle-timeout default is null, so every type using StepPolicy gets retry and timeout but
    /// no idleTimeout field.
    /// </summary>
    private static readonly WorkflowPolicyDefaults StepPolicy = new(3, "30s", "double", "5m", null, "ask");

    /// <summary>
    /// A single Next instance is shared by every type with a plain "next" exit.
    /// </summary>
    private static readonly WorkflowExitSpec Next = new("next", WorkflowExitShape.Single);

    /// <summary>
    /// maxIterations is required and must be at least 1, so a loop cannot be declared without a
    /// bound.
    /// </summary>
    public static WorkflowRecordSpec Loop { get; } = new("loop",
    [
        Prose("name"),

        new WorkflowFieldSpec("members", WorkflowFieldKind.NodeReferenceList),
        Integer("maxIterations", minimum: 1) with { IsRequired = true },
        Strict("onLimit", "ask", "fail"),
    ]);

    /// <summary>
    /// schemaVersion has both a minimum and a maximum of 1, so 1 is the only version value inside
    /// the declared range.
    /// </summary>
    public static WorkflowRecordSpec Document { get; } = new("the top level",
    [
        Integer("schemaVersion", minimum: 1) with { IsRequired = true, Maximum = 1 },
        Prose("name"),
        Prose("description"),

        new WorkflowFieldSpec("origin", WorkflowFieldKind.Record)
        {
            Record = new WorkflowRecordSpec("origin", [Text("template"), Text("version"), Text("source")])
            { Flow = true },
        },

        new WorkflowFieldSpec("template", WorkflowFieldKind.Record)
        {
            Record = new WorkflowRecordSpec("template", [Text("version"), Prose("summary")]),
        },

        new WorkflowFieldSpec("nodes", WorkflowFieldKind.NodeMap) { IsStructural = true, IsRequired = true },
        new WorkflowFieldSpec("loops", WorkflowFieldKind.LoopMap) { IsStructural = true },
    ])
    {
        // The layout record sits in Trailing rather than in the main field list, keeping it apart
        // from the document's other top-level keys.
        Trailing =
        [
            new WorkflowFieldSpec("layout", WorkflowFieldKind.Record)
            {
                IsStructural = true,
                Record = new WorkflowRecordSpec("layout",
                [
                    new WorkflowFieldSpec("nodes", WorkflowFieldKind.PointMap) { IsStructural = true },
                ]),
            },
        ],
    };

    // ---- the node types ----------------------------------------------

    public static ImmutableArray<WorkflowNodeTypeSpec> Types { get; } =
    [
        Node("trigger", WorkflowNodeType.Trigger, "Trigger", "T", 196, 56, StepPolicy,
        [
            // An unset event is reported as an unconfigured trigger.
            Text("event") with { Requirement = new("workflow.trigger-unset", "Trigger is not configured.", "Choose a source and an event") },
            Text("connection"),
            Templates("with"),
            Expression("dedupeBy"),
        ],
        [Next], startsRun: true),

        Node("agent", WorkflowNodeType.Agent, "AI Agent", "A", 196, 56, AgentPolicy,
        [
            Open("preset", PresetIds.AsSpan().ToArray()),
            Open("harness", "claude", "codex", "opencode") with { Initial = "claude" },

            // Values no fixed list can enumerate.
            Dynamic("profile"),
            Dynamic("model"),
            Dynamic("effort"),
            Open("permissions", "readOnly", "development", "fullAccess") with { Initial = "readOnly" },

            new WorkflowFieldSpec("tools", WorkflowFieldKind.Record)
            {
                Record = new WorkflowRecordSpec("tools", [Strings("allow"), Strings("deny")]),
            },

            Strings("skills"),
            new WorkflowFieldSpec("reuseSessionOf", WorkflowFieldKind.NodeReference),
            Dynamic("repository") with
            {
                Requirement = new("workflow.agent-no-repository", "{name} has no repository.", "Session & target › Project"),
            },
            Open("worktree", "run", "isolated", "main", "scratch"),
            Template("branch"),
            Template("instructions"),
            TypeMap("output"),
            Boolean("strictOutput"),
        ],
        [Next], startsRun: false),

        Node("router", WorkflowNodeType.Router, "AI Router", "R", 184, 56, StepPolicy,
        [
            Open("harness", "claude", "codex"),
            Dynamic("effort"),
            Expression("input"),
            Strings("mayStart"),
        ],
        [
            Cases("routes", Text("key"), Prose("description")) with { NewCasePrefix = "route" },
        ]),

        Node("action", WorkflowNodeType.Action, "Action", "X", 186, 56, StepPolicy,
        [
            Text("uses"),
            Text("connection"),
            Templates("with"),
        ],
        [Next]),

        Node("condition", WorkflowNodeType.Condition, "Condition", "C", 160, 56, null,
        [
            Expression("if"),
        ],
        [
            new WorkflowExitSpec("then", WorkflowExitShape.Single),
            new WorkflowExitSpec("else", WorkflowExitShape.Single),
        ]),

        Node("switch", WorkflowNodeType.Switch, "Switch", "S", 160, 56, null,
        [
            Expression("value"),
        ],
        [
            Cases("cases", new WorkflowFieldSpec("equals", WorkflowFieldKind.Literal)),
            new WorkflowExitSpec("default", WorkflowExitShape.Single),
        ]),

        Node("parallel", WorkflowNodeType.Parallel, "Parallel", "P", 124, 44, null,
        [],
        [new WorkflowExitSpec("branches", WorkflowExitShape.List)]),

        Node("join", WorkflowNodeType.Join, "Join", "J", 124, 44, null,
        [
            Strict("mode", "all", "any", "firstSuccess"),
            Duration("waitLimit"),
        ],
        [Next]),

        HumanNode(),

        Node("wait", WorkflowNodeType.Wait, "Wait for Event", "W", 190, 56, null,
        [
            // The event may also be written as a list of event sources.
            Text("event") with { ListForm = new("event source", [Text("event"), Text("connection"), Templates("with")]) },
            Text("connection"),
            Templates("with"),
            Expression("match"),
            Expression("correlateBy"),
            new WorkflowFieldSpec("ifNoEvent", WorkflowFieldKind.Record) { Record = IfNo("ifNoEvent", withDefault: false) },
        ],
        [Next]),

        Node("readEvents", WorkflowNodeType.ReadEvents, "Read Pending Events", "Q", 190, 56, StepPolicy,
        [
            Strings("events"),
            Strict("since", "lastRun", "runStart"),
            Boolean("consume"),
        ],
        [Next]),

        Node("delay", WorkflowNodeType.Delay, "Delay", "D", 150, 56, null,
        [
            Duration("duration"),
        ],
        [Next]),

        Node("variables", WorkflowNodeType.Variables, "Data / Variables", "V", 176, 56, null,
        [
            Templates("values"),
        ],
        [Next]),

        Node("memory", WorkflowNodeType.Memory, "Memory", "M", 184, 56, StepPolicy,
        [
            Strict("operation", "search", "read", "write"),

            // A query and a record may not be declared together.
            Template("query") with { ExclusiveWith = ["record"] },

            Expression("record"),
            Integer("limit", minimum: 1),
        ],
        [Next]),

        Node("artifacts", WorkflowNodeType.Artifacts, "Collect Artifacts", "F", 180, 56, StepPolicy,
        [
            new WorkflowFieldSpec("collect", WorkflowFieldKind.RecordList)
            {
                // Each element of the collect list is a record pairing a source node reference
                // with a pattern.
                Record = new WorkflowRecordSpec("collect item",
                [
                    new WorkflowFieldSpec("from", WorkflowFieldKind.NodeReference),
                    Text("pattern"),
                ]),
            },
            Duration("keepFor"),
        ],
        [Next]),

        Node("end", WorkflowNodeType.End, "End", "E", 116, 44, null,
        [
            Strict("status", "completed", "skipped", "cancelled"),
            Expression("result"),
        ],
        []),
    ];

    /// <summary>
    /// ToImmutableDictionary throws on a duplicate key, so two Node(...) entries with the same name
    /// would fail the type's static initialization.
    /// </summary>
    private static readonly ImmutableDictionary<string, WorkflowNodeTypeSpec> ByName =
        Types.ToImmutableDictionary(t => t.TypeName, StringComparer.Ordinal);

    /// <summary>
    /// This is built after ByName and Types, so every declared exit is already present when the map
    /// is filled.
    /// </summary>
    private static readonly ImmutableDictionary<string, WorkflowExitSpec> ForeignExits = BuildForeignExits();

    // ---- helpers -----------------------------------------------------

    private static WorkflowNodeTypeSpec HumanNode()
    {
        // The mode field is both the first body field and the selector passed to Node. Its Default
        // means a node that omits "mode" is treated as an approval node, so approve and reject
        // apply; mode "review" selects next and discard instead.
        var mode = Strict("mode", "approval", "choice", "form", "review") with
        {
            Default = "approval",
            Initial = "approval",
        };

        // The policy is null, so human nodes get no retry or timeout fields and no onFailure exit.
        return Node("human", WorkflowNodeType.Human, "Human Input", "H", 190, 56, null,
        [
            mode,
            Open("channels", "zensavex", "telegram") with { Kind = WorkflowFieldKind.EnumList },
            Template("message"),
            new WorkflowFieldSpec("choices", WorkflowFieldKind.OptionsMap),
            TypeMap("fields"),
            Expression("content"),
            Boolean("mirrorToSource"),
            new WorkflowFieldSpec("ifNoAnswer", WorkflowFieldKind.Record) { Record = IfNo("ifNoAnswer", withDefault: true) },
        ],
        [
            new WorkflowExitSpec("approve", WorkflowExitShape.Single) { Modes = ["approval"] },
            new WorkflowExitSpec("reject", WorkflowExitShape.Single) { Modes = ["approval"] },
            Cases("routes", Text("option")) with
            {
                Modes = ["choice"],
                Selector = Text("routeBy"),
                SelectorOptions = "choices",
                NewCasePrefix = "option",
            },
            new WorkflowExitSpec("next", WorkflowExitShape.Single) { Modes = ["review", "form"] },
            new WorkflowExitSpec("discard", WorkflowExitShape.Single) { Modes = ["review"] },
        ],
        mode);
    }

    /// <summary>
    /// Only human's ifNoAnswer gets the trailing "default" field; wait's ifNoEvent is built with
    /// withDefault false and has just remindEvery, after and then.
    /// </summary>
    private static WorkflowRecordSpec IfNo(string name, bool withDefault) => new(name,
    [
        Duration("remindEvery"),
        Duration("after"),
        Strict("then", "fail", "continue"),
        .. (withDefault ? (ImmutableArray<WorkflowFieldSpec>)[Text("default")] : []),
    ]);

    /// <summary>
    /// All node specs in Types are built through this helper, which derives the policy fields and
    /// failure exit from the policy defaults. The spec's constructor then fills PolicyKeys,
    /// ExitKeys and TrailingKeys from them.
    /// </summary>
    private static WorkflowNodeTypeSpec Node(
        string name,
        WorkflowNodeType type,
        string label,
        string prefix,
        int width,
        int height,
        WorkflowPolicyDefaults? policy,
        ImmutableArray<WorkflowFieldSpec> fields,
        ImmutableArray<WorkflowExitSpec> exits,
        WorkflowFieldSpec? modeField = null,
        bool startsRun = false)
    {
        // With no policy there are zero policy fields, with no idle-timeout default there are two,
        // and otherwise there are three. Agent gets retry, timeout and idleTimeout, while trigger,
        // router and the other StepPolicy types get retry and timeout.
        var policyFields = policy is null
            ? ImmutableArray<WorkflowFieldSpec>.Empty
            : policy.IdleTimeout is null
                ? [RetryField, TimeoutField]
                : [RetryField, TimeoutField, IdleTimeoutField];

        // The shared OnFailure exit is attached exactly when a policy exists. So, for example, the
        // agent's policy keys become retry, timeout, idleTimeout and onFailure.
        return new WorkflowNodeTypeSpec(name, type, prefix, new(width, height), fields, policy, policyFields, policy is null ? null : OnFailure, exits, modeField)
        {
            Label = label,
            StartsRun = startsRun,
        };
    }

    /// <summary>
    /// An exit group of cases, each item holding the discriminator, the extras and
    /// a target.
    /// </summary>
    private static WorkflowExitSpec Cases(string key, WorkflowFieldSpec discriminator, params WorkflowFieldSpec[] extras) => new(key, WorkflowExitShape.Cases)
    {
        Item = new WorkflowRecordSpec(key + " item", [discriminator, .. extras, .. TargetFields()]) { Flow = true },
    };

    /// <summary>
    /// A fresh array is returned per call and appended last in every case item. For example, a
    /// router routes item is key, description, to, label, back, and its discriminator is Fields[0],
    /// the key.
    /// </summary>
    private static ImmutableArray<WorkflowFieldSpec> TargetFields() =>
    [
        new("to", WorkflowFieldKind.NodeReference) { IsRequired = true },
        Prose("label"),
        Boolean("back"),
    ];

    /// <summary>The type words a node may declare.</summary>
    private static IEnumerable<string> TypeNames() =>
    [
        "trigger",
        "agent",
        "router",
        "action",
        "condition",
        "switch",
        "parallel",
        "join",
        "human",
        "wait",
        "readEvents",
        "delay",
        "variables",
        "memory",
        "artifacts",
        "end",
    ];

    /// <summary>
    /// This collects every exit key across all types, plus onFailure, for FindAnyExit and
    /// Classify's foreign-exit step.
    /// </summary>
    private static ImmutableDictionary<string, WorkflowExitSpec> BuildForeignExits()
    {
        var builder = ImmutableDictionary.CreateBuilder<string, WorkflowExitSpec>(StringComparer.Ordinal);

        // Types are walked in declaration order and OnFailure is appended last, which fixes which
        // spec wins for a key that several types share.
        foreach (var exit in Types.SelectMany(t => t.Exits).Append(OnFailure))
        {
            // TryAdd ignores later duplicates, so the first exit declared under a key stays in the
            // map.
            builder.TryAdd(exit.Key, exit);
        }

        return builder.ToImmutable();
    }

    // ---- field constructors ------------------------------------------

    private static WorkflowFieldSpec Text(string key) => new(key, WorkflowFieldKind.Text);

    /// <summary>
    /// Prose is a Text field with the IsProse flag set; the stored kind stays Text.
    /// </summary>
    private static WorkflowFieldSpec Prose(string key) => new(key, WorkflowFieldKind.Text) { IsProse = true };

    private static WorkflowFieldSpec Expression(string key) => new(key, WorkflowFieldKind.Expression);

    private static WorkflowFieldSpec Template(string key) => new(key, WorkflowFieldKind.Template);

    private static WorkflowFieldSpec Dynamic(string key) => new(key, WorkflowFieldKind.DynamicScalar);

    private static WorkflowFieldSpec Duration(string key) => new(key, WorkflowFieldKind.Duration);

    private static WorkflowFieldSpec Boolean(string key) => new(key, WorkflowFieldKind.Boolean);

    /// <summary>
    /// Only the lower bound is set here; callers that need an upper bound add Maximum with a
    /// with-expression, as schemaVersion does.
    /// </summary>
    private static WorkflowFieldSpec Integer(string key, int minimum) => new(key, WorkflowFieldKind.Integer) { Minimum = minimum };

    private static WorkflowFieldSpec Strings(string key) => new(key, WorkflowFieldKind.StringList);

    private static WorkflowFieldSpec Templates(string key) => new(key, WorkflowFieldKind.TemplateMap);

    private static WorkflowFieldSpec TypeMap(string key) => new(key, WorkflowFieldKind.TypeMap);

    /// <summary>
    /// Strict enums flag any value outside the list as an error; for example, retry backoff
    /// "linear" would be rejected.
    /// </summary>
    private static WorkflowFieldSpec Strict(string key, params string[] values) => new(key, WorkflowFieldKind.Enum)
    {
        Values = [.. values],
        UnknownValueIsError = true,
    };

    /// <summary>
    /// Open enums list the known values but do not make other values an error. For example, harness
    /// "claude" is offered, while other harness names are not flagged.
    /// </summary>
    private static WorkflowFieldSpec Open(string key, params string[] values) => new(key, WorkflowFieldKind.Enum)
    {
        Values = [.. values],
        UnknownValueIsError = false,
    };
}
