using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Zensavex.App.Services;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Everything the designer draws for a node, decided in one place and as pure data.
/// </summary>
public sealed record WorkflowNodeLook(
    WorkflowNodeShape Shape,
    string AccentKey,
    LucideIconKind Icon,
    bool IsDashed,
    bool IsUnknown,
    string TypeLine,
    string Name,
    string Subtitle,
    string? Tooltip,
    WorkflowTriggerService? Trigger,
    string? HarnessKind);

/// <summary>
/// How a workflow node is drawn, read out, and categorised: icon, shape, colour bucket, type line,
/// name line and the subtitle worked out per node type so a node says what it does.
/// </summary>
/// <remarks>
/// Pure and UI-toolkit-free - icons are carried as <see cref="LucideIconKind"/> values and colours as
/// theme-resource <em>keys</em>, never as Avalonia objects. Everything is a static method over a node;
/// there is no instance and nothing is cached.
/// </remarks>
public static class WorkflowNodePresentation
{
    /// <summary>The subtitle's placeholder for a node with nothing configured yet.</summary>
    public const string NotConfigured = "Not configured";

    /// <summary>The separator between the parts of one line.</summary>
    private const string Separator = " · ";

    /// <summary>
    /// Every term the designer needs to draw one node, decided in one place: the shape, the colour
    /// bucket, the icon, the lines of text and the trigger service.
    /// </summary>
    public static WorkflowNodeLook For(WorkflowNode node)
    {
        // Every part of the look is worked out from the node in this one call. Nothing is stored,
        // so calling it again after an edit reflects the new settings.
        ArgumentNullException.ThrowIfNull(node);

        var type = node.Type;
        var shape = ShapeOf(type);
        // The trigger service is resolved only for trigger nodes with a non-blank event. Every
        // other node carries no service.
        var trigger = type == WorkflowNodeType.Trigger && NonBlank(node.GetText("event")) is { } triggerEvent
            ? WorkflowTriggerPresentation.ServiceFor(triggerEvent)
            : null;
        return new WorkflowNodeLook(
            Shape: shape,
            AccentKey: AccentKeyOf(type),
            Icon: IconOf(type),
            IsDashed: IsDashed(type),
            IsUnknown: type is WorkflowNodeType.Unknown,
            TypeLine: OneLine(TypeLine(node)),
            Name: OneLine(NameLine(node)),
            Subtitle: shape is WorkflowNodeShape.Compact or WorkflowNodeShape.End
                ? null
                : OneLine(Subtitle(node)),
            Tooltip: node.Spec?.Label ?? "Unknown type",
            Trigger: trigger,
            HarnessKind: type is WorkflowNodeType.Agent or WorkflowNodeType.Router
                ? BrandedHarness(node.GetText("harness"))
                : null);
    }

    /// <summary>The shape a node type is drawn as.</summary>
    public static WorkflowNodeShape ShapeOf(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.Trigger => WorkflowNodeShape.Trigger,
        WorkflowNodeType.Parallel or WorkflowNodeType.Join => WorkflowNodeShape.Compact,
        WorkflowNodeType.End => WorkflowNodeShape.End,
        _ => WorkflowNodeShape.Standard,
    };

    /// <summary>Whether a node type is drawn dashed rather than solid.</summary>
    public static bool IsDashed(WorkflowNodeType type) =>
        type is WorkflowNodeType.Wait or WorkflowNodeType.ReadEvents;

