using Zensavex.App.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Small presentation helpers shared between the setup flow's view models and their views, so the same conversion is not
/// hand-duplicated across them.
/// </summary>
internal static class WorkflowSetupAgents
{
    /// <summary>The name of the agent's logo brush ("BrandClaudeBrush"/"BrandCodexBrush"), so the setup's model rows wear that model's logo rather than a generic one.</summary>
    public static string BrushKeyFor(string? engine) => engine == "codex" ? "BrandCodexBrush" : "BrandClaudeBrush";

    /// <summary>The analyzer's model in the user's words — Claude's readable label, or the model id as it is — or null when no model is set.</summary>
    public static string? ModelWords(SetupAnalyzer analyzer)
    {
        string? model = analyzer.Model;
        if (model is null)
        {
            return null;
        }

        // Only Claude model ids are turned into a readable label; other engines' ids are shown
        // unchanged.
        return analyzer.IsClaude ? WorkflowSetupAnalyzers.ClaudeModelLabel(model) : model;
    }
}
