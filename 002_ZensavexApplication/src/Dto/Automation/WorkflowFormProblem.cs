namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// A problem with one field, carried in the form so the frontend can put it under the field it belongs to.
/// <para>
/// *IsError* is the whole of the difference between the two kinds: an error stops the file being
/// written, a warning does not, and the distinction is owned here rather than restated by every
/// client—two client-side copies of a word define a contract no test exercises.
/// </para>
/// *Hint* is written for a person. The *Code* is written for whatever wants to act: it survives a
/// rewording of the sentence, where the old plain string left nothing else to match on.
/// </summary>
public sealed record WorkflowFormProblem(bool IsError, string Code, string Message, string? Hint);
