namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The closed value model for run values, variables, and step args — reachable
/// JSON-shaped values, compared by structural equality (never .NET type identity).
/// </summary>
public enum RunValueKind
{
	/// <summary>
	/// Null is the zero value, so a default RunValueKind reads as a JSON null rather than a missing
	/// kind.
	/// </summary>
	Null = 0,
	Bool = 1,
	Number = 2,
	Text = 3,
	List = 4,
	Map = 5
}
