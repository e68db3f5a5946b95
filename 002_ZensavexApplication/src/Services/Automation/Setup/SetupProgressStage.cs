namespace Zensavex.Application.Services.Automation.Setup;

// The closed stage vocabulary — wording belongs to the UI.
public enum SetupProgressStage { ReadingHistory, AnalyzingHistory, Drafting, Refining, Checking, Reasoning, Revising }
