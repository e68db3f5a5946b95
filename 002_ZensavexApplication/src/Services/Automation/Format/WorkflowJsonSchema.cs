/*
 * Builds the draft-07 JSON Schema text for workflow files by walking the node-type catalog.
 * Generate writes the catalog's document record at the root and then adds one shared definitions
 * table. In that table, Node checks the common header and, for each catalog type, adds an if/then
 * branch on the type key that points at a node.<TypeName> definition built by NodeType. Field maps
 * each field kind to an inline schema or a $ref into definitions, and Record recurses into nested
 * records. The path and policy passed down let configured defaults be published beside declared
 * ones.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Generates the JSON Schema for schemaVersion 1 from <see cref="WorkflowNodeCatalog"/>.
/// </summary>
public static class WorkflowJsonSchema
{
    /// <summary>
    /// The key the schema carries its construction revision under. Validation ignores
    /// it.
    /// </summary>
    public const string RevisionKey = "x-zensavex-revision";

    private const string Draft = "http://json-schema.org/draft-07/schema#";
    /// <summary>
    /// Every $ref made by Ref points at one of these keys under #/definitions; TypeDefinition adds
    /// one more key per catalog type.
    /// </summary>
    private const string NodeDefinition = "node";
    private const string LoopDefinition = "loop";
    private const string TargetDefinition = "target";
    private const string IdDefinition = "id";
    private const string TextDefinition = "text";
    private const string ExpressionDefinition = "expression";
    private const string TemplateDefinition = "template";
    private const string DynamicScalarDefinition = "dynamicScalar";
    private const string DurationDefinition = "duration";
    private const string LiteralDefinition = "literal";
    private const string TypeStringDefinition = "typeString";
    private const string TemplateValueDefinition = "templateValue";
    private const string PointDefinition = "point";

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        IndentCharacter = ' ',
        IndentSize = 2,
        NewLine = "\n",
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Generate()
    {
        // JsonObject keeps insertion order, so the output starts with these four keys, then the
        // properties and required added by AddRecord, then definitions last.
        var document = new JsonObject
        {
            ["$schema"] = Draft,
            [RevisionKey] = 2,
            ["title"] = "Zensavex workflow",
            ["description"] =
                "A Zensavex workflow file, schemaVersion 1. "
                + "Generated from Zensavex's node-type catalog and replaced by Zensavex: edit the "
                + "workflow, not this file. Keys Zensavex does not know are allowed and kept as "
                + "written.",
        };

        // With no policy at the root, root fields publish only the defaults they declare
        // themselves.
        AddRecord(document, WorkflowNodeCatalog.Document, YamlPath.Root, policy: null);
        document["definitions"] = Definitions();

        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes its buffer into the stream before
        // ToArray reads it; reading first could miss output that is still buffered.
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            document.WriteTo(writer);
        }

        // The writer ends on the closing brace, so a single newline is appended to end the file.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    private static JsonObject Definitions()
    {
        var definitions = new JsonObject
        {
            [NodeDefinition] = Node(),
        };

        foreach (var type in WorkflowNodeCatalog.Types)
        {
            // A type whose TypeName is review is stored under node.review and reached from Node's
            // branches as #/definitions/node.review.
            definitions[TypeDefinition(type)] = NodeType(type);
        }

        definitions[LoopDefinition] = Record(WorkflowNodeCatalog.Loop, YamlPath.Root, policy: null);
        // A target is either a bare id string or a record; anyOf accepts whichever of the two
        // matches.
        definitions[TargetDefinition] = Described(
            "A transition target: a node id, or {to, label, back}.",
            new JsonObject
            {
                ["anyOf"] = new JsonArray(
                    Ref(IdDefinition),
                    Record(WorkflowNodeCatalog.Target, YamlPath.Root, policy: null)),
            });
        // The pattern allows ids of 1 to 32 characters: A4 and step_1 match, while 4A fails
        // because the first character must be a letter.
        definitions[IdDefinition] = Described(
            "A node or loop id: a letter, then up to 31 letters, digits or _.",
            new JsonObject { ["type"] = "string", ["pattern"] = "^[A-Za-z][A-Za-z0-9_]{0,31}$" });
        definitions[TextDefinition] = Text(
            "Text, never parsed: renaming a node never changes it.");
        definitions[ExpressionDefinition] = Text(
            "An expression, written without braces: nodes.A4.output.verdict == \"approved\". "
            + "A {{ … }} around the whole value is allowed.");
        definitions[TemplateDefinition] = Text(
            "Text with {{ … }} substitutions, such as {{trigger.issue.key}}. A literal {{ is "
            + "written {{ \"{{\" }}.");
        definitions[DynamicScalarDefinition] = Text(
            "A plain value, or exactly one {{ … }} substitution.");
        // Only whole numbers with one lowercase unit pass: 30s and 7d match, but 1.5h, 30S and 30
        // do not; never must be the whole value.
        definitions[DurationDefinition] = Described(
            "A duration: a number with s, m, h or d (30s, 45m, 4h, 7d), or never.",
            new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^(?:[0-9]+(?:s|m|h|d)|never)$",
            });
        // Only the JSON type is checked here; the choice between literal and text described above
        // is not enforced by the schema.
        definitions[LiteralDefinition] = Described(
            "The value the case matches: a plain true, false, null or number is that literal; "
            + "anything quoted, and any other value, is text.",
            new JsonObject
            {
                ["type"] = new JsonArray("string", "number", "boolean", "null"),
            });
        // Each enum option must be non-empty, must not start or end with whitespace, and must not
        // contain |, ( or ): enum(low|high)[] matches, while enum() and enum( low) do not.
        definitions[TypeStringDefinition] = Described(
            "A type: string, markdown, number, boolean, file, object or enum(a|b|c), "
            + "optionally followed by []. A name ending in ? is an optional field.",
            new JsonObject
            {
                ["type"] = "string",
                ["pattern"] = "^(?:string|markdown|number|boolean|file|object|"
                    + "enum\\((?:[^|()\\s](?:[^|()]*[^|()\\s])?)(?:\\|[^|()\\s](?:[^|()]*[^|()\\s])?)*\\))"
                    + "(?:\\[\\])?$",
            });
        // The definition refers to itself, so lists and maps of templates validate when nested to
        // any depth.
        definitions[TemplateValueDefinition] = Described(
            "A template; in a list or a map, every value is one.",
            new JsonObject { ["anyOf"] = new JsonArray(Ref(TemplateDefinition), new JsonObject
            {
                ["type"] = "array",
                ["items"] = Ref(TemplateValueDefinition),
            }, new JsonObject
            {
                ["type"] = "object",
                ["additionalProperties"] = Ref(TemplateValueDefinition),
            }) });
        // The integer bounds reject any coordinate that would not fit in a 32-bit int.
        definitions[PointDefinition] = Described(
            "[x, y]: the node's top-left corner on the canvas, two whole numbers.",
            new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "integer", ["minimum"] = int.MinValue, ["maximum"] = int.MaxValue },
                ["minItems"] = 2,
                ["maxItems"] = 2,
            });

        return definitions;
    }

    private static JsonObject Node()
    {
        var header = WorkflowNodeCatalog.Header;
        // The first header field is taken as the discriminator, and its value selects the type
        // branch below.
        var typeField = header[0];

        var schema = Described(
            "A node. Its type decides its other keys.",
            new JsonObject { ["type"] = "object" });

        AddProperties(schema, header, YamlPath.Root, policy: null);
        AddRequired(schema, header);

        // Each branch reads: if the type key is present and equals this TypeName, the node must
        // also match that type's definition. Because required is true, a node without a type key
        // matches no condition, so no type definition applies to it.
        schema["allOf"] = new JsonArray(WorkflowNodeCatalog.Types
            .Select(type => (JsonNode)Branch(typeField.Key, type.TypeName, required: true, Ref(TypeDefinition(type))))
            .ToArray());

        return schema;
    }

    /// <summary>
    /// One node type. Every field is present; the required ones sit under an if/then on
    /// the type value, and a mode-dependent exit hangs beneath the selector that decides
    /// it.
    /// </summary>
    private static JsonObject NodeType(WorkflowNodeTypeSpec type)
    {
        // Every field and exit of the type is listed here, whatever its mode, so only the required
        // list and the mode branches differ between modes.
        var properties = new JsonObject();

        foreach (var field in type.Fields)
        {
            properties[field.Key] = Field(field, YamlPath.Of(field.Key), policy: null);
        }

        foreach (var field in type.PolicyFields)
        {
            // Policy fields get the type's policy so their configured defaults can be published;
            // ordinary fields publish only their own declared defaults.
            properties[field.Key] = Field(field, YamlPath.Of(field.Key), type.Policy);
        }

        if (type.FailureExit is { } failureExit)
        {
            // The failure exit is the only exit built with the type's policy, so it alone can
            // carry a configured default word.
            properties[failureExit.Key] = Exit(failureExit, type.Policy);
        }

        // Exits with no modes apply in every mode and go straight into the type's properties.
        AddExits(properties, type.Exits.Where(e => e.Modes.IsEmpty));

        var schema = new JsonObject
        {
            ["title"] = type.Label,
            ["properties"] = properties,
        };

        // Exits never appear in required; only fields marked required do.
        AddRequired(schema, [.. type.Fields, .. type.PolicyFields]);

        if (type.ModeField is { } mode)
        {
            var branches = new JsonArray();

            foreach (var value in mode.Values)
            {
                var modeProperties = new JsonObject();

                // An exit listed for several modes is added under the branch of each of those
                // modes.
                AddExits(modeProperties, type.Exits.Where(e => e.Modes.Contains(value, StringComparer.Ordinal)));

                // A mode value that has no exits of its own adds no branch.
                if (modeProperties.Count != 0)
                {
                    // For the default mode the branch does not require the mode key, so it also
                    // applies when the key is absent. With default a, a node that omits the mode
                    // key is checked against mode a's exits, while the branch for b applies only
                    // when the key is written as b.
                    branches.Add(Branch(
                        mode.Key,
                        value,
                        required: !string.Equals(value, mode.Default, StringComparison.Ordinal),
                        new JsonObject { ["properties"] = modeProperties }));
                }
            }

            schema["allOf"] = branches;
        }

        return schema;
    }

    private static void AddExits(JsonObject properties, IEnumerable<WorkflowExitSpec> exits)
    {
        foreach (var exit in exits)
        {
            if (exit.Selector is { } selector)
            {
                // The selector field is written before the exit it decides, and neither of them
                // gets a policy default.
                properties[selector.Key] = Field(selector, YamlPath.Of(selector.Key), policy: null);
            }

            properties[exit.Key] = Exit(exit, policy: null);
        }
    }

    /// <summary>
    /// An exit is a target, a list of targets or a list of records; a single exit with
    /// words may also be one of those words, and carries the policy's default if there
    /// is one.
    /// </summary>
    private static JsonNode Exit(WorkflowExitSpec exit, WorkflowPolicyDefaults? policy) =>
        exit.Shape switch
        {
            WorkflowExitShape.Single when !exit.Words.IsEmpty => WithDefault(
                new JsonObject
                {
                    ["anyOf"] = new JsonArray(Enum(exit.Words), Ref(TargetDefinition)),
                },
                policy?.DefaultFor(YamlPath.Of(exit.Key))),
            WorkflowExitShape.Single => Ref(TargetDefinition),
            WorkflowExitShape.List => Array(Ref(TargetDefinition)),
            _ => Array(Record(exit.Item!, YamlPath.Of(exit.Key), policy: null)),
        };

    private static JsonObject WithDefault(JsonObject schema, string? value)
    {
        // A missing default leaves the schema unchanged, so no default key is written.
        if (value is not null)
        {
            schema["default"] = value;
        }

        return schema;
    }

    // ------------------------------------------------------------------ fields

    private static JsonObject Record(WorkflowRecordSpec spec, YamlPath path, WorkflowPolicyDefaults? policy)
    {
        var schema = new JsonObject();
        // AllFields supplies both the property list and the required list, so the two stay in
        // step.
        AddRecord(schema, spec, path, policy);
        return schema;
    }

    private static void AddRecord(
        JsonObject schema, WorkflowRecordSpec spec, YamlPath path, WorkflowPolicyDefaults? policy)
    {
        schema["type"] = "object";
        AddProperties(schema, spec.AllFields, path, policy);
        AddRequired(schema, spec.AllFields);
    }

    private static void AddProperties(
        JsonObject schema, IEnumerable<WorkflowFieldSpec> fields, YamlPath path,
        WorkflowPolicyDefaults? policy)
    {
        var properties = new JsonObject();

        foreach (var field in fields)
        {
            // The path grows by one key for each level of nesting, so a policy can look up
            // defaults for fields inside records.
            properties[field.Key] = Field(field, path.Append(field.Key), policy);
        }

        schema["properties"] = properties;
    }

    private static void AddRequired(JsonObject schema, IEnumerable<WorkflowFieldSpec> fields)
    {
        // A field counts as required only when marked so; a conditional requirement is left to the
        // runtime, so the schema never asks for keys the runtime only needs in some cases.
        var required = fields
            .Where(f => f.IsRequired)
            .Select(f => (JsonNode)f.Key)
            .ToArray();

        // An empty required array is never written.
        if (required.Length != 0)
        {
            schema["required"] = new JsonArray(required);
        }
    }

    /// <summary>
    /// A field's own shape, with its declared or configured default when it has one.
    /// </summary>
    private static JsonNode Field(WorkflowFieldSpec field, YamlPath path, WorkflowPolicyDefaults? policy)
    {
        // Any field kind not listed here throws, so a new kind added to the catalog fails
        // generation until it is given a schema.
        var bare = field.Kind switch
        {
            WorkflowFieldKind.Text => Ref(TextDefinition),
            WorkflowFieldKind.Expression => Ref(ExpressionDefinition),
            WorkflowFieldKind.Template => Ref(TemplateDefinition),
            WorkflowFieldKind.DynamicScalar => Ref(DynamicScalarDefinition),
            WorkflowFieldKind.Enum => Enum(field),
            WorkflowFieldKind.Boolean => new JsonObject { ["type"] = "boolean" },
            WorkflowFieldKind.Integer => Integer(field),
            WorkflowFieldKind.Duration => Ref(DurationDefinition),
            WorkflowFieldKind.NodeReference => Ref(IdDefinition),
            WorkflowFieldKind.Literal => Ref(LiteralDefinition),
            WorkflowFieldKind.StringList => Array(Ref(TextDefinition)),
            WorkflowFieldKind.EnumList => Array(Enum(field)),
            WorkflowFieldKind.NodeReferenceList => Array(Ref(IdDefinition)),
            WorkflowFieldKind.TemplateMap => Map(Ref(TemplateValueDefinition)),
            WorkflowFieldKind.TypeMap => Map(
                Ref(TypeStringDefinition),
                new JsonObject
                {
                    ["not"] = new JsonObject { ["enum"] = new JsonArray("", "?") },
                }),
            WorkflowFieldKind.OptionsMap => Map(Array(Ref(TextDefinition))),
            WorkflowFieldKind.Record => Record(field.Record!, path, policy),
            WorkflowFieldKind.RecordList => Array(Record(field.Record!, path, policy: null)),
            WorkflowFieldKind.NodeMap => Map(Ref(NodeDefinition), keys: IdKey()),
            WorkflowFieldKind.LoopMap => Map(Ref(LoopDefinition), keys: IdKey()),
            WorkflowFieldKind.PointMap => Map(Ref(PointDefinition)),
            _ => throw new InvalidOperationException($"No schema for field kind {field.Kind}."),
        };

        var node = bare;

        // A field with a list form accepts either its usual shape or a list of list-form records.
        if (field.ListForm is not null)
        {
            node = new JsonObject
            {
                ["anyOf"] = new JsonArray(node, Array(Record(field.ListForm, path, policy: null))),
            };
        }

        // A default declared on the field wins over the policy's default for the same path.
        var published = field.Default ?? policy?.DefaultFor(path);

        if (published is null)
        {
            return node;
        }

        // A field may declare `$ref`, which ignores sibling keywords in draft-07, so the
        // default is added by wrapping it rather than by writing alongside it.
        var defaulted = node.ContainsKey("$ref")
            ? new JsonObject { ["allOf"] = new JsonArray(node) }
            : node;

        // Integer defaults are written as JSON numbers, so "-5" becomes -5. Only a leading sign is
        // allowed, so a value with spaces or separators makes int.Parse throw and stops
        // generation.
        defaulted["default"] = field.Kind is WorkflowFieldKind.Integer
            ? JsonValue.Create(int.Parse(published, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture))
            : JsonValue.Create(published);

        return defaulted;
    }

    /// <summary>
    /// If unknown values are not errors, any string passes, and the enum only lists the known
    /// values.
    /// </summary>
    private static JsonObject Enum(WorkflowFieldSpec field) =>
        field.UnknownValueIsError
            ? Enum(field.Values)
            : new JsonObject
            {
                ["anyOf"] = new JsonArray(
                    Enum(field.Values),
                    new JsonObject { ["type"] = "string" }),
            };

    private static JsonObject Enum(ImmutableArray<string> values) =>
        new() { ["enum"] = new JsonArray(values.Select(v => (JsonNode)v).ToArray()) };

    /// <summary>
    /// Missing bounds fall back to the full int range, so every integer field is still limited to
    /// 32 bits.
    /// </summary>
    private static JsonObject Integer(WorkflowFieldSpec field) =>
        new()
        {
            ["type"] = "integer",
            ["minimum"] = field.Minimum ?? int.MinValue,
            ["maximum"] = field.Maximum ?? int.MaxValue,
        };

    /// <summary>
    /// A node or loop id: the declared pattern, and not one of the words the grammar
    /// reserves.
    /// </summary>
    private static JsonObject IdKey() =>
        new()
        {
            ["allOf"] = new JsonArray(
                Ref(IdDefinition),
                new JsonObject { ["not"] = new JsonObject { ["pattern"] = ReservedIdPattern() } }),
        };

    /// <summary>
    /// The words are sorted ordinally, which keeps the output the same for any set order. Each
    /// letter becomes a class of both cases, so a word abc gives [Aa][Bb][Cc] and the match ignores
    /// case even though the pattern has no flags.
    /// </summary>
    private static string ReservedIdPattern() =>
        "^(?:" + string.Join("|", WorkflowValueGrammar.ReservedIds
            .Order(StringComparer.Ordinal)
            .Select(word => string.Concat(word.Select(
                c => char.IsAsciiLetter(c) ? $"[{char.ToUpperInvariant(c)}{char.ToLowerInvariant(c)}]" : c.ToString())))) + ")$";

    // ------------------------------------------------------------------ structure

    private static JsonObject Branch(string key, string value, bool required, JsonObject then)
    {
        // The condition tests the value only when the key is present, unless it is also listed in
        // required.
        var condition = new JsonObject
        {
            ["properties"] = new JsonObject { [key] = new JsonObject { ["const"] = value } },
        };

        if (required)
        {
            // Without this, an object that lacks the key would satisfy the const test and take the
            // then schema.
            condition["required"] = new JsonArray(key);
        }

        return new JsonObject { ["if"] = condition, ["then"] = then };
    }

    private static string TypeDefinition(WorkflowNodeTypeSpec type) => "node." + type.TypeName;

    private static JsonObject Ref(string definition) =>
        new() { ["$ref"] = "#/definitions/" + definition };

    private static JsonObject Array(JsonObject items) =>
        new() { ["type"] = "array", ["items"] = items };

    private static JsonObject Map(JsonObject values, JsonObject? keys = null)
    {
        // propertyNames is written only when key rules are given; all values must match the value
        // schema.
        var schema = new JsonObject { ["type"] = "object" };

        if (keys is not null)
        {
            schema["propertyNames"] = keys;
        }

        schema["additionalProperties"] = values;
        return schema;
    }

    private static JsonObject Text(string description) =>
        Described(description, new JsonObject { ["type"] = "string" });

    private static JsonObject Described(string description, JsonObject schema)
    {
        var result = new JsonObject { ["description"] = description };

        // ToList takes a snapshot so keys can be removed while iterating. Each value is removed
        // before it is added, because a JsonNode can have only one parent and adding an attached
        // node throws. Starting from a new object writes description first.
        foreach (var (key, value) in schema.ToList())
        {
            schema.Remove(key);
            result[key] = value;
        }

        return result;
    }
}
