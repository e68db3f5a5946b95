using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>Create, duplicate and import workflows, and keep their run settings; see <see cref="WorkflowLibraryService"/>.</summary>
public interface IWorkflowLibraryService
{
    /// <summary>Creates a blank workflow with that name.</summary>
    Task<WorkflowCreationResult> CreateBlankAsync(string name);

    /// <summary>Creates a copy of the workflow with that id, named "… (copy)".</summary>
    Task<WorkflowCreationResult> DuplicateAsync(string id);

    /// <summary>Creates a workflow from a template of a template source.</summary>
    Task<WorkflowCreationResult> CreateFromTemplateAsync(string source, string templateId, string name);

    /// <summary>Copies a workflow file from outside into the library, under its own name or the one given.</summary>
    Task<WorkflowCreationResult> ImportAsync(string filePath, string? name = null);

    /// <summary>The name an import of that file would take, or null when it would not open.</summary>
    Task<string?> ImportNameAsync(string filePath);

    /// <summary>Creates a new workflow from an editor's text, under a new name.</summary>
    Task<WorkflowCreationResult> SaveAsCopyAsync(string text, string name);

    /// <summary>Creates a workflow from text that must carry no error.</summary>
    Task<WorkflowCreationResult> CreateFromTextAsync(string text, string name);

    /// <summary>The workflow's start policy and background switch.</summary>
    Task<WorkflowRunSettings> GetRunSettingsAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Stores the workflow's start policy.</summary>
    Task SetStartPolicyAsync(string id, WorkflowStartPolicy policy);

    /// <summary>Stores the workflow's background switch.</summary>
    Task SetBackgroundAsync(string id, bool background);
}
