namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The placeholder grammar an authoring text slot uses.
/// </summary>
public enum WorkflowTextKind
{
    /// <summary>
    /// The strict expression grammar.
    /// </summary>
    Expression,

    /// <summary>
    /// Placeholders embedded within mixed text.
    /// </summary>
    Template,

    /// <summary>
    /// A single placeholder that is the whole field.
    /// </summary>
    DynamicScalar,
}
