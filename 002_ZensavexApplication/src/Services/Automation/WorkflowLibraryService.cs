using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services;

namespace Zensavex.Application.Services.Automation;

/// <summary>Create, duplicate, and import workflows.</summary>
/// <remarks>
/// <para>
/// A create asks the library for a name, writes, and asks again if
/// someone wrote the same name a moment sooner, up to a fixed number of
/// tries. An import that keeps the file's own name writes the file's own
/// text; every other copy is rendered from the parsed document.
/// </para>
/// <para>
/// A creation resets the new workflow's start policy and background switch
/// before each write of its file. A settings write that fails refuses the
/// creation, so no file is left behind without its settings.
/// </para>
/// </remarks>
public sealed class WorkflowLibraryService : IWorkflowLibraryService
{
    /// <summary>How many writes go to put one name's file down.</summary>
    /// <remarks>
    /// Each try asks the library again for a name.
    /// </remarks>
    private const int CreateAttempts = 3;

    /// <summary>The start policy's stored words.</summary>
    /// <remarks>
    /// Anything other than <see cref="StartAuto"/> reads as asking.
    /// </remarks>
    private const string StartAsk = "ask", StartAuto = "auto";

    /// <summary>The largest import read: three mebibytes of text and a UTF-8 byte-order mark.</summary>
    private const long MaxImportBytes = 3145731;

    /// <summary>The stored words for a copy whose own bytes would not open.</summary>
    private const string NewerSchemaReason =
        "A newer version of Zensavex wrote this workflow. Update Zensavex to use it.";

    /// <summary>The stored words for a read or a decode that failed.</summary>
    private const string UnreadableReason = "Zensavex could not read the file.";

    /// <summary>The stored words for an import whose bytes are not UTF-8 text.</summary>
    internal const string NotUtf8Reason =
        "The file is not UTF-8 text. Save it as UTF-8 and try again.";

    /// <summary>The library the files are in.</summary>
    private readonly IWorkflowLibrary _library;

    /// <summary>The settings a creation resets.</summary>
    private readonly ISettingsService _settings;

    /// <summary>
    /// Creates the service.
    /// </summary>
    /// <param name="library">The library the files are in.</param>
    /// <param name="settings">The settings a creation resets.</param>
    public WorkflowLibraryService(IWorkflowLibrary library, ISettingsService settings)
    {
        _library = library;
        _settings = settings;
    }

    /// <inheritdoc />
    public Task<WorkflowCreationResult> CreateBlankAsync(string name)
    {
        // A blank name has no file to put.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Refused("A workflow needs a name.");
        }

