/*
 * Builds a Markdown brief of the workflow YAML format in one StringBuilder, in a fixed order: the
 * format rules, a line per node type from WorkflowNodeCatalog.Types, the agent presets, then the
 * catalogue's actions and events, and finally a built-in template as an example. AppendType
 * describes each node type, using Describe for its fields and DescribeExit for its transitions.
 * Every line ends in a bare '\n', and the final Replace also turns any "\r\n" inside embedded
 * texts into '\n'. The catalogue may be null: the actions section then reports none, while events
 * fall back to RunCapabilityCatalog.KnownEvents.
 */
using System.Globalization;
using System.Text;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The description of the YAML format and the library the agent may use — what the workflow officer is
/// given in his prompt so that his first ask already produces a YAML that Zensavex accepts and that
/// solves the task. It is generated from the format types and from the capability catalogue, so the
/// brief and the format cannot diverge.
/// </summary>
public static class WorkflowFormatBrief
{
	/// <summary>The brief text for a workflow officer, listing the actions and events the catalogue knows.</summary>
	public static string Generate(IRunCapabilityCatalog? catalog)
	{
		StringBuilder builder = new();

		AppendLf(builder, "# The Zensavex workflow format (schemaVersion 1)");
		AppendLf(builder, "");
		AppendLf(builder, "The YAML's top level: `schemaVersion: 1`, `name`, `description`, `nodes` (node id → node), `loops` (loop id → loop).");
		AppendLf(builder, "Do not write `layout`, `origin` or `template`: Zensavex lays the nodes out itself.");
		AppendLf(builder, "A node id is the type's letter and a number (`T1`, `A2`, `X3`), Latin letters and digits. Every node: `type`, `name` (the stage's name a person understands), the type's fields, the transitions.");
		AppendLf(builder, "Exactly one `trigger`, at least one `end`. Every node but the trigger must have a transition leading to it.");
		AppendLf(builder, "");
		AppendLf(builder, "## Transitions");
		AppendLf(builder, "A transition's target is a node id (`next: A2`) or the record `{to: A2, label: Text, back: true}`. `back: true` marks a transition BACK (a loop); any loop without `back: true` is an error, and so is `back: true` without a loop.");
		AppendLf(builder, "A loop with `back` is bounded by an entry in `loops`: `L1: {name: …, members: [the nodes on the path from the target back to the source], maxIterations: 5, onLimit: ask}`. A node is in one loop at most.");
		AppendLf(builder, "");
		AppendLf(builder, "## Expressions and templates");
		// The roots listed here are read from WorkflowExpressions.RootNames, so this line follows
		// whatever roots the expression code defines.
		AppendLf(builder, "Roots: " + string.Join(", ", WorkflowExpressions.RootNames.Select(r => $"`{r}`")) + ". For example: `nodes.A1.output.size`, `trigger.issue.key`, `target.rules.statuses.returned`.");
		AppendLf(builder, "Operators: `==`, `!=`, `<`, `>`, `and`, `or`, `not`, `??` (the value or a fallback), `in` (an item of the list on the right), `contains`, indexes `a[b]`.");
		AppendLf(builder, "An expression field is written without braces (`if: nodes.C1.output.ok`). A template field is text with `{{ … }}` substitutions. A dynamic field is a value or exactly one substitution.");
		AppendLf(builder, "Types in `output` and `fields`: " + string.Join(", ", WorkflowValueGrammar.BaseTypes.Select(t => $"`{t}`")) + ", `enum(a|b|c)`; a list takes `[]` (`string[]`); an optional field is a name with `?` (`notes?: markdown`).");
		AppendLf(builder, "A duration: `30s`, `10m`, `4h`, `2d` or `never`.");
		AppendLf(builder, "");
		AppendLf(builder, "## Node types");
		foreach (WorkflowNodeTypeSpec type in WorkflowNodeCatalog.Types)
		{
			AppendType(builder, type);
		}
		AppendLf(builder, "");
		AppendLf(builder, "## Agent presets (`preset`)");
		foreach (WorkflowAgentPreset preset in WorkflowAgentPresets.All)
		{
			// Each preset's outputs are appended after the interpolated part as "name: type" pairs
			// joined by ", "; outputs a (string) and b (boolean) give "output a: string, b:
			// boolean".
			AppendLf(builder, string.Create(CultureInfo.InvariantCulture, $"- `{preset.Id}` — {preset.Label}: {preset.Description}; harness {preset.Harness}, permissions {preset.Permissions}; output ") + string.Join(", ", preset.Output.Select(o => o.Name + ": " + o.Type)));
		}
		AppendLf(builder, "A preset only fills in defaults: still write everything needed (harness, permissions, repository, instructions, output) explicitly.");
		AppendLf(builder, "");
		AppendCapabilities(builder, catalog);
		AppendLf(builder, "");
		AppendLf(builder, "## Example (the built-in template “Standup digest”)");
		AppendLf(builder, "```yaml");
		// The example is a real built-in template, so it stays a document Zensavex accepts; TrimEnd
		// keeps a blank line from sitting before the closing fence.
		AppendLf(builder, WorkflowBuiltInTemplates.Text("standup-digest").TrimEnd());
		AppendLf(builder, "```");

		// Embedded texts such as the template may carry "\r\n"; normalising keeps the whole brief
		// on '\n' line endings.
		return builder.ToString().Replace("\r\n", "\n", StringComparison.Ordinal);
	}

