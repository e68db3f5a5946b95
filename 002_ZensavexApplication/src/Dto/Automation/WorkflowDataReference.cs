using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One scalar that consumes node data reachable from the workflow boundary.
/// </summary>
public sealed record WorkflowDataReference(
    WorkflowTextField Field,
    Zensavex.Application.Services.Automation.Format.WorkflowReference Reference)
{
    /// <summary>
    /// Gets the consuming node identifier.
    /// </summary>
    public string ConsumerId => Field.NodeId;

    /// <summary>
    /// Gets the scalar path, or <see cref="YamlPath.Empty"/> for an unanchored graph
    /// constructor argument.
    /// </summary>
    public YamlPath FieldPath => Field.Path;

    /// <summary>
    /// Gets the referenced node identifier.
    /// </summary>
    public string NodeId => Reference.NodeId;

    /// <summary>
    /// Gets the exact scalar text that spelled the reference.
    /// </summary>
    public string Text => Reference.Text;
}
