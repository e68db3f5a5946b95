namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Kebab-case names of option sources a workflow form can draw from; as consts they compile into
/// callers.
/// </summary>
public static class WorkflowFormOptionsSources
{
    public const string HarnessEffort = "harness-effort";
    public const string HarnessModel = "harness-model";
    public const string ClaudeProfile = "claude-profile";
    public const string Repository = "repository";
}
