namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// A YAML parse or version-2 validation error located for the webview's
/// line+column markers (Section 6.4). Line is 1-based; Column may be 0 when
/// unknown (the webview falls back to a line-only marker).
/// </summary>
public sealed record WorkflowTextError(int Line, int Column, string Message);