        return CreateAsync(name, () => WorkflowDocuments.Render(WorkflowDocuments.Blank(name)));
    }

    /// <inheritdoc />
    public async Task<WorkflowCreationResult> DuplicateAsync(string id)
    {
        // An id that is not a file's own stem is refused before the
        // library is asked about it.
        if (!WorkflowSlug.IsValidId(id))
        {
            return Refusal("Only a workflow in the library can be duplicated.");
        }

        WorkflowFileContent? file;
        try
        {
            file = await _library.ReadAsync(id);
        }
        catch (IOException)
        {
            return Refusal(UnreadableReason);
        }

        if (file is null)
        {
            return Refusal("The workflow is no longer in the library folder.");
        }

        WorkflowDocument? document = WorkflowDocuments.Parse(file.Text).Document;
        if (document is null)
        {
            return Refusal("Only a workflow that opens can be duplicated. Fix its YAML first.");
        }

        // The copy is named after the workflow, or after its id when the
        // workflow has no name.
        string name = (string.IsNullOrWhiteSpace(document.Graph.Name) ? id : document.Graph.Name) + " (copy)";

        // The copy's settings are reset to the defaults by the create,
        // never taken from the copied workflow.
        return await CreateAsync(name,
            () => WorkflowDocuments.Render(WorkflowCopies.Duplicate(document, name)));
    }

    /// <inheritdoc />
    public async Task<WorkflowCreationResult> CreateFromTemplateAsync(string source, string templateId, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Refusal("A workflow needs a name.");
        }

        WorkflowFileContent? file;
        try
        {
            file = await _library.ReadTemplateAsync(source, templateId);
        }
        catch (ArgumentException)
        {
            return Refusal("That is not a template Zensavex can find.");
        }
        catch (IOException)
        {
            return Refusal(UnreadableReason);
        }

        if (file is null)
        {
            return Refusal("The template is no longer in its folder.");
        }

        if (file.HadInvalidUtf8)
        {
            return Refusal(NotUtf8Reason);
        }

        var parsed = WorkflowDocuments.Parse(file.Text);
        WorkflowDocument? template = parsed.Document;
        if (template is null)
        {
            return Refusal(parsed.IsNewerSchema ? NewerSchemaReason : "The template does not open as a workflow.");
        }

        if (template.Graph.Template is null)
        {
            // A file with no template block is not a template.
            return Refusal("The file has no template block, so it is not a template.");
        }

        return await CreateAsync(name,
            () => WorkflowDocuments.Render(WorkflowCopies.FromTemplate(template, name, templateId, source)));
    }

    /// <inheritdoc />
    public async Task<WorkflowCreationResult> ImportAsync(string filePath, string? name = null)
    {
        // A null path throws rather than being refused, while a blank name below is refused;
        // callers see the two cases differently.
        ArgumentNullException.ThrowIfNull(filePath);

        // No name means the file's own; a name given must not be blank.
        if (name != null && string.IsNullOrWhiteSpace(name))
        {
            return Refusal("A workflow needs a name.");
        }

        // The file is read on a worker, so the disk is never read on the
        // calling thread.
        (string? Text, string? Failure) read = await Task.Run(() => ReadImport(filePath));
        if (read.Failure is not null)
        {
            return Refusal(read.Failure);
        }

        var parsed = WorkflowDocuments.Parse(read.Text!);
        WorkflowDocument? document = parsed.Document;
        if (document is null)
        {
            return Refusal(parsed.IsNewerSchema ? NewerSchemaReason : CannotOpen(parsed));
        }

        // A document with no name takes the file's stem.
        string? ownName = OwnName(document);
        // The given name comes first, then the document's own, then the file's stem. For example,
        // "x.workflow.yaml" with no name in it and none given imports as "x".
        string importName = name ?? ownName ?? StemOf(filePath);

        // An imported template is written without its template block.
        if (document.Graph.Template is not null)
        {
            return await CreateAsync(importName,
                () => WorkflowDocuments.Render(WorkflowCopies.WithoutTemplate(document, name)));
        }

        // An import that changes nothing is written as the file's own text.
        if (name is null || string.Equals(name, ownName, StringComparison.Ordinal))
        {
            return await CreateAsync(importName, () => read.Text!);
        }

        // A rename is a copy with a new name.
        return await CreateAsync(importName,
            () => WorkflowDocuments.Render(WorkflowCopies.Duplicate(document, name)));
    }

    /// <inheritdoc />
    public async Task<string?> ImportNameAsync(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);

        // The same worker read an import takes, so this name and the one
        // the import then gives it are equal.
        (string? Text, string? Failure) read = await Task.Run(() => ReadImport(filePath));
        // Any read failure gives null rather than its reason. The import then reports the reason
        // itself.
        if (read.Text is null)
        {
            return null;
        }

        WorkflowDocument? document = WorkflowDocuments.Parse(read.Text).Document;
        if (document is null)
        {
            return null;
        }

        // A copy without its own name is titled with its file's.
        return OwnName(document) ?? StemOf(filePath);
    }

    /// <summary>The workflow's own name, or null when it has none.</summary>
    private static string? OwnName(WorkflowDocument document)
    {
        return string.IsNullOrWhiteSpace(document.Graph.Name) ? null : document.Graph.Name;
    }

    /// <inheritdoc />
    public Task<WorkflowCreationResult> SaveAsCopyAsync(string text, string name)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (string.IsNullOrWhiteSpace(name))
        {
            return Refused("A workflow needs a name.");
        }

        var parsed = WorkflowDocuments.Parse(text);
        WorkflowDocument? document = parsed.Document;
        if (document is null)
        {
            return Refused(parsed.IsNewerSchema ? NewerSchemaReason : CannotOpen(parsed));
        }

        return CreateAsync(name, () => WorkflowDocuments.Render(WorkflowCopies.Duplicate(document, name)));
    }

    /// <inheritdoc />
    public Task<WorkflowCreationResult> CreateFromTextAsync(string text, string name)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (string.IsNullOrWhiteSpace(name))
        {
            return Refused("A workflow needs a name.");
        }

        var parsed = WorkflowDocuments.Parse(text);
        WorkflowDocument? document = parsed.Document;
        if (document is null)
        {
            return Refused(parsed.IsNewerSchema ? NewerSchemaReason : CannotOpen(parsed));
        }

        // A workflow with an error is not created: the error is fixed in
        // the text once, not carried into a new file.
        WorkflowDiagnostic? error = document.Diagnostics.FirstOrDefault(d => d.IsError);
        if (error is not null)
        {
            return Refused("The workflow has a problem: " + error.Message);
        }

        return CreateAsync(name, () => WorkflowDocuments.Render(WorkflowCopies.WithoutTemplate(document, name)));
    }

    /// <inheritdoc />
    public async Task<WorkflowRunSettings> GetRunSettingsAsync(string id, CancellationToken cancellationToken = default)
    {
        string? start = await _settings.GetAsync(SettingsKeys.AutomationWorkflowStartFor(id), cancellationToken);
        bool background = await _settings.GetBoolAsync(
            SettingsKeys.AutomationWorkflowBackgroundFor(id),
            WorkflowRunSettings.Default.Background,
            cancellationToken);

        // A missing or unknown stored word reads as Ask, so only the exact word "auto" turns on
        // auto start.
        WorkflowStartPolicy policy = string.Equals(start, StartAuto, StringComparison.Ordinal)
            ? WorkflowStartPolicy.Auto
            : WorkflowStartPolicy.Ask;
        return new WorkflowRunSettings(policy, background);
    }

    /// <inheritdoc />
    public Task SetStartPolicyAsync(string id, WorkflowStartPolicy policy)
    {
        return _settings.SetAsync(
            SettingsKeys.AutomationWorkflowStartFor(id),
            policy == WorkflowStartPolicy.Auto ? StartAuto : StartAsk);
    }

    /// <inheritdoc />
    public Task SetBackgroundAsync(string id, bool background)
    {
        return _settings.SetBoolAsync(SettingsKeys.AutomationWorkflowBackgroundFor(id), background);
    }

    /// <summary>Writes a workflow's run settings back to their defaults in one write.</summary>
    /// <param name="settings">The settings to write to.</param>
    /// <param name="id">The workflow whose settings are reset.</param>
    internal static Task ResetRunSettingsAsync(ISettingsService settings, string id)
    {
        // Both keys go in one SetManyAsync call, so a failed reset cannot leave one written and
        // the other stale. The boolean is stored as the words "true" or "false".
        var values = new Dictionary<string, string>
        {
            [SettingsKeys.AutomationWorkflowStartFor(id)] = StartAsk,
            [SettingsKeys.AutomationWorkflowBackgroundFor(id)] =
                WorkflowRunSettings.Default.Background ? "true" : "false",
        };
        return settings.SetManyAsync(values);
    }

    /// <summary>
    /// Renders the new file, then asks for a free name, resets its settings
    /// and writes it, asking again when the name was taken meanwhile.
    /// </summary>
    /// <param name="name">The workflow's name, which the file's name is made from.</param>
    /// <param name="render">Produces the file's text.</param>
    private async Task<WorkflowCreationResult> CreateAsync(string name, Func<string> render)
    {
        string text;
        try
        {
            // The text is rendered once, before any name is asked for. A retry writes the same
            // text under a new id, and a render failure touches neither settings nor files.
            text = render();
        }
        catch (YamlWriteException)
        {
            return Refusal("Zensavex could not write this workflow. Nothing was created.");
        }

        for (int attempt = 0; attempt < CreateAttempts; attempt++)
        {
            string id;
            try
            {
                // The name is asked for again on each try. A name taken between the ask and the
                // write comes back as Exists, and the loop moves to a fresh one.
                id = _library.SuggestId(name);
            }
            catch (IOException)
            {
                return Refusal("Zensavex could not read the workflow library. Nothing was created.");
            }

            try
            {
                // Settings are reset before the file exists, so a file never appears with settings
                // left over from an earlier workflow of the same id.
                await ResetRunSettingsAsync(_settings, id);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Refusal("Zensavex could not prepare the workflow's settings. Nothing was created.");
            }

            WorkflowWriteResult result = await _library.CreateAsync(id, text);
            switch (result.Outcome)
            {
                case WorkflowWriteOutcome.Written:
                    return WorkflowCreationResult.Created(id, result.Stamp);
                case WorkflowWriteOutcome.Exists:
                    // Exists means the id was taken meanwhile, so the loop asks for another name
                    // rather than overwriting.
                    continue;
                default:
                    return Refusal("Zensavex could not write the workflow file. Nothing was created.");
            }
        }

        // This is reached only after CreateAttempts (3) writes have each found their name taken.
        return Refusal("Another file keeps taking this workflow's name. Try again.");
    }

    /// <summary>
    /// Reads the text of a file an import copies, or the words that say why
    /// it cannot be read.
    /// </summary>
    /// <param name="filePath">The file to read.</param>
    private static (string? Text, string? Failure) ReadImport(string filePath)
    {
        try
        {
            var info = new FileInfo(filePath);
            // ResolveLinkTarget with returnFinalTarget follows a chain of links. A link to a
            // directory, or one that resolves to nothing, is refused as missing.
            if (info.LinkTarget is not null)
            {
                // A link is read through to the file it finally points at.
                if (info.ResolveLinkTarget(returnFinalTarget: true) is not FileInfo target)
                {
                    return (null, "The file is no longer there.");
                }

                info = target;
            }

            if (!info.Exists)
            {
                return (null, "The file is no longer there.");
            }

            // An empty file is refused here, before it is opened.
            if (info.Length == 0)
            {
                return (null, "The file is empty.");
            }

            // The limit is 3 × 1,048,576 = 3,145,728 bytes of text plus 3 bytes of UTF-8
            // byte-order mark, giving 3,145,731.
            if (info.Length > MaxImportBytes)
            {
                return (null, "The file is too large to be a workflow.");
            }

            // Sharing read, write and delete lets another program keep the file open, or remove
            // it, while it is read.
            using var stream = new FileStream(info.FullName, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.ReadWrite | FileShare.Delete,
            });
            // The length is read again from the open stream and capped, because the file may have
            // grown since the check. If it shrank, ReadExactly throws EndOfStreamException, an
            // IOException caught below.
            var bytes = new byte[(int)Math.Min(stream.Length, MaxImportBytes)];
            stream.ReadExactly(bytes);

            // The library's decoding is the reading, so bytes the library
            // refuses are refused here too.
            (string text, _, bool hadInvalidUtf8) = WorkflowLibrary.Decode(bytes);
            return hadInvalidUtf8 ? (null, NotUtf8Reason) : (text, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (null, UnreadableReason);
        }
    }

    /// <summary>The file's name without its workflow or YAML extension.</summary>
    private static string StemOf(string filePath)
    {
        string fileName = Path.GetFileName(filePath);
        // The longest extension is tried first, so "a.workflow.yaml" gives "a", not "a.workflow".
        foreach (string extension in new[] { ".workflow.yaml", ".yaml", ".yml" })
        {
            // The length check keeps a file named only ".yaml" whole rather than giving an empty
            // stem.
            if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && fileName.Length > extension.Length)
            {
                return fileName.Substring(0, fileName.Length - extension.Length);
            }
        }

        return fileName;
    }

    /// <summary>The words for a file that does not open, naming its first problem's line.</summary>
    private static string CannotOpen(WorkflowParseResult parsed)
    {
        // YAML errors are reported before workflow diagnostics, since a broken YAML tree makes
        // later diagnostics less meaningful.
        YamlDiagnostic? yamlError = parsed.YamlDiagnostics.FirstOrDefault(d => d.Severity == YamlDiagnosticSeverity.Error);
        if (yamlError is not null)
        {
            return $"The file is not a workflow Zensavex can open: line {yamlError.Line}: {yamlError.Message}";
        }

        WorkflowDiagnostic? diagnostic = parsed.Diagnostics.FirstOrDefault();
        if (diagnostic is not null)
        {
            // A diagnostic with no position in the lines is reported at line 1.
            int line = diagnostic.PositionIn(parsed.Read.Lines)?.Line ?? 1;
            return $"The file is not a workflow Zensavex can open: line {line}: {diagnostic.Message}";
        }

        return "The file is not a workflow Zensavex can open.";
    }

    /// <summary>A refused creation.</summary>
    private static WorkflowCreationResult Refusal(string reason)
    {
        return WorkflowCreationResult.Refused(reason);
    }

    /// <summary>A refused creation, as a finished task.</summary>
    private static Task<WorkflowCreationResult> Refused(string reason)
    {
        return Task.FromResult(WorkflowCreationResult.Refused(reason));
    }
}
