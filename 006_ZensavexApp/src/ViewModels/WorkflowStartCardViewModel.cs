using System.Collections.Immutable;

using Avalonia.Media;

using Zensavex.Application.Dto.Automation;

using CommunityToolkit.Mvvm.ComponentModel;

using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>How a card begins a new draft.</summary>
public enum WorkflowStartKind
{
    /// <summary>Start empty with just a trigger.</summary>
    Blank,

    /// <summary>Copy an existing workflow file.</summary>
    Import,

    /// <summary>Seed from a workflow template.</summary>
    Template,
}

/// <summary>
/// One card in the 'Start a workflow' chooser: a trigger tile on the left,
/// the prose on the right.
/// </summary>
public sealed partial class WorkflowStartCardViewModel : ObservableObject
{
    /// <summary>The blank-canvas card's title.</summary>
    public const string BlankTitle = "Blank canvas";

    /// <summary>The import card's title.</summary>
    public const string ImportTitle = "Import file…";

    /// <summary>
    /// Title is observable, unlike the other card fields, so the view can rebind it after
    /// construction.
    /// </summary>
    [ObservableProperty] private string title;
    [ObservableProperty] private bool isSelected;

    /// <summary>
    /// Private so that cards are made only through Blank, Import and FromTemplate, which keep Kind
    /// and Template consistent: only Template cards carry an entry.
    /// </summary>
    private WorkflowStartCardViewModel(
        WorkflowStartKind kind,
        string title,
        string detail,
        WorkflowTriggerService trigger,
        WorkflowTemplateEntry? template)
    {
        Kind = kind;
        // Assigning the backing field directly sets the initial title without raising a property
        // change during construction.
        this.title = title;
        Detail = detail;
        Trigger = trigger;
        Template = template;
    }

    /// <summary>The blank-canvas card (dashed trigger tile).</summary>
    public static WorkflowStartCardViewModel Blank() => new(
        WorkflowStartKind.Blank, BlankTitle,
        "Start with a trigger and add nodes from the palette.",
        WorkflowTriggerPresentation.None, null);

    /// <summary>The import card (dashed trigger tile).</summary>
    public static WorkflowStartCardViewModel Import() => new(
        WorkflowStartKind.Import, ImportTitle,
        "Copy a workflow file from anywhere into the library.",
        WorkflowTriggerPresentation.None, null);

    /// <summary>Creates a seeded-template card from a catalog entry.</summary>
    public static WorkflowStartCardViewModel FromTemplate(WorkflowTemplateEntry template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // A blank or whitespace-only summary falls back to a summary built from the trigger event
        // and count; a real summary is trimmed.
        string detail = string.IsNullOrWhiteSpace(template.Summary)
            ? WorkflowTriggerPresentation.Summary(template.TriggerEvent, template.TriggerCount)
            : template.Summary.Trim();
        // Template cards take their title from the entry name and their trigger tile from the
        // entry's trigger event.
        return new WorkflowStartCardViewModel(
            WorkflowStartKind.Template, template.Name, detail,
            WorkflowTriggerPresentation.ServiceFor(template.TriggerEvent), template);
    }

    /// <summary>What begins a draft.</summary>
    public WorkflowStartKind Kind { get; }

    /// <summary>The entry backing a <see cref="WorkflowStartKind.Template"/> card.</summary>
    public WorkflowTemplateEntry? Template { get; }

    /// <summary>The detail line under the title.</summary>
    public string Detail { get; }

    /// <summary>Seeded-template version label; null for blank/import cards.</summary>
    public string? Version => Template?.Version is { Length: > 0 } v ? v : null;

    /// <summary>True when the seeded-template card should show a version label.</summary>
    public bool HasVersion => Version is not null;

    /// <summary>The trigger this card starts a workflow with.</summary>
    public WorkflowTriggerService Trigger { get; }

    /// <summary>True for seeded-template cards.</summary>
    public bool IsTemplate => Kind == WorkflowStartKind.Template;

    /// <summary>True for blank and import cards (the dashed trigger tile).</summary>
    public bool HasDashedTile => Kind != WorkflowStartKind.Template;

    /// <summary>True only for the import-file card.</summary>
    public bool IsImport => Kind == WorkflowStartKind.Import;

    /// <summary>Automation id for the card button.</summary>
    public string CardAutomationId => Kind switch
    {
        WorkflowStartKind.Blank => "WorkflowStartBlank",
        WorkflowStartKind.Import => "WorkflowStartImport",
        _ => "WorkflowStartTemplate-" + Template!.Source + "-" + Template.TemplateId,
    };
}

/// <summary>Template cards grouped by their source.</summary>
public sealed record WorkflowTemplateGroupViewModel(
    string Source,
    string Label,
    IReadOnlyList<WorkflowStartCardViewModel> Templates)
{
    /// <summary>The group heading in upper case.</summary>
    public string Caption => Label.ToUpperInvariant();
}
