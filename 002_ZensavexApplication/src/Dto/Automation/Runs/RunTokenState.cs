namespace Zensavex.Application.Dto.Automation.Runs;

public enum RunTokenState
{
	/// <summary>
	/// Explicit numbers keep stored token states stable; Ready is the zero value a fresh token
	/// gets.
	/// </summary>
	Ready = 0,
	Active = 1,
	Waiting = 2,
	Joining = 3,
	Done = 4,
	Cancelled = 5
}
