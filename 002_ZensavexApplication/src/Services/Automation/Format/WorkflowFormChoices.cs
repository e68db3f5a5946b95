namespace Zensavex.Application.Services.Automation.Format;

/// <summary>Where a form field's choices come from.</summary>
public enum WorkflowFormChoices
{
    /// <summary>No static choices.</summary>
    None,
    Vocabulary,
    Presets,
    Agents,
    OtherNodes,
    FailureTargets,
    ChoiceKeys,
    Operations,
    Kinds,
    FieldTypes,
}
