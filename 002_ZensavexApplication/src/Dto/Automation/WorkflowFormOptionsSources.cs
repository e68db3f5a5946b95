namespace Zensavex.Application.Dto.Automation;

/// <summary>
/// Named option sources a form row refers to rather than ships.
/// </summary>
public static class WorkflowFormOptionsSources
{
    /// <summary>
    /// Rows name one of these keys instead of carrying their options, so the keys must match
    /// whatever resolves them.
    /// </summary>
    public const string HarnessEffort = "harness-effort";

    public const string HarnessModel = "harness-model";

    public const string ClaudeProfile = "claude-profile";

    public const string Repository = "repository";
}
