namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// How serious a validation finding is.
/// </summary>
public enum WorkflowDiagnosticSeverity
{
    /// <summary>
    /// Two levels only; no member has an explicit value.
    /// </summary>
    Error,

    Warning,
}