    /// <summary>The theme-resource key a node type's accent resolves to.</summary>
    public static string AccentKeyOf(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.Trigger => "ToneGoldBrush",
        WorkflowNodeType.Agent => "ToneOrangeBrush",
        WorkflowNodeType.Router => "WorkflowRouterBrush",
        WorkflowNodeType.Action => "WorkflowActionBrush",
        WorkflowNodeType.Condition or WorkflowNodeType.Switch
            or WorkflowNodeType.Parallel or WorkflowNodeType.Join => "ToneVioletBrush",
        WorkflowNodeType.Human => "WorkflowHumanBrush",
        WorkflowNodeType.Wait or WorkflowNodeType.ReadEvents or WorkflowNodeType.Delay => "WorkflowEventBrush",
        WorkflowNodeType.Variables => "WorkflowDataBrush",
        WorkflowNodeType.Memory => "WorkflowMemoryBrush",
        WorkflowNodeType.Artifacts => "WorkflowArtifactsBrush",
        WorkflowNodeType.End => "ToneGreyBrush",
        _ => "TextFaintBrush",
    };

    /// <summary>The icon a node type is drawn with.</summary>
    public static LucideIconKind IconOf(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.Trigger => LucideIconKind.Zap,
        WorkflowNodeType.Agent => LucideIconKind.Sparkles,
        WorkflowNodeType.Router => LucideIconKind.Signpost,
        WorkflowNodeType.Action => LucideIconKind.Play,
        WorkflowNodeType.Condition or WorkflowNodeType.Switch => LucideIconKind.Diamond,
        WorkflowNodeType.Parallel => LucideIconKind.Split,
        WorkflowNodeType.Join => LucideIconKind.Merge,
        WorkflowNodeType.Human => LucideIconKind.UserCheck,
        WorkflowNodeType.Wait => LucideIconKind.Hourglass,
        WorkflowNodeType.ReadEvents => LucideIconKind.Inbox,
        WorkflowNodeType.Delay => LucideIconKind.Timer,
        WorkflowNodeType.Variables => LucideIconKind.Braces,
        WorkflowNodeType.Memory => LucideIconKind.Database,
        WorkflowNodeType.Artifacts => LucideIconKind.Package,
        WorkflowNodeType.End => LucideIconKind.Flag,
        _ => LucideIconKind.FileQuestionMark,
    };

    /// <summary>
    /// The node's type line: its spec's label, with a detail for spawn and operate nodes, upper-cased.
    /// </summary>
    public static string TypeLine(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        var typeName = node.Spec?.Label ?? "Unknown type";
        // For an operate node the detail is the text before the first dot of the trimmed
        // reference: "git.commit" gives "GIT", "deploy" with no dot gives the whole reference, and
        // ".commit" with a leading dot gives no detail, leaving only the spec label.
        var detail = node.Type switch
        {
            // The preset's label, unless it is the custom one.
            WorkflowNodeType.Agent => NonBlank(node.GetText("preset")) is { } preset &&
                !string.Equals(preset, "custom", StringComparison.OrdinalIgnoreCase)
                    ? WorkflowAgentPresets.Find(preset)?.Label ?? WorkflowTriggerPresentation.Words(preset)
                    : null,

            // The package prefix of the reference, or the whole reference when it has none.
            WorkflowNodeType.Action => NonBlank(node.GetText("uses"))?.Trim() is { } uses &&
                uses.IndexOf('.') is var dot && dot != 0
                    ? dot < 0 ? uses : uses[..dot]
                    : null,

            _ => null,
        };

        // The detail is joined with the same separator used elsewhere, and the whole line is
        // upper-cased with invariant rules so the result does not vary with the current culture.
        return (detail is null ? typeName : $"{typeName}{Separator}{detail}").ToUpperInvariant();
    }

    /// <summary>
    /// A node's name line: the value a mapping writes itself, with join's built-in <c>mode</c> before
    /// the id every node would otherwise fall back to.
    /// </summary>
    public static string NameLine(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (NonBlank(node.Name) is { } name)
        {
            return name;
        }

        // Join has no name of its own; its mode is what the graph should say.
        return node.Type is WorkflowNodeType.Join
            && NonBlank(node.GetText("mode")) is { } mode
                ? $"Join · {WorkflowTriggerPresentation.Words(mode)}"
                : node.Id;
    }

