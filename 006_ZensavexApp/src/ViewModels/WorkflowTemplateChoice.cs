using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// An entry point that creates a workflow — from a curated template, a marketplace source entry, or
/// the blank minimum workflow. One menu and one create path render all three kinds; the kind decides
/// only how the workflow is produced.
/// </summary>
public sealed record WorkflowTemplateChoice(
    WorkflowTemplateKind Kind,
    string Id,
    string Name,
    string Description,
    string Summary,
    WorkflowTriggerService Trigger,
    string? Source = null)
{
    /// <summary>
    /// Every built-in shares this description; only the summary differs between built-in cards.
    /// </summary>
    public const string BuiltInDescription = "Guided template · answer yourself or preview history suggestions";

    public const string BlankName = "Blank workflow";
    public const string BlankSummary = "Start with a trigger and add steps on the canvas.";
    /// <summary>
    /// A single shared instance with no trigger service, matching HasTriggerTile being false for
    /// blank.
    /// </summary>
    public static WorkflowTemplateChoice Blank { get; } = new(
        WorkflowTemplateKind.Blank, "blank", BlankName, "Start with a trigger on the canvas", BlankSummary,
        WorkflowTriggerPresentation.None);

    public bool IsBuiltIn => Kind == WorkflowTemplateKind.BuiltIn;

    public bool IsBlank => Kind == WorkflowTemplateKind.Blank;

    /// <summary>
    /// Every entry point but Blank leads with its trigger chip on both surfaces — the card's hero tile
    /// button, the menu item's leading icon. The blank workflow has no record to lead with.
    /// </summary>
    public bool HasTriggerTile => !IsBlank;

    /// <summary>
    /// Stable UI-harness target for the menu item: built-ins by their stable id, marketplace entries by
    /// <c>Source/TemplateId</c>, the blank one on its fixed well-known id.
    /// </summary>
    public string MenuAutomationId => Kind switch
    {
        WorkflowTemplateKind.Source => $"NewWorkflowSource-{Source}/{Id}",
        WorkflowTemplateKind.Blank => "NewWorkflowBlank",
        _ => $"NewWorkflowTemplate-{Id}",
    };

    /// <summary>
    /// Stable UI-harness target for the guided-card gallery: the same ids behind the tiles the List is
    /// curated into, prefixed so a harness tap addresses the card rather than its menu twin.
    /// </summary>
    public string CardAutomationId => Kind switch
    {
        WorkflowTemplateKind.Source => $"WorkflowTemplateCard-{Source}/{Id}",
        WorkflowTemplateKind.Blank => "WorkflowTemplateCard-blank",
        _ => $"WorkflowTemplateCard-{Id}",
    };

    /// <summary>
    /// The trigger chip is derived from the template's trigger event, so the tile and the created
    /// workflow agree.
    /// </summary>
    public static WorkflowTemplateChoice BuiltIn(WorkflowBuiltInTemplate template) => new(
        WorkflowTemplateKind.BuiltIn, template.Id, template.Name, BuiltInDescription,
        template.Summary, WorkflowTriggerPresentation.ServiceFor(template.TriggerEvent));

    /// <summary>
    /// A blank or whitespace summary falls back to the source line, so the card never shows empty
    /// text; a real summary is trimmed.
    /// </summary>
    public static WorkflowTemplateChoice FromSource(WorkflowTemplateEntry template) => new(
        WorkflowTemplateKind.Source, template.TemplateId, template.Name,
        $"From {template.Source} · installs an editable copy",
        string.IsNullOrWhiteSpace(template.Summary)
            ? $"From {template.Source} · installs an editable copy"
            : template.Summary.Trim(),
        WorkflowTriggerPresentation.ServiceFor(template.TriggerEvent),
        template.Source);
}
