using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Reads and writes a <see cref="RunValue"/> as the plain JSON value it abstracts — the
/// abstract-union question (GTUI.20 §9) ANSWERED: a registration carrying a run value
/// serialises under these recognised options with NO new declaration.
/// </summary>
/// <remarks>
/// The whole rendering is the existing JSON contract substrate: a map IS a JSON object, a list
/// IS a JSON array, and a number carries its exact decimal text (a non-finite native double has
/// no JSON form and is re-recognised as text on the way in). This is what keeps PACK
/// REGISTRATIONS data (GTUI.20 §26.6 file 8): a Pack indexing the generated schema sees run
/// values as ordinary JSON, and a run value inside the existing action grammars
/// (Workflow.cs §10.2/§12.2) needs no new schema either — the substrate's `schemas --check`
/// stands unchanged (§29.5).
/// </remarks>
public sealed class RunValueJsonConverter : JsonConverter<RunValue>
{
    /// <inheritdoc />
    public override bool HandleNull => true;

    /// <summary>
    /// ParseValue moves the reader past exactly one value, as the converter contract requires.
    /// Because HandleNull is set, a JSON null arrives here and becomes Null.
    /// </summary>
    public override RunValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The document is disposed once FromJson has copied everything it needs into immutable
        // values.
        using var document = JsonDocument.ParseValue(ref reader);
        return RunValue.FromJson(document.RootElement);
    }

    /// <summary>
    /// A C# null is written as the JSON null, so a property holding no run value still serialises.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, RunValue? value, JsonSerializerOptions options)
    {
        (value ?? RunValue.Null).WriteTo(writer);
    }
}