    /// <summary>
    /// The one readable line under a node's name - what it does, worked out per node type from the
    /// mapping the YAML actually wrote.
    /// </summary>
    public static string Subtitle(WorkflowNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Each type reads only the keys it knows about. A blank or missing key yields a fallback
        // or null rather than an empty part.
        return node.Type switch
        {
            WorkflowNodeType.Trigger => NonBlank(node.GetText("event")) is { } trigger
                ? WorkflowTriggerPresentation.Readable(trigger)
                : NotConfigured,

            // 'harness · effort · permissions' - every part optional, present only where written.
            WorkflowNodeType.Agent => Joined(
                Harness(node.GetText("harness")),
                Effort(node.GetText("effort")),
                Humanized(node.GetText("permissions"))),

            WorkflowNodeType.Router => Joined(
                Counted(ItemCount(node, "routes"), "route"),
                Effort(node.GetText("effort"))),

            WorkflowNodeType.Action => NonBlank(node.GetText("uses")) is { } uses
                ? Operation(uses)
                : NotConfigured,

            // A condition is an expression, not prose to re-humanise.
            WorkflowNodeType.Condition => NonBlank(node.GetText("if"))?.Trim() ?? "If / else",

            WorkflowNodeType.Switch => NonBlank(node.GetText("value"))?.Trim() ?? Counted(ItemCount(node, "cases"), "case"),

            // "mode · first channel".
            WorkflowNodeType.Human => Joined(
                Humanized(node.Spec?.ModeOf(node.Mapping) ?? node.GetText("mode")),
                Humanized(node.GetList("channels").FirstOrDefault())),

            WorkflowNodeType.Wait when FirstWaitEvent(node) is { } waited =>
                WorkflowTriggerPresentation.Readable(waited),
            WorkflowNodeType.Wait => NotConfigured,

            WorkflowNodeType.ReadEvents => Events(node.GetList("events")),

            WorkflowNodeType.Delay => NonBlank(node.GetText("duration"))?.Trim(),

            // How many values a node works out - not how many keys the mapping holds.
            WorkflowNodeType.Variables when node.Get("values") is YamlMapping values =>
                Counted(values.Entries.Length, "value"),
            WorkflowNodeType.Variables => Counted(0, "value"),

            // Which operation this memory node performs.
            WorkflowNodeType.Memory => Humanized(node.GetText("operation")),

            WorkflowNodeType.Artifacts => Counted(ItemCount(node, "collect"), "source"),

            WorkflowNodeType.End => null,

            WorkflowNodeType.Unknown => node.TypeName ?? "No type",
            _ => null,
        };
    }

    /// <summary>
    /// A value as capitalised words - unless it is a template expression, which keeps its exact
    /// (trimmed) source. Null for a blank value.
    /// </summary>
    internal static string Humanized(string? value)
    {
        if (NonBlank(value) is { } text)
        {
            var trimmed = text.Trim();
            // A value containing "{{" is a template expression. It is shown exactly as written,
            // apart from trimming, because rewording it into words would change what it says.
            if (!trimmed.Contains("{{", StringComparison.Ordinal))
            {
                return WorkflowTriggerPresentation.Capitalized(WorkflowTriggerPresentation.Words(trimmed));
            }

            return trimmed;
        }

        return null;
    }

    /// <summary>The harness's display name, or the kind as words when it is unknown or custom.</summary>
    private static string Harness(string? kind)
    {
        var k = NonBlank(kind);
        if (k is null)
        {
            return null;
        }

        // The lookup is ordinal and uses the trimmed kind, so "Claude" or "claude " with a
        // different case does not match and falls back to the humanised words.
        var harness = AiHarness.All.FirstOrDefault(o => string.Equals(o.Kind, k.Trim(), StringComparison.Ordinal));
        return harness is null || harness.Kind is "custom"
            ? Humanized(k) // "claude" -> "Claude"
            : harness.DisplayName;
    }

