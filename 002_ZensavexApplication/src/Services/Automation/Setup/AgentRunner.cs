namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>The agent CLI a setup analyzer runs on.</summary>
public enum AgentRunner
{
    Other,
    ClaudeCode,
    Codex,
    OpenCode,
}

/// <summary>Tells which headless CLI a model name is run by.</summary>
public static class HeadlessExecutableResolver
{
    /// <summary>OpenCode names its models "provider/model".</summary>
    public static bool IsOpenCode(string? model) => model is not null && model.Contains('/', StringComparison.Ordinal);
}
