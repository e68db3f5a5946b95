using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One built-in automation offered as a start point: its id, its name, what it does, and what fires it.
/// </summary>
public sealed class WorkflowSetupTemplatePillViewModel
{
    public WorkflowSetupTemplatePillViewModel(WorkflowBuiltInTemplate template)
    {
        // Template is required, since every property is copied out of it.
        ArgumentNullException.ThrowIfNull(template);

        Id = template.Id;
        Name = template.Name;
        Summary = template.Summary;
        // Unlike the proposal's trigger, this is declared non-nullable, so the presentation lookup
        // is relied on to resolve every built-in template's event.
        Trigger = WorkflowTriggerPresentation.ServiceFor(template.TriggerEvent);
    }

    public string Id { get; }

    public string Name { get; }

    public string Summary { get; }

    /// <summary>
    /// The service the template waits on.
    /// </summary>
    public WorkflowTriggerService Trigger { get; }
}
