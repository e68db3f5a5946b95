/*
 * Reads a task's declared output map into fields, turns those fields into a JSON Schema string for
 * a provider, and checks a returned value against the same fields. The output of FieldsOf feeds
 * both JsonSchema and Check. WriteType and Mismatch read a type string the same way, recursing on
 * a trailing "[]" and sharing EnumOptions, so what the schema states and what the check enforces
 * agree. No fields means no schema and no problems.
 */
namespace Zensavex.Application.Services.Automation.Runs;

using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

/// <summary>What a task must emit, read from how its <c>output</c> is declared.</summary>
public static class RunOutputSchema
{
    /// <summary>
    /// The declared output fields. The keys say the fields and their optionality, the values
    /// the types — so the contract states its own output, and no second declaration exists to
    /// drift from the first.
    /// </summary>
    public static ImmutableArray<Field> FieldsOf(YamlNode? typeMap)
    {
        // A scalar, list or missing node declares nothing. The empty result makes JsonSchema
        // return null and Check accept any output.
        if (typeMap is not YamlMapping mapping)
        {
            return [];
        }

        var builder = ImmutableArray.CreateBuilder<Field>();
        foreach (var entry in mapping.Entries)
        {
            // An entry with an absent value, or with a value the type grammar rejects, is skipped
            // rather than reported.
            if (entry.Value is not YamlScalar { IsAbsent: false } type
                || !WorkflowValueGrammar.IsTypeString(type.Value))
            {
                continue;
            }

            var name = entry.Key.Value;
            // For example, the key "summary?" gives the field "summary" marked optional. A bare
            // "?" leaves an empty name, which the check below drops.
            var optional = name.EndsWith('?');
            var bare = optional ? name[..^1] : name;
            if (bare.Length > 0)
            {
                builder.Add(new Field(bare, optional, type.Value));
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// The JSON Schema a provider is asked to answer. The answer is checked against it
    /// afterwards either way.
    /// </summary>
    public static string? JsonSchema(ImmutableArray<Field> fields)
    {
        // IsDefaultOrEmpty also covers a default (uninitialised) array, so the loops below never
        // run on one.
        if (fields.IsDefaultOrEmpty)
        {
            return null;
        }

        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            json.WriteString("type", "object");

            json.WriteStartObject("properties");
            foreach (var field in fields)
            {
                json.WritePropertyName(field.Name);
                WriteType(json, field.Type);
            }
            json.WriteEndObject();

            json.WriteStartArray("required");
            // Only fields without a trailing "?" are listed, so optional fields may be left out of
            // the answer.
            foreach (var field in fields.Where(f => !f.Optional))
            {
                json.WriteStringValue(field.Name);
            }
            json.WriteEndArray();

            json.WriteEndObject();
        }
        // The text is taken only after the using block has disposed the writer, which flushes its
        // bytes into the buffer.
        return System.Text.Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>What disqualifies an answer — the same facts the schema states, checked after.</summary>
    public static ImmutableArray<string> Check(ImmutableArray<Field> fields, RunValue output)
    {
        if (fields.IsDefaultOrEmpty)
        {
            return ImmutableArray<string>.Empty;
        }
        if (output is not RunMap map)
        {
            return ImmutableArray.Create("the output is not an object");
        }

        var problems = ImmutableArray.CreateBuilder<string>();
        foreach (var field in fields)
        {
            var value = map[field.Name];
            // A null value counts as absent. That is an error for a required field and is accepted
            // for an optional one.
            if (value.IsNull)
            {
                if (!field.Optional)
                {
                    problems.Add($"{field.Name}: missing");
                }
                continue;
            }
            if (Mismatch(field.Type, value) is { } problem)
            {
                problems.Add($"{field.Name}: {problem}");
            }
        }
        return problems.ToImmutable();
    }

    private static string? Mismatch(string type, RunValue value)
    {
        // For example, "text[][]" checks each item against "text[]", which in turn checks each
        // inner item against "text". The first bad item stops the check, with a report such as
        // "item 2: expected text".
        if (type.EndsWith("[]", StringComparison.Ordinal))
        {
            if (value is not RunList list)
            {
                return "expected a list";
            }
            var element = type[..^2];
            for (var i = 0; i < list.Items.Length; i++)
            {
                if (Mismatch(element, list.Items[i]) is { } problem)
                {
                    return string.Create(CultureInfo.InvariantCulture, $"item {i}: {problem}");
                }
            }
            return null;
        }

        if (EnumOptions(type) is { } options)
        {
            // Option matching is ordinal, so "High" does not satisfy "enum(low|high)".
            return value is RunText text && options.Contains(text.Value, StringComparer.Ordinal)
                ? null
                : $"expected one of {string.Join(", ", options)}";
        }

        // Any other type name, including markdown and file, must be text. This mirrors WriteType,
        // which writes "string" for the same cases.
        return type switch
        {
            "number" => value is RunNumber ? null : "expected a number",
            "boolean" => value is RunBool ? null : "expected true or false",
            "object" => value is RunMap ? null : "expected an object",
            _ => value is RunText ? null : "expected text",
        };
    }

    private static void WriteType(Utf8JsonWriter writer, string type)
    {
        writer.WriteStartObject();
        if (type.EndsWith("[]", StringComparison.Ordinal))
        {
            writer.WriteString("type", "array");
            writer.WritePropertyName("items");
            WriteType(writer, type[..^2]);
            writer.WriteEndObject();
            // The array schema is closed here because the enum and description branches below do
            // not apply to lists.
            return;
        }
        if (EnumOptions(type) is { } options)
        {
            writer.WriteString("type", "string");
            writer.WriteStartArray("enum");
            foreach (var option in options)
            {
                writer.WriteStringValue(option);
            }
            writer.WriteEndArray();
        }
        else
        {
            writer.WriteString("type", type switch
            {
                "number" => "number",
                "boolean" => "boolean",
                "object" => "object",
                _ => "string",
            });
            // Markdown and file are both plain strings in the schema, so the description is the
            // only hint telling them apart.
            if (type is "markdown" or "file")
            {
                writer.WriteString("description", type == "file"
                    ? "a path relative to the worktree"
                    : "Markdown text");
            }
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// For example, "enum(low|high)" yields ["low", "high"]. "enum()" yields a single empty option.
    /// </summary>
    private static string[]? EnumOptions(string type)
        => type.StartsWith("enum(", StringComparison.Ordinal) && type.EndsWith(')')
            ? type[5..^1].Split('|')
            : null;

    /// <summary>One declared field: its name, whether it must be there, and its declared type.</summary>
    public sealed record Field(string Name, bool Optional, string Type);
}
