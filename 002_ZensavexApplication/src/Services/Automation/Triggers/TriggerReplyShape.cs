using System.Text.Encodings.Web;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Triggers;

public static class TriggerReplyShape
{
    // The limits a result is capped at before it is built or serialized. A result that
    // cannot be reported within them is a failure, not a truncation.
    public const int MaxDepth = 5;
    public const int MaxItems = 100;
    public const int MaxString = 4000;
    public const int MaxBodyBytes = 64 * 1024;

    // The largest request schema a trigger accepts. The size is bounded before the count.
    public const int MaxRequestSchemaBytes = 6 * 1024;
    public const int MaxRequestSchemaProperties = 64;
    public const int MaxDescription = 500;

    // Reason codes, fixed content from fixed values.
    public const string ResultInvalid = "result_invalid";
    public const string SchemaInvalid = "schema_invalid";

    /// <summary>
    /// The reply schema as JSON Schema, built from the contract's output fields: every field
    /// that is not optional required, closed, a list capped at <see cref="MaxItems"/> and a
    /// text at <see cref="MaxString"/>. Null when there are no fields.
    /// </summary>
    public static string? OutputSchemaOf(System.Collections.Immutable.ImmutableArray<RunOutputSchema.Field> fields)
    {
        // A default (uninitialized) array is treated like an empty one, with no schema.
        if (fields.IsDefaultOrEmpty)
        {
            return null;
        }

        var properties = new System.Text.Json.Nodes.JsonObject();
        foreach (var field in fields)
        {
            properties[field.Name] = TypeSchema(field.Type);
        }

        return new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new System.Text.Json.Nodes.JsonArray(fields.Where(f => !f.Optional).Select(f => (System.Text.Json.Nodes.JsonNode)f.Name).ToArray()),
            ["additionalProperties"] = false,
        }.ToJsonString(Compact);
    }

    private static System.Text.Json.Nodes.JsonObject TypeSchema(string type)
    {
        if (type.EndsWith("[]", StringComparison.Ordinal))
        {
            // The suffix is peeled recursively. "string[][]" becomes an array of arrays of bounded
            // strings, each level capped at MaxItems.
            return new System.Text.Json.Nodes.JsonObject { ["type"] = "array", ["items"] = TypeSchema(type[..^2]), ["maxItems"] = MaxItems };
        }

        if (type.StartsWith("enum(", StringComparison.Ordinal) && type.EndsWith(')'))
        {
            // "enum(a|b)" gives the options ["a","b"]. "enum()" gives one empty option, not an
            // empty list.
            var options = type[5..^1].Split('|').Select(o => (System.Text.Json.Nodes.JsonNode)o).ToArray();
            return new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["enum"] = new System.Text.Json.Nodes.JsonArray(options) };
        }

        return type switch
        {
            "number" => new System.Text.Json.Nodes.JsonObject { ["type"] = "number" },
            "boolean" => new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" },
            "object" => new System.Text.Json.Nodes.JsonObject { ["type"] = "object" },
            _ => new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["maxLength"] = MaxString },
        };
    }

    public static string? RequestSchemaProblem(string raw, out string? compact)
    {
        compact = null;
        System.Text.Json.Nodes.JsonNode? parsed;
        try
        {
            // The parser's depth cap of 32 bounds the recursion in CheckNode and HasIdKeyword
            // before either runs.
            parsed = System.Text.Json.Nodes.JsonNode.Parse(raw, documentOptions: new System.Text.Json.JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (System.Text.Json.JsonException)
        {
            return "not JSON";
        }

        if (parsed is not System.Text.Json.Nodes.JsonObject root)
        {
            return "the schema is not an object";
        }

        var text = root.ToJsonString(Compact);
        // The size is measured on the compact re-serialization, so whitespace and indentation in
        // the raw request do not count toward the 6 KiB.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxRequestSchemaBytes)
        {
            return $"the schema is over {MaxRequestSchemaBytes} bytes";
        }

        // Both draft-07 URIs are accepted, with and without the trailing "#". A missing $schema is
        // also accepted.
        if (root.TryGetPropertyValue("$schema", out var anchor)
            && (anchor is not System.Text.Json.Nodes.JsonValue av || !av.TryGetValue<string>(out var a)
                || (a is not "http://json-schema.org/draft-07/schema#" and not "http://json-schema.org/draft-07/schema")))
        {
            return "only draft-07 ($schema http://json-schema.org/draft-07/schema#)";
        }

        (var rootType, var rootNullable) = TypeOf(root);
        // A nullable root such as ["object","null"] is refused even though its type is object.
        if (rootType != "object" || rootNullable)
        {
            return "the root is not an object";
        }

        var properties = 0;
        // The root counts as depth 1, and each property or items level adds one. An object or
        // array at depth 6 is refused.
        var rootProblem = CheckNode(root, depth: 1, isRoot: true, ref properties);
        if (rootProblem is not null)
        {
            return rootProblem;
        }

        // The count covers properties at every nesting level, not just the root's. It is checked
        // only after the whole tree passes, so a structural problem is reported first.
        if (properties > MaxRequestSchemaProperties)
        {
            return $"more than {MaxRequestSchemaProperties} properties";
        }

        compact = text;
        return null;
    }

    // The bounded JSON Schema subset a reply schema is written in.

    /// <returns>null when the node fits the subset, otherwise the reason it does not.</returns>
    private static string? CheckNode(System.Text.Json.Nodes.JsonObject node, int depth, bool isRoot, ref int properties)
    {
        foreach (var (key, _) in node)
        {
            switch (key)
            {
                case "type" or "enum" or "properties" or "required" or "items" or "description" or "additionalProperties":
                    break;
                case "$schema" when isRoot:
                    // Already checked.
                    break;
                default:
                    return $"the keyword “{key}” is not in the portable subset";
            }
        }

        if (node["description"] is { } description
            && (description is not System.Text.Json.Nodes.JsonValue dv || !dv.TryGetValue<string>(out var text)
                || text.Length > MaxDescription))
        {
            return $"a description is not text of at most {MaxDescription} characters";
        }

        if (node["enum"] is { } enumNode)
        {
            if (enumNode is not System.Text.Json.Nodes.JsonArray entries || entries.Count > MaxItems
                || entries.Count == 0
                // An option must be a plain value, not a container.
                || entries.Any(e => e is System.Text.Json.Nodes.JsonObject or System.Text.Json.Nodes.JsonArray))
            {
                return "an enum is not a list of plain values";
            }
        }

        var type = TypeOf(node).Type;
        if (type is null)
        {
            // An enum without a type stands on its own; anything else needs a type.
            return node.ContainsKey("enum") && !node.ContainsKey("type") ? null : "a type is missing or not one type (or one type and null)";
        }

        switch (type)
        {
            case "object":
            {
                if (depth > MaxDepth)
                {
                    return $"objects nest deeper than {MaxDepth}";
                }

                if (node["properties"] is not System.Text.Json.Nodes.JsonObject props)
                {
                    return "an object has no properties";
                }

                if (node["additionalProperties"] is not System.Text.Json.Nodes.JsonValue av
                    || !av.TryGetValue<bool>(out var closed) || closed)
                {
                    return "an object is not closed (additionalProperties: false)";
                }

                if (node["required"] is not System.Text.Json.Nodes.JsonArray req)
                {
                    return "an object does not require its properties";
                }

                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in req)
                {
                    if (entry is not System.Text.Json.Nodes.JsonValue nv || !nv.TryGetValue<string>(out var name)
                        || !names.Add(name) || !props.ContainsKey(name))
                    {
                        return "required names a property twice, or one that is not there";
                    }
                }

                // Exactly the property set, in order aside: every property is required, the
                // nullable is how a field says it may be empty.
                if (names.Count != props.Count)
                {
                    return "every property must be required (a nullable type says it may be empty)";
                }

                foreach (var (_, value) in props)
                {
                    // The count rises before the child is checked, so nested properties add to the
                    // same total.
                    properties++;
                    if (value is not System.Text.Json.Nodes.JsonObject child)
                    {
                        return "a property's schema is not an object";
                    }

                    var problem = CheckNode(child, depth + 1, isRoot: false, ref properties);
                    if (problem is not null)
                    {
                        return problem;
                    }
                }

                // items is checked last, so a problem in a child property is reported before this
                // one.
                return node.ContainsKey("items") ? "an object has items" : null;
            }

            case "array":
            {
                if (depth > MaxDepth)
                {
                    return $"arrays nest deeper than {MaxDepth}";
                }

                if (node["items"] is not System.Text.Json.Nodes.JsonObject items)
                {
                    return "an array has no single items schema";
                }

                // Object keywords on an array are refused so that a schema cannot describe two
                // shapes at once.
                if (node.ContainsKey("properties") || node.ContainsKey("required") || node.ContainsKey("additionalProperties"))
                {
                    return "an array has object keywords";
                }

                return CheckNode(items, depth + 1, isRoot: false, ref properties);
            }

            default:
            {
                if (node.ContainsKey("properties") || node.ContainsKey("required")
                    || node.ContainsKey("additionalProperties") || node.ContainsKey("items"))
                {
                    return $"a {type} has object or array keywords";
                }

                return null;
            }
        }
    }

    private static (string? Type, bool Nullable) TypeOf(System.Text.Json.Nodes.JsonObject node)
    {
        switch (node["type"])
        {
            // A lone "null" type is not accepted. A nullable field must pair null with one real
            // type.
            case System.Text.Json.Nodes.JsonValue single when single.TryGetValue<string>(out var one) && Types.Contains(one, StringComparer.Ordinal) && one != "null":
                return (one, false);
            // Exactly one "null" plus one known type is accepted. ["string","null"] gives
            // ("string", true). ["null","null"] or ["string","number"] gives no type.
            case System.Text.Json.Nodes.JsonArray pair when pair.Count == 2:
            {
                var names = pair.Select(p => p is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var n) ? n : null).ToList();
                if (names.Count(n => n == "null") == 1)
                {
                    var other = names.FirstOrDefault(n => n != "null");
                    if (other is not null && Types.Contains(other, StringComparer.Ordinal))
                    {
                        return (other, true);
                    }
                }

                return (null, false);
            }
            default:
                return (null, false);
        }
    }

    // A schema that names a reference ($ref, $id or the draft-4 id) is refused before it is
    // read, and the resolver it is read with refuses every file and URL besides. The result
    // is checked against the schema: null when it fits, otherwise the first five errors.
    public static string? Validate(string schemaJson, System.ReadOnlySpan<byte> serialized)
    {
        ArgumentNullException.ThrowIfNull(schemaJson);
        // This plain text scan runs before anything is parsed. "$ref" and "$id" refuse at once. A
        // bare "id" only refuses if a parse finds it in keyword position, so a field named id does
        // not block the schema.
        if (schemaJson.Contains("\"$ref\"", System.StringComparison.Ordinal)
            || schemaJson.Contains("\"$id\"", System.StringComparison.Ordinal)
            || (schemaJson.Contains("\"id\"", System.StringComparison.Ordinal) && HasIdKeyword(schemaJson)))
        {
            return "the schema names a reference";
        }

        string text;
        NJsonSchema.JsonSchema parsed;
        System.Collections.Generic.ICollection<NJsonSchema.Validation.ValidationError> errors;
        try
        {
            // The serialized result must be UTF-8 JSON within a fixed depth before it is validated.
            text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(serialized);
            // The depth limit is MaxDepth + 2, which is 7. The parse is only a gate: the document
            // is disposed at once, and the decoded text is what gets validated.
            using var document = System.Text.Json.JsonDocument.Parse(text, new System.Text.Json.JsonDocumentOptions { MaxDepth = MaxDepth + 2 });
        }
        catch (System.Text.Json.JsonException) { return "the result is not JSON within the depth limit"; }
        catch (System.Text.DecoderFallbackException) { return "the result is not JSON within the depth limit"; }
        try
        {
            // A schema that cannot be parsed, or that asks for a file or URL, is one that could not be read.
            parsed = Parsed.GetOrAdd(schemaJson, static text => NJsonSchema.JsonSchema.FromJsonAsync(text, null, NoReferences).GetAwaiter().GetResult());
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return "the schema could not be read";
        }
        // Validation runs on the decoded text, the same text that passed the depth gate above.
        errors = parsed.Validate(text);
        // Only the first five errors are reported, joined by "; ". An empty collection means the
        // reply fits.
        return errors.Count == 0 ? null : string.Join("; ", errors.Take(5).Select(e => $"{e.Kind} at {e.Path}"));
    }

    // A schema that does not parse is taken to name a reference.
    private static bool HasIdKeyword(string schemaJson)
    {
        try
        {
            return HasIdKeyword(System.Text.Json.Nodes.JsonNode.Parse(schemaJson), underProperties: false);
        }
        catch (System.Text.Json.JsonException)
        {
            // A schema that does not parse counts as naming a reference, so Validate refuses it
            // rather than handing it to the reader.
            return true;
        }
    }

    // The draft-4 id, which $id replaced, is a reference keyword only where a schema's keywords
    // are: under properties it names a property like any other (a field called id is an
    // ordinary field), so the keys of a properties map are never taken for keywords here.
    internal static bool HasIdKeyword(System.Text.Json.Nodes.JsonNode? node, bool underProperties = false)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject members:
                foreach (var (key, value) in members)
                {
                    if (!underProperties && key == "id")
                    {
                        return true;
                    }

                    // Only the value directly under a schema's "properties" key is a map of names.
                    // Below each name sits a schema again, whose keys are keywords. For example,
                    // in {"properties":{"id":{"id":"x"}}} the outer id is a name and the inner id
                    // is a keyword, so the result is true.
                    if (HasIdKeyword(value, key == "properties" && !underProperties))
                    {
                        return true;
                    }
                }

                return false;
            case System.Text.Json.Nodes.JsonArray items:
                // Array entries are schemas, as in items lists, so they are searched with keywords
                // in play.
                return items.Any(item => HasIdKeyword(item));
            default:
                return false;
        }
    }

    private static NJsonSchema.JsonReferenceResolver NoReferences(NJsonSchema.JsonSchema schema)
    {
        return new RefusingResolver(new NJsonSchema.JsonSchemaAppender(schema, new NJsonSchema.DefaultTypeNameGenerator()));
    }

    private sealed class RefusingResolver(NJsonSchema.JsonSchemaAppender appender) : NJsonSchema.JsonReferenceResolver(appender)
    {
        public override System.Threading.Tasks.Task<NJsonSchema.References.IJsonReference> ResolveFileReferenceAsync(string filePath, System.Threading.CancellationToken cancellationToken = default)
        {
            throw new InvalidOperationException("A reply schema may not name a file.");
        }

        public override System.Threading.Tasks.Task<NJsonSchema.References.IJsonReference> ResolveUrlReferenceAsync(string url, System.Threading.CancellationToken cancellationToken = default)
        {
            throw new InvalidOperationException("A reply schema may not name a URL.");
        }
    }

    // Compact JSON with relaxed escaping, for schemas and reply bodies alike.
    private static readonly System.Text.Json.JsonSerializerOptions Compact = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    private static readonly string[] Types = ["string", "number", "integer", "boolean", "object", "array", "null"];

    // Each reply schema is read once and shared.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, NJsonSchema.JsonSchema> Parsed = new(StringComparer.Ordinal);

    private sealed class ReplyLimitException(string message) : Exception(message);

    /// <summary>
    /// The run's result as JSON, shaped by the reply schema: a record keeps only the properties
    /// the schema names, nesting, lists and texts are bounded, and a result over a bound is a
    /// failure rather than a truncation.
    /// </summary>
    public static System.Text.Json.Nodes.JsonNode? Project(RunValue value, string schemaJson, out TriggerReplyFailure? failure)
    {
        ArgumentNullException.ThrowIfNull(value);
        failure = null;
        // The schema text is parsed each time it is projected; only Validate caches its reader.
        if (System.Text.Json.Nodes.JsonNode.Parse(schemaJson) is not System.Text.Json.Nodes.JsonObject schema)
        {
            failure = new TriggerReplyFailure(ResultInvalid, "the reply schema is not an object");
            return null;
        }

        try
        {
            return ProjectNode(value, schema, depth: 1);
        }
        catch (ReplyLimitException exception)
        {
            failure = new TriggerReplyFailure(ResultInvalid, exception.Message);
            return null;
        }
    }

    private static System.Text.Json.Nodes.JsonNode? ProjectNode(RunValue value, System.Text.Json.Nodes.JsonObject? schema, int depth)
    {
        // On a record, exactly the properties named, in the schema's order; one that is null
        // stays only when the schema requires it. Without named properties, the whole record.
        var properties = schema?["properties"] as System.Text.Json.Nodes.JsonObject;
        var items = schema?["items"] as System.Text.Json.Nodes.JsonObject;
        switch (value)
        {
            case RunMap record:
            {
                if (depth > MaxDepth)
                {
                    throw new ReplyLimitException($"the result nests deeper than {MaxDepth}");
                }

                var projected = new System.Text.Json.Nodes.JsonObject();
                if (properties is null)
                {
                    foreach (var (name, item) in record.Entries)
                    {
                        // Without named properties, every entry is kept and its children get no
                        // schema. The depth and size limits still apply below.
                        projected[name] = ProjectNode(item, null, depth + 1);
                    }

                    return projected;
                }

                // Required entries that are not strings are dropped when the set is built.
                var required = schema?["required"] is System.Text.Json.Nodes.JsonArray names
                    ? new HashSet<string>(names.Select(r => r?.GetValue<string>()).OfType<string>(), StringComparer.Ordinal)
                    : [];
                foreach (var (name, sub) in properties)
                {
                    // A null value stays only when the schema requires its name. A property the
                    // record lacks is left out either way.
                    if (record.TryGet(name, out var item) && (!item.IsNull || required.Contains(name)))
                    {
                        projected[name] = ProjectNode(item, sub as System.Text.Json.Nodes.JsonObject, depth + 1);
                    }
                }

                return projected;
            }
            case RunList list:
            {
                if (depth > MaxDepth)
                {
                    throw new ReplyLimitException($"the result nests deeper than {MaxDepth}");
                }

                // A list over the cap fails the whole projection; it is never truncated to fit.
                if (list.Items.Length > MaxItems)
                {
                    throw new ReplyLimitException($"a list has more than {MaxItems} items");
                }

                var array = new System.Text.Json.Nodes.JsonArray();
                foreach (var item in list.Items)
                {
                    array.Add(ProjectNode(item, items, depth + 1));
                }

                return array;
            }
            case RunText text:
                // The length is counted in UTF-16 code units, the same unit as the schema's
                // maxLength check.
                if (text.Value.Length > MaxString)
                {
                    throw new ReplyLimitException($"a text is longer than {MaxString} characters");
                }

                return System.Text.Json.Nodes.JsonValue.Create(text.Value);
            case RunNumber number:
                // A whole number is written as an integer, for example 3 rather than 3.0, so it
                // can match an "integer" type.
                return number.AsInteger() is { } whole
                    ? System.Text.Json.Nodes.JsonValue.Create(whole)
                    : System.Text.Json.Nodes.JsonValue.Create(number.Value);
            case RunBool boolean:
                return System.Text.Json.Nodes.JsonValue.Create(boolean.Value);
            default:
                // Any other value becomes JSON null.
                return null;
        }
    }

    // The projected result as a reply body: one compact JSON value in UTF-8, null when there is none.
    public static byte[] Serialize(System.Text.Json.Nodes.JsonNode? node)
    {
        // A missing result is still one JSON value: the literal null.
        return node is null ? "null"u8.ToArray() : System.Text.Encoding.UTF8.GetBytes(node.ToJsonString(Compact));
    }
}
