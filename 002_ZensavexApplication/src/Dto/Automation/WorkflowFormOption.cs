namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// One option of a <see cref="WorkflowFormRow"/> dropdown. *Value* is what the file is set
/// to; *Label* is what the person sees. They are separate because a file's enum value is code—
/// <c>WhenAllSucceed</c>—and a person reads "WhenAllSucceed" as plumbing, where they read the label
/// the column's own header claims: "run when". The Labels ledger owns turning the value into the
/// label, so the frontend draws a dropdown and never learns the vocabulary.
///
/// *IsNode* marks a node reference: those scope to the workflow, not the project, and the frontend
/// branches on that instead of re-deriving it from the value's shape.
/// </summary>
public sealed record WorkflowFormOption(string Value, string Label, bool IsNode = false);
