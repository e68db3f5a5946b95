namespace Zensavex.Application.Services.Automation.Format;

/// <summary>What a palette entry adds.</summary>
public enum WorkflowPaletteItemKind
{
    Node,
    Trigger,
    Preset,
    Extension,
}
