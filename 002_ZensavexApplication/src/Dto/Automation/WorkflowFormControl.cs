namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// The control kind a form row renders as.
/// </summary>
public enum WorkflowFormControl
{
    /// <summary>
    /// Text is the default value; no member has an explicit number.
    /// </summary>
    Text,

    Multiline,

    Expression,

    Suggest,

    Select,

    Segment,

    Toggle,

    Number,

    Duration,

    Chips,

    NodeReference,

    Pairs,

    TypedPairs,

    OptionLists,

    Rows,

    Branches,

    References,

    Note,
}
