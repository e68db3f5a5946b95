namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The kind of a literal value.
/// </summary>
public enum WorkflowLiteralKind
{
    /// <summary>
    /// String is the default kind, not Null.
    /// </summary>
    String,

    Boolean,

    Null,

    Number,
}
