/*
 * Form control kinds for workflow fields, numbered implicitly in declaration order, so reordering
 * changes their values.
 */
namespace Zensavex.Application.Dto.Automation;

public enum WorkflowFormControl
{
    Text, Multiline, Expression, Suggest, Select, Segment, Toggle, Number, Duration, Chips,
    NodeReference, Pairs, TypedPairs, OptionLists, Rows, Branches, References, Note
}
