namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Literal kinds in workflow text; String is zero, the default.
/// </summary>
public enum WorkflowLiteralKind
{
    String, Boolean, Null, Number
}
