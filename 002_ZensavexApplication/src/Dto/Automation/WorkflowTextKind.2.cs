/*
 * Kinds of workflow text: expression, template or dynamic scalar.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowTextKind
{
    Expression, Template, DynamicScalar
}
