/*
 * Two severities, Error and Warning; Error has the default value zero.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowDiagnosticSeverity
{
    Error, Warning
}
