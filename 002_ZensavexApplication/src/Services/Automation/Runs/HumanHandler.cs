using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// A stage that waits for a person: the question it asks, and the answer that comes back through
/// <c>human-approval</c>.
/// </summary>
internal sealed class HumanHandler : IRunNodeHandler
{
	public static HumanHandler Instance { get; } = new();

	/// <summary>
	/// The pause: the run stops on the node, says what it is waiting for, and arms its own
	/// reminders and deadline.
	/// </summary>
	/// <remarks>
	/// The human is asked on Telegram unless <c>channels</c> names other channels without it.
	/// </remarks>
	public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
	{
		var node = visit.Node;
		var execution = visit.Execution;
		var stageName = RunStepContext.StageName(node);
		var mode = ModeOf(node);
		if (mode is null)
		{
			return new NodeOutcome.Fail("expression.invalid",
				$"“{stageName}” has a mode Zensavex does not know.", Retryable: false);
		}

		var scope = context.Scope();

		// What the human reads — the stage's own message, then the node's content.
		var prompt = string.Empty;
		var message = node.GetText("message");
		if (message is not null)
		{
			var template = RunTemplateRenderer.Render(message, WorkflowTextKind.Template, scope);
			if (!template.IsValid)
			{
				return new NodeOutcome.Fail("expression.invalid",
					$"The message of “{stageName}” does not parse: {template.Error}", Retryable: false);
			}
			prompt = RunTemplateRenderer.TextOf(template.Value).Trim();
		}
		var content = node.GetText("content");
		// Whitespace-only content is skipped so it does not add an empty paragraph to the prompt.
		if (content is not null && !string.IsNullOrWhiteSpace(content))
		{
			var contentRender = RunTemplateRenderer.Render(content, WorkflowTextKind.Expression, scope);
			if (!contentRender.IsValid)
			{
				return new NodeOutcome.Fail("expression.invalid",
					$"The content of “{stageName}” does not parse: {contentRender.Error}", Retryable: false);
			}
			var extra = RunTemplateRenderer.TextOf(contentRender.Value).Trim();
			if (extra is { Length: > 0 })
			{
				// The message and the content are separated by a blank line; either one alone is
				// used as it stands.
				prompt = prompt.Length == 0 ? extra : $"{prompt}\n\n{extra}";
			}
		}
		if (prompt.Length == 0)
		{
			// With neither message nor content, the stage name is the question.
			prompt = stageName;
		}

		var options = OptionsOf(node, mode, out var others);
		// A choice with no options could never be answered, so it fails on entry rather than
		// waiting forever.
		if (mode == "choice" && options.IsEmpty)
		{
			return new NodeOutcome.Fail("expression.invalid",
				$"“{stageName}” has no options to choose from (its routeBy names no choice).", Retryable: false);
		}

		// Where the human is asked. Empty means "not said", and then Telegram is used.
		var channels = node.GetList("channels");
		// Channel names are compared ordinally, so Telegram in another casing does not count.
		var askTelegram = channels.IsEmpty || channels.Contains("telegram", StringComparer.Ordinal);

		// The detail a channel that can offer buttons shows: one alternative route per line.
		var detail = others.IsEmpty
			? null
			: string.Join('\n', others.Select(kv => $"{kv.Key}: {string.Join(" | ", kv.Value)}"));
		context.Ask(execution, node, kind: "human", text: prompt, recommendation: null!,
			options: options, allowFreeText: true, questionContext: detail, post: askTelegram);

		// The first reminder is armed with repetition 1, matching the default count a reminder
		// without data assumes.
		var (firstReminder, deadline, _) = WaitHandler.IfNo(node, "ifNoAnswer");
		WaitHandler.ArmIfNo(context, execution, node, firstReminder, deadline, 1);

		if (node.GetBoolean("mirrorToSource") == true)
		{
			context.Note("warning",
				$"“{stageName}” asks to mirror the question to the ticket; Zensavex does not do that yet.",
				execution.Id, node.Id);
		}
		return new NodeOutcome.Suspend(ExecutionStatus.NeedsAnswer);
	}

