namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The shared question taxonomy. The answer payload shape never branches on the
/// kind, so adding a future kind changes no reachable behavior — Implicit rides
/// the exact same ask/answer/resume paths with a server-stored message.
/// </summary>
public static class RunQuestionKinds
{
	/// <summary>
	/// These strings are the wire and storage form of a question kind; renaming one orphans every
	/// stored question that carries the old value.
	/// </summary>
	public const string Human = "human";
	public const string Agent = "agent";
	public const string Implicit = "implicit";
	public const string Permission = "permission";
	public const string Ambiguity = "ambiguity";
	public const string Rule = "rule";
	public const string Habit = "habit";
	/// <summary>
	/// Limit is the kind a run asks when it reaches one of the RunLimits bounds, not a separate
	/// mechanism.
	/// </summary>
	public const string Limit = "limit";
	public const string Failure = "failure";
}
