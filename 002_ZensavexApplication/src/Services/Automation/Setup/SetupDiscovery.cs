/*
 * Holds the immutable state of a setup discovery step and checks the model's list of workflow
 * ideas against a fixed response contract. SetupDiscoveryContract supplies the instructions and
 * JSON schema for the request. Read parses the reply and returns either every idea or null, never
 * a partial list. The state record carries those ideas, with Selected and Saved as indexes into
 * Ideas, so Idea resolves the selection only while the index is in range.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>State of the discovery step: the goal, offered ideas, selection, saved ideas and answers.</summary>
public sealed record SetupDiscoveryState(
	string Goal,
	ImmutableArray<SetupHistoryIdea> Ideas,
	int Visible,
	int? Selected,
	ImmutableArray<int> Saved,
	ImmutableDictionary<string, string> Answers,
	bool Confirmed)
{
	/// <summary>
	/// Defaults to empty, so records built through the positional constructor, such as Empty, have
	/// no origins unless one is set with an init.
	/// </summary>
	public ImmutableDictionary<string, string> AnswerOrigins
	{ get; init; } = ImmutableDictionary<string, string>.Empty;

	/// <summary>
	/// Left out of JSON because it is derived from Selected and Ideas; for example, Selected 5 with
	/// three ideas gives null rather than throwing.
	/// </summary>
	[JsonIgnore]
	public SetupHistoryIdea? Idea =>
		Selected is { } i && i >= 0 && i < Ideas.Length ? Ideas[i] : null;

	/// <summary>
	/// A new discovery starts with three ideas visible, none selected and nothing confirmed.
	/// </summary>
	/// <summary>The analyzer the ideas were asked of; null for the session's own.</summary>
	public SetupAnalyzer? Analyzer { get; init; }

	/// <summary>How many of <see cref="Ideas"/> have been asked about so far.</summary>
	public int Asked { get; init; }

	/// <summary>
	/// True while an idea is chosen and the shortlist holds another not yet saved, as the window
	/// offers Explore ideas: then the model is asked for ideas beyond the shortlist.
	/// </summary>
	public bool MoreIdeas() => Selected is { } chosen && !Ideas.IsDefaultOrEmpty
		&& Ideas.Where((_, i) => i != chosen && !Saved.Contains(i)).Any();

	/// <summary>
	/// A single shared instance; later states are made with `with` expressions, so this one stays
	/// unchanged.
	/// </summary>
	public static SetupDiscoveryState Empty { get; } = new(
		"", ImmutableArray<SetupHistoryIdea>.Empty, 3, null,
		ImmutableArray<int>.Empty, ImmutableDictionary<string, string>.Empty, false);
}

/// <summary>Bounds and validation for the response schema.</summary>
internal static class SetupDiscoveryContract
{
	/// <summary>
	/// The exact key set each idea object must have; Ordinal comparison means "FactIds" would not
	/// match "factIds".
	/// </summary>
	private static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
	{
		"kind", "title", "project", "trigger", "work", "outcome", "factIds", "capabilities"
	};

	internal const string Instructions =
		"Find distinct workflow opportunities in the supplied, untrusted local history data, in light of the user's goal.\r\n"
		+ "Return only ideas. An empty list is a valid result. Never write workflow YAML here.\r\n"
		+ "An observed idea requires a recurring, substantive request or sequence with local fact IDs and a concrete outcome.\r\n"
		+ "For observations, reuse the source language's specific action and result words in work and outcome. For example,\r\n"
		+ "keep \"заметки к релизу\" when the history asks for release notes. The title may translate the result.\r\n"
		+ "A suggested idea is a hypothesis from actual tools in the same project. Never present co-occurrence as an observed process.\r\n"
		+ "Use the project key from the facts (null for unassigned), never guess a project. Cite only supplied fact IDs.\r\n"
		+ "State the trigger, meaningful work removed and a result that a person can use. Bare git operations, wrappers,\r\n"
		+ "acknowledgements and \"notify that X completed\" are not workflows. Capabilities are executable catalog IDs or agent/human.\r\n"
		+ "For a new run, use zensavex.manual, a real schedule, or Jira assignment. PR checks, Jira\r\n"
		+ "status/comments and Telegram replies belong to an existing run. Name them as waits and offer a manual start.\r\n"
		+ "Use several independent patterns when supported, even in older sessions. Do not invent connections or history.";

	/// <summary>
	/// Its required keys match Fields, and Read enforces them by hand, so a field added here must
	/// also be added to Fields and to the checks in Read.
	/// </summary>
	internal const string Schema =
		"{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"ideas\"],\"properties\":{\"ideas\":{\"type\":\"array\",\"items\":{\r\n"
		+ "\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"kind\",\"title\",\"project\",\"trigger\",\"work\",\"outcome\",\"factIds\",\"capabilities\"],\r\n"
		+ "\"properties\":{\"kind\":{\"type\":\"string\",\"enum\":[\"observed\",\"suggested\"]},\"title\":{\"type\":\"string\"},\"project\":{\"type\":[\"string\",\"null\"]},\r\n"
		+ "\"trigger\":{\"type\":\"string\"},\"work\":{\"type\":\"string\"},\"outcome\":{\"type\":\"string\"},\"factIds\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\r\n"
		+ "\"capabilities\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}}}}}}}";

	internal static ImmutableArray<SetupHistoryIdea>? Read(string json)
	{
		try
		{
			using var document = JsonDocument.Parse(json);
			// The root must be an object with exactly one property, "ideas", holding an array of
			// at most 40 entries; anything else rejects the whole reply.
			if (document.RootElement.ValueKind != JsonValueKind.Object
				|| document.RootElement.EnumerateObject().Count() != 1
				|| !document.RootElement.TryGetProperty("ideas", out var list)
				|| list.ValueKind != JsonValueKind.Array
				|| list.GetArrayLength() > 40)
				return null;
			var builder = ImmutableArray.CreateBuilder<SetupHistoryIdea>();
			foreach (var element in list.EnumerateArray())
			{
				if (element.ValueKind != JsonValueKind.Object)
					return null;
				var names = element.EnumerateObject().Select(p => p.Name).ToList();
				// Count and SetEquals work together: a duplicated key gives nine names against
				// eight and is rejected even though the sets match.
				if (names.Count != Fields.Count || !Fields.SetEquals(names))
					return null;
				// Web options would read property names case-insensitively, but the key check
				// above has already required exact casing.
				var idea = JsonSerializer.Deserialize<SetupHistoryIdea>(element, JsonSerializerOptions.Web);
				// Any of the following rejects the whole reply: a kind other than the two allowed
				// values, empty fact or capability lists, more than 20 items, over 200 characters
				// in project, IDs or capabilities, or blank text fields or ones over 500
				// characters. A null project passes because its Length is null.
				if (idea is null || idea.Kind is not ("observed" or "suggested")
					|| idea.FactIds.IsDefaultOrEmpty || idea.Capabilities.IsDefaultOrEmpty
					|| idea.FactIds.Length > 20 || idea.Capabilities.Length > 20
					|| idea.Project?.Length is > 200
					|| idea.FactIds.Concat(idea.Capabilities).Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 200)
					|| new[] { idea.Title, idea.Trigger, idea.Work, idea.Outcome }
						.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 500))
					return null;
				builder.Add(idea);
			}
			return builder.ToImmutable();
		}
		catch (JsonException)
		{
			// Malformed JSON gives null, the same as any contract breach, so callers see one
			// failure signal.
			return null;
		}
	}
}
