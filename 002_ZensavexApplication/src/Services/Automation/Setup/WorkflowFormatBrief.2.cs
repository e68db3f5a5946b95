/*
 * Builds the Markdown brief (in Russian) that describes the workflow YAML format to the agent,
 * with LF line endings throughout. Generate writes fixed text for the top-level keys, transitions
 * and expressions, then adds sections drawn from live catalogues: node types, agent presets, the
 * runtime's actions and events, and one built-in template as an example. AppendType, Describe and
 * DescribeExit turn each node type's fields and exits into a single line. AppendCapabilities
 * renders the runtime catalogue. Every helper appends to the same builder, so the order of calls
 * in Generate sets the order of sections in the brief.
 */
using System.Globalization;
using System.Text;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The specification of the workflow YAML format, shown to the agent by the setup
/// assistant.
/// </summary>
public static class WorkflowFormatBrief
{
    /// <summary>
    /// The brief for the given runtime: the format itself, then the capability
    /// catalogue (actions, events), so the agent chooses from real
    /// values and not from its memory.
    /// </summary>
    public static string Generate(IRunCapabilityCatalog catalog)
    {
        // The one builder is passed to every helper, which appends in place; nothing is returned
        // until the final ToString.
        StringBuilder b = new();
        b.AppendLf("# Формат workflow Zensavex (schemaVersion 1)");
        b.AppendLf("");
        b.AppendLf("Верхний уровень YAML: `schemaVersion: 1`, `name`, `description`, `nodes` (id узла → узел), `loops` (id цикла → цикл).");
        b.AppendLf("Не пиши `layout`, `origin` и `template`: Zensavex расставит узлы сам.");
        b.AppendLf("Id узла — буква типа и номер (`T1`, `A2`, `X3`), латиница и цифры. Каждый узел: `type`, `name` (понятное человеку название этапа), поля типа, переходы.");
        b.AppendLf("Ровно один `trigger`, хотя бы один `end`. На каждый узел, кроме триггера, должен вести переход.");
        b.AppendLf("");
        b.AppendLf("## Переход");
        b.AppendLf("Цель перехода — id узла (`next: A2`) или запись `{to: A2, label: Текст, back: true}`. `back: true` ставится на переход НАЗАД (цикл); любой цикл без `back: true` — ошибка, и `back: true` без цикла — тоже ошибка.");
        b.AppendLf("Цикл с `back` ограничивают записью в `loops`: `L1: {name: …, members: [узлы на пути от цели назад до источника], maxIterations: 5, onLimit: ask}`. Узел — не больше чем в одном цикле.");
        b.AppendLf("");
        b.AppendLf("## Выражения и шаблоны");
        // Root names come from WorkflowExpressions.RootNames, so the list follows the evaluator's
        // code; each name is wrapped in backticks and joined with commas.
        b.Append("Корни: ").Append(string.Join(", ", WorkflowExpressions.RootNames.Select(r => "`" + r + "`"))).AppendLf(". Пример: `nodes.A1.output.size`, `trigger.issue.key`, `target.rules.statuses.returned`.");
        b.AppendLf("Операторы: `==`, `!=`, `<`, `>`, `and`, `or`, `not`, `??` (значение или запасное), `in` (элемент списка справа), `contains`, индексы `a[b]`.");
        b.AppendLf("Поле-выражение пишется без скобок (`if: nodes.C1.output.ok`). Поле-шаблон — текст с подстановками `{{ … }}`. Динамическое поле — значение или ровно одна подстановка.");
        // Only the base types come from WorkflowValueGrammar.BaseTypes; the enum, list and
        // optional syntax is fixed text appended after them.
        b.Append("Типы в `output` и `fields`: ").Append(string.Join(", ", WorkflowValueGrammar.BaseTypes.Select(t => "`" + t + "`"))).AppendLf(", `enum(a|b|c)`; список — с `[]` (`string[]`); необязательное поле — имя с `?` (`notes?: markdown`).");
        b.AppendLf("Длительность: `30s`, `10m`, `4h`, `2d` или `never`.");
        b.AppendLf("");
        b.AppendLf("## Типы узлов");
        // Writes one line per node type, in catalogue order.
        foreach (WorkflowNodeTypeSpec type in WorkflowNodeCatalog.Types)
        {
            AppendType(b, type);
        }

        b.AppendLf("");
        b.AppendLf("## Пресеты агентов (`preset`)");
        foreach (WorkflowAgentPreset preset in WorkflowAgentPresets.All)
        {
            // InvariantCulture keeps the interpolated values independent of the machine's culture;
            // the preset's outputs are listed as "name: type" pairs.
            b.Append(CultureInfo.InvariantCulture, $"- `{preset.Id}` — {preset.Label}: {preset.Description}; harness {preset.Harness}, permissions {preset.Permissions}; output ")
                .AppendLf(string.Join(", ", preset.Output.Select(o => o.Name + ": " + o.Type)));
        }

        b.AppendLf("Пресет только подставляет значения по умолчанию: всё нужное (harness, permissions, repository, instructions, output) всё равно пиши явно.");
        b.AppendLf("");
        AppendCapabilities(b, catalog);
        b.AppendLf("");
        b.AppendLf("## Пример (встроенный шаблон «Standup digest»)");
        b.AppendLf("```yaml");
        // TrimEnd drops trailing whitespace and newlines, so the closing code fence follows the
        // template's last line directly.
        b.AppendLf(WorkflowBuiltInTemplates.Text("standup-digest").TrimEnd());
        b.AppendLf("```");
        // Lines written by AppendLf already end in LF; this replace normalises any CRLF carried in
        // by embedded text, such as the template.
        return b.ToString().Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Extension on StringBuilder that always ends a line with '\n', whereas AppendLine uses
    /// Environment.NewLine. Called with no argument, it writes an empty line.
    /// </summary>
    private static StringBuilder AppendLf(this StringBuilder b, string text = "")
    {
        return b.Append(text).Append('\n');
    }

    private static void AppendType(StringBuilder b, WorkflowNodeTypeSpec type)
    {
        // The sample id is the prefix plus "1", so a type with prefix `A` is shown as `A1`.
        b.Append(CultureInfo.InvariantCulture, $"- `{type.TypeName}` ({type.Label}, id `{type.IdPrefix}1`): ");
        List<string> fields = type.Fields.Select(Describe).ToList();
        // Field descriptions are joined with "; ", and a type with no fields gets an explicit "no
        // fields" phrase instead of an empty gap.
        b.Append(fields.Count == 0 ? "полей нет" : string.Join("; ", fields));
        // A type without exits is marked as a terminal (end) node.
        if (type.Exits.Length > 0)
        {
            b.Append(". Переходы: " + string.Join("; ", type.Exits.Select(DescribeExit)));
        }
        else
        {
            b.Append(". Переходов нет (конец)");
        }

        WorkflowPolicyDefaults? policy = type.Policy;
        if (policy is not null)
        {
            // The doubled braces produce the literal text `{max, delay, backoff}`; `idleTimeout`
            // is mentioned only when the type's policy fields include that key, and the default
            // retry count and timeout come from the type's policy.
            b.Append(CultureInfo.InvariantCulture, $". Политика: `retry {{max, delay, backoff}}`, `timeout`{(type.PolicyFields.Any(f => f.Key == "idleTimeout") ? ", `idleTimeout`" : "")}, `onFailure: ask | fail | <цель>` (по умолчанию retry {policy.RetryMax}, timeout {policy.Timeout})");
        }

        // Each type line closes with a period and LF, whichever branches ran.
        b.AppendLf(".");
    }

    private static string Describe(WorkflowFieldSpec field)
    {
        string s = "`" + field.Key + "`";
        // For Enum, UnknownValueIsError chooses between strict "one of" wording and "for example"
        // wording; a Record with no spec renders as "{}", and kinds not listed fall back to the
        // enum member's name.
        string kind = field.Kind switch
        {
            WorkflowFieldKind.Text => "текст",
            WorkflowFieldKind.Expression => "выражение",
            WorkflowFieldKind.Template => "шаблон",
            WorkflowFieldKind.DynamicScalar => "значение или {{…}}",
            WorkflowFieldKind.Enum => (field.UnknownValueIsError ? "одно из: " : "например: ") + string.Join(" | ", field.Values),
            WorkflowFieldKind.EnumList => "список из: " + string.Join(" | ", field.Values),
            WorkflowFieldKind.Boolean => "true | false",
            WorkflowFieldKind.Integer => "целое",
            WorkflowFieldKind.Duration => "длительность",
            WorkflowFieldKind.NodeReference => "id узла",
            WorkflowFieldKind.Literal => "литерал",
            WorkflowFieldKind.StringList => "список строк",
            WorkflowFieldKind.NodeReferenceList => "список id узлов",
            WorkflowFieldKind.TemplateMap => "карта имя → шаблон",
            WorkflowFieldKind.TypeMap => "карта поле → тип",
            WorkflowFieldKind.OptionsMap => "карта имя → список вариантов",
            WorkflowFieldKind.Record => "{" + string.Join(", ", field.Record?.AllFields.Select(f => f.Key) ?? []) + "}",
            WorkflowFieldKind.RecordList => "список {" + string.Join(", ", field.Record?.AllFields.Select(f => f.Key) ?? []) + "}",
            _ => field.Kind.ToString(),
        };

        // The preset enum is rewritten to point at the presets section below, rather than listing
        // preset ids inline.
        if (field.Kind == WorkflowFieldKind.Enum && field.Key == "preset")
        {
            kind = "id пресета (ниже)";
        }

        s += " — " + kind;
        // A field with a ListForm also accepts a list of records, and that record's keys are
        // appended as the alternative.
        if (field.ListForm is WorkflowRecordSpec list)
        {
            s += " или список {" + string.Join(", ", list.AllFields.Select(f => f.Key)) + "}";
        }
        // A field counts as required when IsRequired is set or any Requirement exists, e.g. a
        // required Integer `max` becomes "`max` — целое (обязательно)".
        if (field.IsRequired || field.Requirement is not null)
        {
            s += " (обязательно)";
        }

        return s;
    }

    private static string DescribeExit(WorkflowExitSpec exit)
    {
        // Only List and Cases shapes add a suffix; every other shape leaves the exit as just its
        // key.
        string shape = exit.Shape switch
        {
            WorkflowExitShape.List => " — список целей",
            WorkflowExitShape.Cases => " — список {" + string.Join(", ", exit.Item?.AllFields.Select(f => f.Key) ?? []) + "}",
            _ => "",
        };

        string s = "`" + exit.Key + "`" + shape;
        if (exit.Selector is { } name)
        {
            // The selector's key and options are placed before the exit text, so the line reads
            // selector + exit.
            s = "`" + name.Key + "` (имя выбора из `" + exit.SelectorOptions + "`) + " + s;
        }

        // Modes are joined with "/", e.g. two modes a and b give "(mode a/b)".
        if (!exit.Modes.IsEmpty)
        {
            s += " (mode " + string.Join("/", exit.Modes) + ")";
        }

        return s;
    }

    private static void AppendCapabilities(StringBuilder b, IRunCapabilityCatalog catalog)
    {
        b.AppendLf("## Действия (`uses` узла `action`) — только эти");
        // A null catalog, or a null action list, gives an empty list; the heading still appears,
        // followed by a "none right now" line.
        IReadOnlyList<RunActionInfo> actions = catalog?.Actions() ?? [];
        if (actions.Count == 0)
        {
            b.AppendLf("- (сейчас ни одного)");
        }

        // Each action line holds uses, title, parameters (or a dash), then aliases and a write
        // warning when they apply.
        foreach (RunActionInfo action in actions)
        {
            b.Append(CultureInfo.InvariantCulture, $"- `{action.Uses}` — {action.Title}; with: ")
                .Append(action.Parameters.Length == 0 ? "—" : string.Join(", ", action.Parameters));
            if (!action.Aliases.IsEmpty)
            {
                b.Append("; то же: ").Append(string.Join(", ", action.Aliases.Select(a => "`" + a + "`")));
            }

            if (action.Writes)
            {
                b.Append("; меняет внешнюю систему (первый раз в проекте Zensavex спросит подтверждение)");
            }

            b.AppendLf();
        }

        b.AppendLf("Шага, которого нет в списке, нет и в Zensavex: сделай его шагом агента или предложи локальный элемент `local.<id>` (см. инструкции).");
        b.AppendLf();
        b.AppendLf("## События (`event` триггера и `wait`)");
        // Unlike actions, events fall back to RunCapabilityCatalog.KnownEvents when the catalog or
        // its result is null, so the events section is not emptied by a missing catalog.
        IReadOnlyList<RunEventInfo> events = catalog?.Events() ?? RunCapabilityCatalog.KnownEvents;
        foreach (RunEventInfo eventItem in events)
        {
            b.Append(CultureInfo.InvariantCulture, $"- `{eventItem.Id}` — {eventItem.Title}");
            if (eventItem.Parameters.Length > 0)
            {
                b.Append("; with: ").Append(string.Join(", ", eventItem.Parameters));
            }
            b.AppendLf();
        }

        // Fixed closing note about correlating waits by issue key and de-duplicating repeated
        // events.
        b.AppendLf("Ожидание по задаче коррелируется `correlateBy: trigger.issue.key`; повтор события Zensavex не дублирует.");
    }
}
