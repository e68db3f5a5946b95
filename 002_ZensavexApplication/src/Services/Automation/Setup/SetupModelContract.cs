/*
 * Builds the strict JSON Schema that a setup assistant's reply must follow, and turns a reply
 * string into typed setup records. The schema is built once, when the class is first used:
 * fragment constants hold placeholder tokens, the tokens are replaced with other fragments, and
 * Compact re-serializes the result. Parse checks that the root is an object and passes each nested
 * object to its reader. The readers drop items that lack their required text, trim strings and
 * fill in defaults. The Object, Array, Text, Bool and Int helpers give null, an empty sequence or
 * a fallback when a key is missing or holds the wrong JSON kind, so partial replies still parse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>The assistant's reply object: the schema it is asked for and the parser that reads it.</summary>
internal static class SetupModelContract
{
    /// <summary>
    /// These values match the "next" enum in AnswerShape, but Parse only trims Next and never
    /// checks it against them.
    /// </summary>
    public const string NextAsk = "ask";
    public const string NextPropose = "propose";
    public const string NextConfirm = "confirm";
    public const string NextManual = "manual";
    public const string NextTemplates = "templates";
    public const string NextConnect = "connect";

    private const string NullableString = "{\"type\":[\"string\",\"null\"]}";
    private const string Strings = "{\"type\":\"array\",\"items\":{\"type\":\"string\"}}";

    /// <summary>
    /// The \r\n and indentation sit between JSON tokens, never inside string values, so Compact
    /// removes them.
    /// </summary>
    private const string QuestionShape =
        "{\"anyOf\":[{\"type\":\"null\"},{\"type\":\"object\",\"additionalProperties\":false,\r\n" +
        "  \"required\":[\"id\",\"text\",\"options\",\"multi\",\"allowFreeText\"],\r\n" +
        "  \"properties\":{\"id\":{\"type\":\"string\"},\"text\":{\"type\":\"string\"},\r\n" +
        "    \"options\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"id\",\"label\"],\r\n" +
        "      \"properties\":{\"id\":{\"type\":\"string\"},\"label\":{\"type\":\"string\"}}}},\r\n" +
        "    \"multi\":{\"type\":\"boolean\"},\"allowFreeText\":{\"type\":\"boolean\"}}}]}";

    /// <summary>
    /// The parser does not rely on this enum: any scope other than exactly "project" becomes
    /// "habit".
    /// </summary>
    private const string EvidenceShape =
        "{\"type\":\"array\",\"items\":{\"type\":\"object\",\"additionalProperties\":false,\r\n" +
        "  \"required\":[\"observation\",\"exampleId\",\"project\",\"scope\"],\r\n" +
        "  \"properties\":{\"observation\":{\"type\":\"string\"},\"exampleId\":@NS@,\"project\":@NS@,\r\n" +
        "    \"scope\":{\"type\":\"string\",\"enum\":[\"habit\",\"project\"]}}}}";

    /// <summary>
    /// ReadProposal does not enforce timeoutSeconds as an integer. It falls back to 300 when the
    /// value is absent, zero or negative, or not an Int32.
    /// </summary>
    private const string ElementsShape =
        "{\"type\":\"array\",\"items\":{\"type\":\"object\",\"additionalProperties\":false,\r\n" +
        "  \"required\":[\"id\",\"title\",\"argv\",\"inputs\",\"timeoutSeconds\",\"readOnly\"],\r\n" +
        "  \"properties\":{\"id\":{\"type\":\"string\"},\"title\":{\"type\":\"string\"},\"argv\":@STR@,\"inputs\":@STR@,\r\n" +
        "    \"timeoutSeconds\":{\"type\":\"integer\"},\"readOnly\":{\"type\":\"boolean\"}}}}";

    // Every key is required; a key the assistant does not set is null or empty.
    private const string RulesShape =
        "{\"anyOf\":[{\"type\":\"null\"},{\"type\":\"object\",\"additionalProperties\":false,\r\n" +
        "  \"required\":[\"project\",\"connection\",\"inProgress\",\"testing\",\"returned\",\"done\",\"onReturn\",\"returnHarness\",\"mergeMode\",\"mergeStrategy\",\"mayComment\",\"mayTransition\"],\r\n" +
        "  \"properties\":{\"project\":{\"type\":\"string\"},\"connection\":@NS@,\r\n" +
        "    \"inProgress\":@STR@,\"testing\":@STR@,\"returned\":@STR@,\"done\":@STR@,\r\n" +
        "    \"onReturn\":{\"type\":[\"string\",\"null\"],\"enum\":[\"rework\",\"ask\",\"stop\",null]},\r\n" +
        "    \"returnHarness\":@NS@,\r\n" +
        "    \"mergeMode\":{\"type\":[\"string\",\"null\"],\"enum\":[\"auto\",\"waitForHuman\",null]},\r\n" +
        "    \"mergeStrategy\":@NS@,\r\n" +
        "    \"mayComment\":{\"type\":\"boolean\"},\"mayTransition\":{\"type\":\"boolean\"}}}]}";

    private const string ProposalShape =
        "{\"anyOf\":[{\"type\":\"null\"},{\"type\":\"object\",\"additionalProperties\":false,\r\n" +
        "  \"required\":[\"name\",\"description\",\"yaml\",\"changes\",\"evidence\",\"elements\",\"rules\"],\r\n" +
        "  \"properties\":{\"name\":{\"type\":\"string\"},\"description\":@NS@,\"yaml\":{\"type\":\"string\"},\r\n" +
        "    \"changes\":@STR@,\"evidence\":@E@,\"elements\":@EL@,\"rules\":@R@}}]}";

    /// <summary>
    /// ReadConnection repeats this kind list after trimming and lower-casing the value.
    /// </summary>
    private const string ConnectionShape =
        "{\"anyOf\":[{\"type\":\"null\"},{\"type\":\"object\",\"additionalProperties\":false,\r\n" +
        "  \"required\":[\"kind\",\"reason\",\"projectKey\",\"sampleIssue\"],\r\n" +
        "  \"properties\":{\"kind\":{\"type\":\"string\",\"enum\":[\"jira\",\"github\",\"gitlab\",\"telegram\"]},\"reason\":{\"type\":\"string\"},\r\n" +
        "    \"projectKey\":@NS@,\"sampleIssue\":@NS@}}]}";

    /// <summary>
    /// The root requires all five keys. The nested null/object choices let the assistant fill only
    /// the part that the chosen next step needs.
    /// </summary>
    private const string AnswerShape =
        "{\"type\":\"object\",\"additionalProperties\":false,\r\n" +
        " \"required\":[\"reply\",\"question\",\"proposal\",\"connection\",\"next\"],\r\n" +
        " \"properties\":{\"reply\":{\"type\":\"string\"},\"question\":@Q@,\"proposal\":@P@,\"connection\":@C@,\r\n" +
        "   \"next\":{\"type\":\"string\",\"enum\":[\"ask\",\"propose\",\"confirm\",\"manual\",\"templates\",\"connect\"]}}}";

    /// <summary>The shape the reply is asked for — one object, strict, no extra keys anywhere.</summary>
    public static string ResponseSchema { get; } = Compact(AnswerShape
        .Replace("@Q@", QuestionShape, StringComparison.Ordinal)
        .Replace("@P@", ProposalShape, StringComparison.Ordinal)
        .Replace("@E@", EvidenceShape, StringComparison.Ordinal)
        .Replace("@EL@", ElementsShape, StringComparison.Ordinal)
        .Replace("@R@", RulesShape, StringComparison.Ordinal)
        .Replace("@C@", ConnectionShape, StringComparison.Ordinal)
        .Replace("@NS@", NullableString, StringComparison.Ordinal)
        .Replace("@STR@", Strings, StringComparison.Ordinal));

    /// <summary>Parses the reply as a JSON object; null when it is not one.</summary>
    public static SetupModelAnswer? Parse(string json)
    {
        // A null argument throws. Malformed JSON does not; the catch below turns it into a null
        // result.
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            // The document is disposed when Parse returns. The readers copy values out with
            // GetString, so the records hold plain strings.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Valid JSON that is not an object, such as "[]" or "\"hi\"", returns null.
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Each sub-object is null when its key is missing, not an object, or rejected by its
            // reader. Reply falls back to "".
            return new SetupModelAnswer(
                Reply: Text(root, "reply") ?? "",
                Question: Object(root, "question") is { } q ? ReadQuestion(q) : null,
                Proposal: Object(root, "proposal") is { } p ? ReadProposal(p) : null,
                Connection: Object(root, "connection") is { } c ? ReadConnection(c) : null,
                Next: (Text(root, "next") ?? "").Trim());
        }
        catch (JsonException) { return null; }
    }

    private static SetupModelQuestion? ReadQuestion(JsonElement q)
    {
        var text = Text(q, "text");
        // A question with blank text is dropped entirely, whatever its options.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Blank labels are dropped before indexing, so [{label:"Yes"},{label:" "},{label:"No"}]
        // gives o1 "Yes" and o2 "No". Deduplication runs after ids are generated:
        // [{id:"o2",label:"A"},{label:"B"}] gives B the id o2, and DistinctBy then drops it. At
        // most six options survive.
        var options = Array(q, "options")
            .Where(o => o.ValueKind == JsonValueKind.Object)
            .Select(o => (Id: Text(o, "id")?.Trim(), Label: Text(o, "label")?.Trim()))
            .Where(o => !string.IsNullOrEmpty(o.Label))
            .Select((o, i) => new SetupOption(string.IsNullOrEmpty(o.Id) ? "o" + (i + 1) : o.Id!, o.Label!))
            .DistinctBy(o => o.Id, StringComparer.Ordinal)
            .Take(6)
            .ToImmutableArray();

        var id = Text(q, "id")?.Trim();
        // allowFreeText is forced to true when no options survive. Otherwise it defaults to true
        // when the key is missing or not a boolean.
        return new SetupModelQuestion(
            string.IsNullOrEmpty(id) ? "q" : id!,
            text.Trim(),
            options,
            Bool(q, "multi", false),
            options.IsEmpty || Bool(q, "allowFreeText", true));
    }

    private static SetupModelProposal? ReadProposal(JsonElement p)
    {
        var yaml = Text(p, "yaml");
        // The yaml is required to be non-blank but is passed through untrimmed.
        if (string.IsNullOrWhiteSpace(yaml)) return null;

        // The scope comparison is exact and case-sensitive, so " project" or "Project" becomes
        // "habit".
        var evidence = Array(p, "evidence")
            .Where(e => e.ValueKind == JsonValueKind.Object && !string.IsNullOrWhiteSpace(Text(e, "observation")))
            .Select(e => new SetupModelEvidence(
                Text(e, "observation")!.Trim(),
                Text(e, "exampleId")?.Trim(),
                Text(e, "project")?.Trim(),
                Text(e, "scope") == "project" ? "project" : "habit"))
            .ToImmutableArray();

        // Elements are not filtered by id; a missing id or title becomes "". argv entries stay
        // untrimmed, including empty ones. inputs are trimmed, but empty entries are kept. The
        // last constructor argument is always false.
        var elements = Array(p, "elements")
            .Where(e => e.ValueKind == JsonValueKind.Object)
            .Select(e => new SetupProposedElement(
                Text(e, "id")?.Trim() ?? "",
                Text(e, "title")?.Trim() ?? "",
                [.. Array(e, "argv").Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString()!)],
                [.. Array(e, "inputs").Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString()!.Trim())],
                Int(e, "timeoutSeconds") is > 0 and var t ? t : 300,
                Bool(e, "readOnly", false),
                false))
            .ToImmutableArray();

        // changes are trimmed and empty entries removed, but duplicates are kept. A missing name
        // becomes "".
        return new SetupModelProposal(
            Text(p, "name")?.Trim() ?? "",
            Text(p, "description")?.Trim(),
            yaml!,
            [.. Array(p, "changes").Where(c => c.ValueKind == JsonValueKind.String).Select(c => c.GetString()!.Trim()).Where(c => c.Length > 0)],
            evidence,
            elements,
            Object(p, "rules") is { } r ? ReadRules(r) : null);
    }

    /// <summary>A rules block the setup produced; null when it names no project.</summary>
    private static SetupModelRules? ReadRules(JsonElement r)
    {
        // A rules block whose project is missing or blank is discarded as a whole.
        var project = Text(r, "project")?.Trim();
        if (string.IsNullOrEmpty(project)) return null;

        // OnReturn, ReturnHarness, MergeMode and MergeStrategy pass through untrimmed and are not
        // checked against the schema enums. The four status lists go through Names.
        return new SetupModelRules(
            Project: project,
            Connection: Text(r, "connection")?.Trim(),
            InProgress: Names(r, "inProgress"),
            Testing: Names(r, "testing"),
            Returned: Names(r, "returned"),
            Done: Names(r, "done"),
            OnReturn: Text(r, "onReturn"),
            ReturnHarness: Text(r, "returnHarness"),
            MergeMode: Text(r, "mergeMode"),
            MergeStrategy: Text(r, "mergeStrategy"),
            MayComment: Bool(r, "mayComment", false),
            MayTransition: Bool(r, "mayTransition", false));
    }

    /// <summary>A connection worth giving, or null for an unlisted kind.</summary>
    private static SetupModelConnection? ReadConnection(JsonElement c)
    {
        // The kind is trimmed and lower-cased before the check, so " GitHub " is accepted as
        // "github".
        var kind = Text(c, "kind")?.Trim().ToLowerInvariant();
        if (kind is not ("jira" or "github" or "gitlab" or "telegram")) return null;

        return new SetupModelConnection(
            Kind: kind,
            Reason: Text(c, "reason")?.Trim() ?? "",
            ProjectKey: Text(c, "projectKey")?.Trim(),
            SampleIssue: Text(c, "sampleIssue")?.Trim());
    }

    /// <summary>
    /// Names keeps the first spelling of each name, ignoring case: ["Done","done "," DONE"] gives
    /// ["Done"].
    /// </summary>
    private static ImmutableArray<string> Names(JsonElement e, string key)
        => [.. Array(e, key).Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString()!.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// A JSON null counts the same as a missing key.
    /// </summary>
    private static JsonElement? Object(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    /// <summary>
    /// The elements are copied into a list; a non-array value yields an empty sequence.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : [];

    /// <summary>
    /// Numbers are not converted, so {"id":5} reads as null.
    /// </summary>
    private static string? Text(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only real JSON booleans count; the string "true" falls back.
    /// </summary>
    private static bool Bool(JsonElement e, string key, bool fallback = false)
        => e.TryGetProperty(key, out var v)
            ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => fallback }
            : fallback;

    /// <summary>
    /// Values such as 1.5, or 3000000000 (beyond Int32), give null.
    /// </summary>
    private static int? Int(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    /// <summary>
    /// Re-serializing the parsed element drops the whitespace. A malformed fragment throws here
    /// during static initialization, on the first use of the class.
    /// </summary>
    private static string Compact(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return JsonSerializer.Serialize(doc.RootElement);
    }
}