	/// <summary>
	/// Appends '\n' rather than calling AppendLine, so the line ending does not depend on
	/// Environment.NewLine.
	/// </summary>
	private static StringBuilder AppendLf(this StringBuilder builder, string text = "") => builder.Append(text).Append('\n');

	private static void AppendType(StringBuilder builder, WorkflowNodeTypeSpec type)
	{
		// The sample id is the prefix followed by 1: a type whose IdPrefix is "A" is shown with id
		// `A1`.
		builder.Append(CultureInfo.InvariantCulture, $"- `{type.TypeName}` ({type.Label}, id `{type.IdPrefix}1`): ");
		List<string> parts = [.. type.Fields.Select(Describe)];
		builder.Append(parts.Count == 0 ? "no fields" : string.Join("; ", parts));
		// A type with no exits is described as a terminal node.
		if (!type.Exits.IsEmpty)
		{
			builder.Append(". Transitions: " + string.Join("; ", type.Exits.Select(DescribeExit)));
		}
		else
		{
			builder.Append(". No transitions (the end)");
		}
		if (type.Policy is not null)
		{
			// The doubled braces print a literal "{max, delay, backoff}". `idleTimeout` is
			// mentioned only when the type's PolicyFields has that key, and the defaults come from
			// type.Policy.
			builder.Append(CultureInfo.InvariantCulture, $". Policy: `retry {{max, delay, backoff}}`, `timeout`{(type.PolicyFields.Any(f => f.Key == "idleTimeout") ? ", `idleTimeout`" : "")}, `onFailure: ask | fail | <target>` (by default retry {type.Policy.RetryMax}, timeout {type.Policy.Timeout})");
		}
		AppendLf(builder, ".");
	}

	private static string Describe(WorkflowFieldSpec field)
	{
		// For Enum, UnknownValueIsError picks "one of:" for a closed set and "e.g.:" when other
		// values pass. Record kinds list the record's field keys, or show "{}" when Record is
		// null. Any other kind falls back to its enum name.
		string kind = field.Kind switch
		{
			WorkflowFieldKind.Text => "text",
			WorkflowFieldKind.Expression => "expression",
			WorkflowFieldKind.Template => "template",
			WorkflowFieldKind.DynamicScalar => "a value or {{…}}",
			WorkflowFieldKind.Enum => (field.UnknownValueIsError ? "one of: " : "e.g.: ") + string.Join(" | ", field.Values),
			WorkflowFieldKind.EnumList => "a list of: " + string.Join(" | ", field.Values),
			WorkflowFieldKind.Boolean => "true | false",
			WorkflowFieldKind.Integer => "integer",
			WorkflowFieldKind.Duration => "duration",
			WorkflowFieldKind.NodeReference => "node id",
			WorkflowFieldKind.Literal => "literal",
			WorkflowFieldKind.StringList => "list of strings",
			WorkflowFieldKind.NodeReferenceList => "list of node ids",
			WorkflowFieldKind.TemplateMap => "map name → template",
			WorkflowFieldKind.TypeMap => "map field → type",
			WorkflowFieldKind.OptionsMap => "map name → list of options",
			WorkflowFieldKind.Record => "{" + string.Join(", ", field.Record?.AllFields.Select(f => f.Key) ?? []) + "}",
			WorkflowFieldKind.RecordList => "list of {" + string.Join(", ", field.Record?.AllFields.Select(f => f.Key) ?? []) + "}",
			_ => field.Kind.ToString(),
		};
		// The preset field is an enum whose values are listed with descriptions in the presets
		// section, so its values are not repeated here.
		if (field.Kind == WorkflowFieldKind.Enum && field.Key == "preset")
		{
			kind = "a preset id (below)";
		}
		string text = "`" + field.Key + "` — " + kind;
		// ListForm means the field also accepts a list of records with these keys instead of its
		// single form.
		if (field.ListForm is { } variants)
		{
			text += " or a list of {" + string.Join(", ", variants.AllFields.Select(f => f.Key)) + "}";
		}
		// This requirement is conditional, so it gets its own wording and is checked before the
		// general case. Otherwise a field counts as required when IsRequired is set or it has any
		// Requirement.
		if (field.Requirement?.Code == "workflow.agent-no-repository")
		{
			text += " (required except for a readOnly scratch agent)";
		}
		else if (field.IsRequired || field.Requirement is not null)
		{
			text += " (required)";
		}
		return text;
	}