    /// <summary>The effort's display name, or the id as words when it is unknown.</summary>
    private static string Effort(string? id)
    {
        var effort = NonBlank(id);
        if (effort is null)
        {
            return null;
        }

        effort = effort.Trim();
        // Both effort tables are searched, with the general one first, so an id listed in both
        // resolves to the general display name. Entries with an empty id are never matched.
        return AiHarness.Efforts.Concat(AiHarness.CodexEfforts)
            .FirstOrDefault(o => o.Id.Length > 0 && string.Equals(o.Id, effort, StringComparison.Ordinal))
            ?.DisplayName ?? Humanized(effort);
    }

    /// <summary>
    /// The harness kind, trimmed, when it is one of the bundled first-party harnesses
    /// (<c>claude</c>, <c>codex</c>, <c>opencode</c>); otherwise null.
    /// </summary>
    internal static string BrandedHarness(string? kind)
    {
        var trimmed = kind?.Trim();
        // Ordinal comparison on the trimmed kind, so only these exact lower-case spellings count
        // as branded. Null and blank input return null.
        if (trimmed != "claude" && trimmed != "codex" && trimmed != "opencode")
        {
            return null;
        }

        return kind.Trim();
    }

    private static string Operation(string uses)
    {
        // The operation after the package prefix - the package has its own label.
        var trimmed = uses.Trim();
        var dot = trimmed.IndexOf('.');
        // The text after the first dot only, so "git.push.tags" becomes "push.tags" before
        // humanising. A reference ending in a dot leaves an empty operation, which Humanized turns
        // into null, so the whole trimmed reference is used instead.
        var operation = dot < 0 ? trimmed : trimmed[(dot + 1)..];
        return Humanized(operation) ?? Humanized(trimmed);
    }

    /// <summary>
    /// The event a wait waits for: <c>Wait.event</c>, in the YAML an author writes, or the first
    /// entry of the list a loaded document can carry (the parser accepts one or many).
    /// </summary>
    private static string FirstWaitEvent(WorkflowNode node)
    {
        if (NonBlank(node.GetText("event")) is { } single)
        {
            return single;
        }

        // Reached only when "event" is not a non-blank scalar. Then each sequence item must be a
        // mapping whose own "event" is present and non-blank. Items that fail this are skipped
        // rather than ending the search.
        if (node.Get("event") is YamlSequence sequence)
        {
            foreach (var item in sequence.Items)
            {
                if (item.Value is YamlMapping mapping &&
                    mapping.Get("event") is YamlScalar { IsAbsent: false } scalar &&
                    NonBlank(scalar.Value) is { } value)
                {
                    return value;
                }
            }
        }

        return null;
    }

    private static string Events(IReadOnlyList<string> events)
    {
        // The first one that is not blank - a whitespace entry must not mask a real one behind it.
        var first = events.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
        if (first is null)
        {
            return NotConfigured;
        }

        var readable = WorkflowTriggerPresentation.Readable(first);
        // With more than one entry the count covers every entry, blank ones included, so ["", "a",
        // "b"] reads as the readable form of "a" followed by " +2".
        return events.Count <= 1 ? readable : FormattableString.Invariant($"{readable} +{events.Count - 1}");
    }

    private static int ItemCount(WorkflowNode node, string key) =>
        node.Get(key) is YamlSequence sequence ? sequence.Items.Length : 0;

    private static string Counted(int n, string noun) =>
        FormattableString.Invariant($"{n} {noun}{(n == 1 ? "" : "s")}");

    /// <summary>
    /// The non-blank parts, joined in the order given; null when there are none.
    /// </summary>
    private static string Joined(params string?[] parts)
    {
        // Whitespace-only parts are dropped, so no separator is ever doubled or left dangling. For
        // example, harness "codex" with no effort and permissions "read" gives two parts joined by
        // one separator.
        var shown = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return shown.Count == 0 ? null : string.Join(Separator, shown);
    }

    /// <summary>
    /// A node rendering must be one line: any line ending in the text becomes a space.
    /// </summary>
    [return: NotNullIfNotNull(nameof(text))]
    private static string? OneLine(string? text) => text?.ReplaceLineEndings(" ");

    private static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
