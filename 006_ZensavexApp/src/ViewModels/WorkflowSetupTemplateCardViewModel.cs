namespace Zensavex.App.ViewModels;

/// <summary>
/// One card on the start screen — a blank workflow, or one built-in template together with what its trigger looks like.
/// "Blank" is <see cref="TemplateId"/>'s <c>null</c>: there is no template behind it.
/// </summary>
public sealed class WorkflowSetupTemplateCardViewModel
{
    public WorkflowSetupTemplateCardViewModel(string? templateId, string title, string summary, WorkflowTriggerService? trigger)
    {
        TemplateId = templateId;
        Title = title;
        Summary = summary;
        Trigger = trigger;
    }

    /// <summary>
    /// The built-in automation's id, or <c>null</c> for the blank card.
    /// </summary>
    public string? TemplateId { get; }

    /// <summary>
    /// IsBlank and IsTemplate are exact opposites, both decided by TemplateId alone.
    /// </summary>
    public bool IsBlank => TemplateId is null;

    public bool IsTemplate => TemplateId is not null;

    public string Title { get; }

    public string Summary { get; }

    /// <summary>
    /// What starts the workflow, as the service's icon and accent colour already resolved.
    /// </summary>
    public WorkflowTriggerService? Trigger { get; }

    /// <summary>
    /// The radio button's stable <c>AutomationProperties.AutomationId</c> — so a UI-automation tool can address one card
    /// without depending on its position in the grid.
    /// </summary>
    public string AutomationId => "StartCardTemplate-" + (TemplateId ?? "blank");
}