	private static string DescribeExit(WorkflowExitSpec exit)
	{
		// Only List and Cases shapes add a suffix; any other shape shows just the key.
		string text = "`" + exit.Key + "`" + exit.Shape switch
		{
			WorkflowExitShape.List => " — a list of targets",
			WorkflowExitShape.Cases => " — a list of {" + string.Join(", ", exit.Item?.AllFields.Select(f => f.Key) ?? []) + "}",
			_ => "",
		};
		if (exit.Selector is { } selector)
		{
			// The selector is put in front; with selector `mode`, options `modes` and a List exit
			// `next`, the text reads "`mode` (a choice's name from `modes`) + `next` — a list of
			// targets".
			text = $"`{selector.Key}` (a choice's name from `{exit.SelectorOptions}`) + " + text;
		}
		if (!exit.Modes.IsEmpty)
		{
			// Modes are joined with "/", giving e.g. " (mode a/b)".
			text += " (mode " + string.Join("/", exit.Modes) + ")";
		}
		return text;
	}

	private static void AppendCapabilities(StringBuilder builder, IRunCapabilityCatalog? catalog)
	{
		AppendLf(builder, "## Actions (`uses` of an `action` node) — only these");
		// A null catalogue yields an empty list, so the section still appears with the "(none
		// right now)" line.
		IReadOnlyList<Dto.Automation.Runs.RunActionInfo> actions = catalog?.Actions() ?? [];
		if (actions.Count == 0)
		{
			AppendLf(builder, "- (none right now)");
		}
		foreach (Dto.Automation.Runs.RunActionInfo action in actions)
		{
			builder.Append(CultureInfo.InvariantCulture, $"- `{action.Uses}` — {action.Title}; with: ")
				.Append(action.Parameters.IsEmpty ? "—" : string.Join(", ", action.Parameters));
			if (!action.Aliases.IsEmpty)
			{
				builder.Append("; also: " + string.Join(", ", action.Aliases.Select(a => "`" + a + "`")));
			}
			if (action.Writes)
			{
				builder.Append("; changes an outside system (the first time in a project Zensavex asks to confirm)");
			}
			AppendLf(builder);
		}
		AppendLf(builder, "A step that is not in the list is not in Zensavex either: make it an agent step or propose a local element `local.<id>` (see the instructions).");
		AppendLf(builder, "");
		AppendLf(builder, "## Events (`event` of a trigger and of `wait`)");
		// Unlike actions, events are never empty because of a missing catalogue: the known events
		// are listed instead.
		IReadOnlyList<Dto.Automation.Runs.RunEventInfo> events = catalog?.Events() ?? RunCapabilityCatalog.KnownEvents;
		foreach (Dto.Automation.Runs.RunEventInfo item in events)
		{
			builder.Append(CultureInfo.InvariantCulture, $"- `{item.Id}` — {item.Title}");
			if (!item.Parameters.IsEmpty)
			{
				builder.Append("; with: " + string.Join(", ", item.Parameters));
			}
			AppendLf(builder);
		}
		// This closing note is printed whichever event list was used.
		AppendLf(builder, "A wait on a ticket is correlated with `correlateBy: trigger.issue.key`; Zensavex never duplicates a repeated event.");
	}
}
