using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// The folder of workflow files: every <c>id.workflow.yaml</c> in it is one workflow, named by its
/// file's stem. It lists, reads, probes and hashes those files, writes them (a new one, or an
/// existing one only over the version the caller read), and lists the templates of the template
/// sources cloned beside it.
/// </summary>
/// <remarks>
/// A missing file reads as null; a file that is there but cannot be read throws
/// <see cref="IOException"/>. An id that is not a plain file name throws <see cref="ArgumentException"/>.
/// </remarks>
public interface IWorkflowLibrary
{
    /// <summary>The folder the workflow files are in.</summary>
    string WorkflowsFolder { get; }

    /// <summary>The folder whose subfolders are template sources (one cloned repository each).</summary>
    string TemplateSourcesFolder { get; }

    /// <summary>Creates the workflows folder when it is not there yet.</summary>
    void EnsureFolder();

    /// <summary>The path of the workflow's file, whether or not it exists.</summary>
    string GetPath(string id);

    /// <summary>A valid id for a new workflow with that name that no file in the folder has yet.</summary>
    string SuggestId(string name);

    /// <summary>One row per workflow file in the folder, including those that do not open.</summary>
    Task<IReadOnlyList<WorkflowListEntry>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Size, last-write time and link-ness of the workflow's file; null when there is none.</summary>
    WorkflowFileProbe? Probe(string id);

    /// <summary>The hash of the workflow file's bytes, as a stamp carries it; null when there is no file.</summary>
    Task<string?> HashAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>The workflow file's decoded text and stamp; null when there is no file.</summary>
    Task<WorkflowFileContent?> ReadAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Writes a new workflow file; <see cref="WorkflowWriteOutcome.Exists"/> when the id is taken.</summary>
    Task<WorkflowWriteResult> CreateAsync(string id, string text);

    /// <summary>
    /// Writes over an existing workflow file, only when its bytes still hash to
    /// <paramref name="expectedHash"/>; otherwise <see cref="WorkflowWriteOutcome.Conflict"/> with the stamp
    /// of what is on disk.
    /// </summary>
    Task<WorkflowWriteResult> ReplaceAsync(string id, string text, string expectedHash);

    /// <summary>The templates of every template source, in source and file order.</summary>
    Task<IReadOnlyList<WorkflowTemplateEntry>> ListTemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>A template file of a template source; null when it is not there.</summary>
    Task<WorkflowFileContent?> ReadTemplateAsync(string source, string templateId, CancellationToken cancellationToken = default);
}