	/// <summary>
	/// The question being answered — through <c>human-approval</c>, a channel button, or
	/// the dashboard — a reminder falling due, and running out of time without an answer, which
	/// <c>ifNoAnswer</c> either gives up or answers with the node's own default.
	/// </summary>
	public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
	{
		var node = visit.Node;
		var execution = visit.Execution;
		// Any signal arriving after the pause has ended, such as a late timer or a second answer,
		// is ignored rather than deciding twice.
		if (execution.Status != ExecutionStatus.NeedsAnswer)
		{
			return NodeOutcome.Ignore;
		}

		if (signal.Input is RunInput.Answer answer)
		{
			// Only an answer to this stage's own human question may decide it; answers to other
			// questions are ignored.
			if (signal.Question is not { Kind: "human" } question)
			{
				return NodeOutcome.Ignore;
			}

			// Picked is null for a free-text answer that names none of the options.
			var (picked, typed) = RunQuestionFactory.Interpret(question, answer.Reply);
			// An answer is dropped, and the question stays open, when it names no option but the
			// question insists on one, or when it carries neither an option nor text.
			if ((picked is null && RunQuestionFactory.OptionRequired(question)) || (picked is null && typed is null))
			{
				context.Note("ignored",
					$"“{RunQuestionFactory.Render(answer.Reply.Option, answer.Reply.Text)}” picks none of {string.Join(", ", question.Options!)}.",
					execution.Id, node.Id);
				return NodeOutcome.Ignore;
			}

			context.Answer(question, answer.Reply);
			return Answered(context, visit, picked, typed, answer.Reply.By, question.Id, timedOut: false);
		}

		if (signal.Input is not RunInput.TimerDue)
		{
			return NodeOutcome.Ignore;
		}

		// The reminder clock: remind the human, counting the reminders sent.
		if (signal.Timer is { Kind: "remind" } remind)
		{
			// A reminder timer with no count in its data is taken as the first one; the count
			// travels in the timer so each reminder can arm the one after it with repetition + 1.
			var repetition = (int)((remind.Data?["count"] as RunNumber)?.AsInteger() ?? 1);
			// The notification key carries the execution id and the repetition, so each reminder
			// of a run gets a distinct key, e.g. remind:42:3 for the third reminder of execution
			// 42.
			context.Commands.Add(new RunCommand.Notify(
				context.Texts.HumanReminder(RunStepContext.StageName(node)),
				string.Create(CultureInfo.InvariantCulture, $"remind:{execution.Id}:{repetition}")));
			// Every reminder arms the next one on the same curve; nothing clears the pause but
			// an answer or the deadline.
			var (firstReminder, _, _) = WaitHandler.IfNo(node, "ifNoAnswer");
			// Passing no deadline here leaves the deadline armed on entry as the only one;
			// repetition + 1 places the next reminder further along the curve.
			WaitHandler.ArmIfNo(context, execution, node, firstReminder, null, repetition + 1);
			return NodeOutcome.Ignore;
		}

		if (signal.Timer is { Kind: "deadline" })
		{
			var config = node.Get("ifNoAnswer") as YamlMapping;
			var then = (config?.Get("then") as YamlScalar)?.Value;
			var fallback = (config?.Get("default") as YamlScalar)?.Value;
			// Open questions are withdrawn before either outcome, so a late reply cannot resume a
			// node that has already failed or moved on.
			context.WithdrawQuestions(execution.Id);

			// The default is used only when then is exactly continue (ordinal, case-sensitive) and
			// a non-blank default is given; any other setting fails the run.
			if (string.Equals(then, "continue", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(fallback))
			{
				// The timed-out answer carries no text, so a choice stage fills its other lists
				// with absent values and a form with nulls.
				return Answered(context, visit, DefaultOption(node, fallback.Trim()), null, "zensavex:timeout",
					questionId: null, timedOut: true);
			}

			return new NodeOutcome.Fail("human.noAnswer",
				$"Nobody answered “{RunStepContext.StageName(node)}” in time.", Retryable: false);
		}

		return NodeOutcome.Ignore;
	}

	/// <summary>What a picked reply, a typed one, or the deadline's default turns into.</summary>
	private static NodeOutcome Answered(
		RunStepContext context,
		NodeVisit visit,
		string? option,
		string? text,
		string by,
		string? questionId,
		bool timedOut)
	{
		var node = visit.Node;
		// A mode that cannot be resolved here falls back to approval; Enter already refuses such a
		// node, so this only guards the resume path.
		var mode = ModeOf(node) ?? "approval";

		var fields = new List<KeyValuePair<string, RunValue>>();
		string slot;
		switch (mode)
		{
			case "approval":
			{
				// Anything but a rejection reads as an approval.
				fields.Add(new("decision", RunValue.Of(option)));
				// Only reject, in any case, leads to the reject slot; a timeout default such as
				// accept or an empty pick still routes to approve.
				slot = string.Equals(option, "reject", StringComparison.OrdinalIgnoreCase) ? "reject" : "approve";
				break;
			}
			case "review":
			{
				fields.Add(new("decision", RunValue.Of(option)));
				slot = string.Equals(option, "discard", StringComparison.OrdinalIgnoreCase) ? "discard" : "next";
				break;
			}
			case "choice":
			{
				// A choice without routeBy records its pick under an empty key.
				var defaultKey = node.GetText("routeBy") ?? "";
				fields.Add(new(defaultKey, RunValue.Of(option)));

				// The other choice lists are picked out of the reply by the words overlapping
				// with their keys (class / urgency …); a pick may be absent.
				OptionsOf(node, mode, out var others);
				foreach (var (key, optionList) in others)
				{
					fields.Add(new(key, RunValue.Of(PickFrom(text, key, optionList))));
				}

				// A route whose case names the option takes precedence, then a slot named for
				// the option itself; `routes` is the catch-all.
				slot = context.Graph.EdgesFrom(node.Id)
					.FirstOrDefault(e => e.ExitKey == "routes" && e.CaseValue is { } v
						&& string.Equals(v.Value, option, StringComparison.OrdinalIgnoreCase))
					?.Slot
					?? option
					?? "routes";
				break;
			}
			default:
			{
				// form: when the reply is a JSON object, its fields; otherwise "Key: value" lines
				// matched to the field names; a single-field form takes the typed text as is.
				fields.AddRange(FormFields(node, text));
				slot = "next";
				break;
			}
		}

		var map = RunValue.Map(fields);
		context.Decide(visit.Execution, by, map, text, questionId);

		var output = map
			.With("text", RunValue.Of(text))
			.With("freeText", RunValue.Of(text))
			.With("by", RunValue.Of(by));
		if (timedOut)
		{
			output = output.With("timedOut", RunValue.True);
		}
		return new NodeOutcome.Continue(slot, output);
	}

	/// <summary>The mode, reached through the same chain loading resolved (directly, or through a type).</summary>
	private static string? ModeOf(WorkflowNode node)
	{
		if (node.Spec?.ModeOf(node.Mapping) is { } mode)
		{
			return mode;
		}
		// No spec to know the stage by: an absent mode is an approval, anything else is a
		// mode Zensavex never learned.
		return node.GetText("mode") is null ? "approval" : null;
	}

	/// <summary>
	/// A stage's options: approval has two, review two, choice names them under <c>choices</c>
	/// (the list under the route key; failing that, the options of its <c>routes</c>). The other
	/// lists are returned separately — they are filled out of the free text.
	/// </summary>
	private static ImmutableArray<string> OptionsOf(WorkflowNode node, string mode, out ImmutableArray<KeyValuePair<string, ImmutableArray<string>>> others)
	{
		others = [];
		switch (mode)
		{
			case "approval":
			{
				return ["approve", "reject"];
			}
			case "review":
			{
				return ["accept", "discard"];
			}
			case "choice":
			{
				var key = node.GetText("routeBy");
				var lists = new List<KeyValuePair<string, ImmutableArray<string>>>();
				if (node.Get("choices") is YamlMapping choices)
				{
					foreach (var entry in choices.Entries)
					{
						if (entry.Value is not YamlSequence list)
						{
							continue;
						}
						var values = list.Items.Select(i => i.Value).OfType<YamlScalar>()
							.Where(s => !s.IsAbsent).Select(s => s.Value.Trim()).ToArray();
						lists.Add(new(entry.Key.Value, values.ToImmutableArray()));
					}
				}
				// The lists other than the routeBy one are returned in their declared order; a
				// routeBy that names no list leaves all of them as others.
				others = lists.Where(c => !string.Equals(c.Key, key, StringComparison.Ordinal)).ToArray().ToImmutableArray();
				var chosen = lists.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.Ordinal)).Value;
				if (!chosen.IsDefaultOrEmpty)
				{
					return chosen;
				}
				if (node.Get("routes") is YamlSequence routes)
				{
					// Route entries without an option scalar are skipped, so a choice can end up
					// with fewer options than routes.
					return [.. routes.Items.Select(i => (i.Value as YamlMapping)?.Get("option")).OfType<YamlScalar>()
						.Where(s => !s.IsAbsent).Select(s => s.Value.Trim())];
				}
				return [];
			}
			default:
			{
				return [];
			}
		}
	}

	/// <summary>
	/// The option a text names: its words are split and the first one that matches an option is
	/// taken; lines of the form <c>key: value</c> are preferred, since they name their own key.
	/// Absent when nothing in the text picks this option.
	/// </summary>
	private static string? PickFrom(string? text, string key, ImmutableArray<string> options)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}
		var words = Words(text);

		// `key: value` lines first (`class: bug`).
		for (var i = 0; i + 1 < words.Count; i++)
		{
			if (string.Equals(words[i], key, StringComparison.OrdinalIgnoreCase)
				&& options.FirstOrDefault(o => string.Equals(o, words[i + 1], StringComparison.OrdinalIgnoreCase)) is { } byKey)
			{
				return byKey;
			}
		}
		// Then any word that is itself an option.
		foreach (var word in words)
		{
			if (options.FirstOrDefault(o => string.Equals(o, word, StringComparison.OrdinalIgnoreCase)) is { } byWord)
			{
				return byWord;
			}
		}
		return null;
	}

	/// <summary>The words of a text, kebab-case ones kept whole (`in-progress`, `pending-response`).</summary>
	private static List<string> Words(string text)
	{
		var words = new List<string>();
		var start = -1;
		// Running to text.Length inclusive closes a word that ends at the last character.
		for (var i = 0; i <= text.Length; i++)
		{
			// Hyphens and underscores stay inside words so kebab- and snake-case options match
			// whole.
			var inWord = i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '-' or '_');
			if (inWord && start < 0)
			{
				start = i;
			}
			else if (!inWord && start >= 0)
			{
				words.Add(text[start..i]);
				start = -1;
			}
		}
		return words;
	}

	/// <summary>The fields of a form's answer: JSON object fields, <c>Key: value</c> lines, or the whole text for a single field.</summary>
	private static IEnumerable<KeyValuePair<string, RunValue>> FormFields(WorkflowNode node, string? text)
	{
		var fields = RunOutputSchema.FieldsOf(node.Get("fields"));
		if (fields.IsEmpty)
		{
			yield break;
		}
		// A JSON reply is used only when it parses to an object; a JSON array or scalar falls back
		// to line parsing.
		var reply = text is not null && RunValue.TryParseJson(text, out var value) && value is RunMap structured ? structured : null;
		var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (reply is null && text is not null)
		{
			// "Key: value" lines — the form the freeText question itself asks for.
			foreach (var line in text.Split('\n'))
			{
				var colon = line.IndexOf(':', StringComparison.Ordinal);
				if (colon > 0)
				{
					// The first line naming a field wins; later repeats of the same key are kept
					// out.
					byName.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
				}
			}
		}
		foreach (var field in fields)
		{
			if (reply is not null)
			{
				yield return new(field.Name, reply[field.Name]);
				continue;
			}
			if (!byName.TryGetValue(field.Name, out var raw))
			{
				// A single-field form, answered in one breath.
				yield return new(field.Name, fields.Length == 1 && text is not null
					? RunValue.Of(text) : RunValue.Null);
				continue;
			}
			yield return new(field.Name, field.Type switch
			{
				"number" when double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => RunValue.Of(number),
				"boolean" => RunValue.Of(raw.ToLowerInvariant() is "true" or "yes" or "да" or "1"),
				_ => RunValue.Of(raw),
			});
		}
	}

	/// <summary>The option a deadline answers with, whatever the node's mode made of it.</summary>
	private static string? DefaultOption(WorkflowNode node, string fallback)
	{
		// A review's `next` default is its accept option.
		return ModeOf(node) == "review" && fallback == "next" ? "accept" : fallback;
	}
}
