/*
 * Keeps a folder of workflow YAML files and read-only folders of template workflows, and answers
 * listing, reading, hashing and saving requests over them. Every read goes through ProbePath,
 * which follows a link to its final file, then opens the file for shared reading, caps its size
 * with MaxBytes, decodes it strictly as UTF-8 with a lenient fallback, and stamps it with length,
 * write time and a lowercase SHA-256 hex hash. Saves run one at a time behind a semaphore; each
 * writes a temporary file beside the target and moves it into place. CreateAsync refuses a name
 * already taken, while ReplaceAsync overwrites only when the caller's expected hash still matches
 * the file on disk. Listings parse each file to report its state, display name, triggers and first
 * error.
 */
using System.Security.Cryptography;
using System.Text;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Domain;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// The workflow library on disk: the <c>*.workflow.yaml</c> files of <see cref="IAutomationPaths.WorkflowsRoot"/>,
/// and the template sources cloned under the automation folder's <c>template-sources</c>.
/// </summary>
/// <remarks>
/// Files are written whole to a temporary file beside the target and then moved into place, so a reader
/// never sees half a workflow. A link is read through but never written.
/// </remarks>
public sealed class WorkflowLibrary : IWorkflowLibrary
{
    /// <summary>The extension every workflow file carries; the rest of its name is its id.</summary>
    public const string Extension = ".workflow.yaml";

    /// <summary>The largest file read as text: a mebibyte of three-byte characters and a byte-order mark.</summary>
    internal const long MaxBytes = 3L * YamlEventReader.MaxLength + 3;

    /// <summary>Where the JSON Schema the files point at (<c>./.schema/workflow-1.schema.json</c>) is kept.</summary>
    private const string SchemaFile = ".schema/workflow-1.schema.json";

    /// <summary>
    /// Throws DecoderFallbackException on the first byte that is not UTF-8, which lets Decode
    /// notice bad input; for encoding it also writes no byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Replaces each bad byte sequence with U+FFFD instead of throwing; Decode uses it only after
    /// the strict decode has failed.
    /// </summary>
    private static readonly UTF8Encoding LenientUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

    /// <summary>Serializes this process's writes, so two saves of one file never interleave their checks.</summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public WorkflowLibrary(IAutomationPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        WorkflowsFolder = paths.WorkflowsRoot;
        // The automation root sits directly under the data root, so the data root's layout names the
        // template sources folder.
        TemplateSourcesFolder = DataRootLayout.AutomationTemplateSources(Path.GetDirectoryName(paths.Root) ?? paths.Root);
    }

    public string WorkflowsFolder { get; }

    public string TemplateSourcesFolder { get; }

    /// <summary>
    /// Decodes a workflow file's bytes as UTF-8: a leading byte-order mark is dropped, and bytes that are
    /// not UTF-8 are replaced and reported.
    /// </summary>
    public static (string Text, bool HadBom, bool HadInvalidUtf8) Decode(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ReadOnlySpan<byte> span = bytes;
        // The UTF-8 preamble is the three bytes EF BB BF, which is why the slice below skips
        // exactly three.
        bool hadBom = span.StartsWith(Encoding.UTF8.Preamble);
        if (hadBom)
        {
            span = span[3..];
        }

        try
        {
            // The strict pass either decodes everything or throws, so the lenient pass below
            // decodes the same span from the start and sets the third flag to true.
            return (StrictUtf8.GetString(span), hadBom, false);
        }
        catch (DecoderFallbackException)
        {
            return (LenientUtf8.GetString(span), hadBom, true);
        }
    }

    public void EnsureFolder()
    {
        // Does nothing when the folder already exists; CreateAsync calls this before each new file
        // so the folder is never missing at the move.
        Directory.CreateDirectory(WorkflowsFolder);

        // The schema the files point at is Zensavex's own; it is rewritten whenever it differs.
        string schemaPath = Path.Combine(WorkflowsFolder, SchemaFile);
        // Generated on every call and compared by ordinal text, so a schema this build generates
        // differently replaces the file on disk.
        string schema = WorkflowJsonSchema.Generate();
        try
        {
            if (!File.Exists(schemaPath) || !string.Equals(File.ReadAllText(schemaPath), schema, StringComparison.Ordinal))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(schemaPath)!);
                File.WriteAllText(schemaPath, schema, StrictUtf8);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The schema only helps an outside editor; the library works without it.
        }
    }

    /// <summary>
    /// Only CheckName guards the id here, not WorkflowSlug rules, so a listed file with a bad slug
    /// still has a path for reading.
    /// </summary>
    public string GetPath(string id)
    {
        CheckName(id, nameof(id));
        return Path.Combine(WorkflowsFolder, id + Extension);
    }

    public string SuggestId(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        string slug = WorkflowSlug.FromName(name);
        string candidate = slug;
        // Tries the bare slug, then numbers 2, 3 and so on until nothing stands at the path. The
        // name is not reserved, so CreateAsync checks again under the write gate and reports
        // Exists if someone took it meanwhile.
        for (int number = 2; Exists(GetPath(candidate)); number++)
        {
            candidate = WorkflowSlug.Numbered(slug, number);
        }

        return candidate;
    }

    public Task<IReadOnlyList<WorkflowListEntry>> ListAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<WorkflowListEntry>>(() =>
        {
            var entries = new List<WorkflowListEntry>();
            foreach (string path in WorkflowFiles(WorkflowsFolder))
            {
                cancellationToken.ThrowIfCancellationRequested();
                entries.Add(Entry(path));
            }

            return entries;
        }, cancellationToken);

    public WorkflowFileProbe? Probe(string id) => ProbePath(GetPath(id));

    public async Task<string?> HashAsync(string id, CancellationToken cancellationToken = default)
    {
        string path = GetPath(id);
        // A missing file, or a link without an existing file at its end, gives null; the hash
        // covers the whole file whatever its size, streamed from disk.
        if (ProbePath(path) is null)
        {
            return null;
        }

        try
        {
            await using var stream = OpenRead(path);
            return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    public Task<WorkflowFileContent?> ReadAsync(string id, CancellationToken cancellationToken = default) =>
        ReadPathAsync(GetPath(id), cancellationToken);

    public async Task<WorkflowWriteResult> CreateAsync(string id, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A bad id is refused before the gate is taken and before anything touches the disk.
        if (!WorkflowSlug.IsValidId(id))
        {
            return new WorkflowWriteResult(WorkflowWriteOutcome.BadId);
        }

        string path = GetPath(id);
        await _writeGate.WaitAsync();
        try
        {
            // Exists also counts a dangling link or a folder, so a create never writes through a
            // link or onto a folder.
            if (Exists(path))
            {
                return new WorkflowWriteResult(WorkflowWriteOutcome.Exists);
            }

            EnsureFolder();
            // The strict encoder writes no byte-order mark, so the stamp's length and hash
            // describe exactly the bytes that land on disk.
            byte[] bytes = StrictUtf8.GetBytes(text);
            string temp = WriteTemp(path, bytes);
            try
            {
                // Without overwrite the move refuses a name another writer took meanwhile.
                File.Move(temp, path, overwrite: false);
            }
            catch (IOException) when (Exists(path))
            {
                // The temporary copy is removed only when the refusal came from the name now being
                // taken; any other I/O failure reaches the outer catch and reports Failed.
                TryDelete(temp);
                return new WorkflowWriteResult(WorkflowWriteOutcome.Exists);
            }

            // The stamp's length and hash come from the bytes in memory; only the write time is
            // read back from the moved file.
            return new WorkflowWriteResult(WorkflowWriteOutcome.Written, StampOf(path, bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new WorkflowWriteResult(WorkflowWriteOutcome.Failed);
        }
        finally
        {
            // Released in finally so every return, including the early ones inside the try, frees
            // the gate for the next save.
            _writeGate.Release();
        }
    }

    public async Task<WorkflowWriteResult> ReplaceAsync(string id, string text, string expectedHash)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(expectedHash);
        if (!WorkflowSlug.IsValidId(id))
        {
            return new WorkflowWriteResult(WorkflowWriteOutcome.BadId);
        }

        string path = GetPath(id);
        await _writeGate.WaitAsync();
        try
        {
            WorkflowFileProbe? probe = ProbePath(path);
            if (probe is null)
            {
                return new WorkflowWriteResult(WorkflowWriteOutcome.Missing);
            }

            // Links are followed for reading but never replaced, so the file they point at is not
            // rewritten through them.
            if (probe.Value.IsLink)
            {
                return new WorkflowWriteResult(WorkflowWriteOutcome.Link);
            }

            // The method takes no token, so the read inside the gate cannot be cancelled halfway.
            WorkflowFileContent? current = await ReadPathAsync(path, CancellationToken.None);
            if (current is null)
            {
                return new WorkflowWriteResult(WorkflowWriteOutcome.Missing);
            }

            // Ignores case so an upper-case hex hash from a caller matches the lower-case one
            // computed here. If the caller read hash h1 and another save since changed the file to
            // h2, this returns Conflict carrying the h2 stamp.
            if (!string.Equals(current.Stamp.Hash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                return new WorkflowWriteResult(WorkflowWriteOutcome.Conflict, current.Stamp);
            }

            // A file a newer Zensavex wrote is kept as it is: this build would drop what it does not know.
            if (!current.IsTooLarge && WorkflowDocuments.Parse(current.Text).IsNewerSchema)
            {
                return new WorkflowWriteResult(WorkflowWriteOutcome.NewerSchema);
            }

            byte[] bytes = StrictUtf8.GetBytes(text);
            string temp = WriteTemp(path, bytes);
            // The temporary file sits in the same folder as the target, and the move replaces the
            // old file with the complete new one.
            File.Move(temp, path, overwrite: true);
            return new WorkflowWriteResult(WorkflowWriteOutcome.Written, StampOf(path, bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new WorkflowWriteResult(WorkflowWriteOutcome.Failed);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public Task<IReadOnlyList<WorkflowTemplateEntry>> ListTemplatesAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<WorkflowTemplateEntry>>(() =>
        {
            var templates = new List<WorkflowTemplateEntry>();
            if (!Directory.Exists(TemplateSourcesFolder))
            {
                return templates;
            }

            // Each subfolder is one template source, taken in ordinal order; names that start with
            // a dot are skipped.
            foreach (string sourcePath in Directory.GetDirectories(TemplateSourcesFolder).Order(StringComparer.Ordinal))
            {
                string source = Path.GetFileName(sourcePath);
                if (source.StartsWith('.'))
                {
                    continue;
                }

                foreach (string path in WorkflowFiles(sourcePath))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Files that cannot be read, do not parse, or have no template section are
                    // left out silently rather than listed as errors.
                    if (ReadForListing(path) is not { } text
                        || WorkflowDocuments.Parse(text).Document is not { Graph.Template: { } template } document)
                    {
                        continue;
                    }

                    string templateId = IdOf(path);
                    var (triggerEvent, triggerCount) = Triggers(document.Graph);
                    templates.Add(new WorkflowTemplateEntry(
                        source,
                        templateId,
                        string.IsNullOrWhiteSpace(document.Graph.Name) ? templateId : document.Graph.Name,
                        template.Version,
                        template.Summary,
                        triggerEvent ?? string.Empty,
                        triggerCount));
                }
            }

            return templates;
        }, cancellationToken);

    public Task<WorkflowFileContent?> ReadTemplateAsync(string source, string templateId, CancellationToken cancellationToken = default)
    {
        // Both names are checked, so the combined path stays inside one source folder of
        // TemplateSourcesFolder.
        CheckName(source, nameof(source));
        CheckName(templateId, nameof(templateId));
        return ReadPathAsync(Path.Combine(TemplateSourcesFolder, source, templateId + Extension), cancellationToken);
    }

    /// <summary>The listing row of one workflow file.</summary>
    private static WorkflowListEntry Entry(string path)
    {
        string id = IdOf(path);
        // The file was listed but may be gone by now; deletion between enumeration and probing
        // shows up as Invalid, not as an exception.
        if (ProbePath(path) is not { } probe)
        {
            return new WorkflowListEntry(id, WorkflowListState.Invalid, id, ErrorMessage: "The file is no longer there.");
        }

        // A link is reported as such without being read or parsed.
        if (probe.IsLink)
        {
            return new WorkflowListEntry(id, WorkflowListState.Link, id);
        }

        // Checked after the link test, so a link with a bad slug reports as Link.
        if (!WorkflowSlug.IsValidId(id))
        {
            return new WorkflowListEntry(id, WorkflowListState.BadName, id);
        }

        string? text = ReadForListing(path);
        if (text is null)
        {
            return new WorkflowListEntry(id, WorkflowListState.Invalid, id, ErrorCount: 1, ErrorMessage: "Zensavex could not read the file.");
        }

        WorkflowParseResult parsed = WorkflowDocuments.Parse(text);
        // No document means either a file from a newer schema, which is not treated as an error,
        // or a failed parse. For a failed parse the error count adds YAML errors and workflow
        // errors, and the line and message come from the first YAML error when there is one.
        if (parsed.Document is not { } document)
        {
            if (parsed.IsNewerSchema)
            {
                return new WorkflowListEntry(id, WorkflowListState.NewerSchema, id);
            }

            YamlDiagnostic? yamlError = parsed.YamlDiagnostics.FirstOrDefault(d => d.Severity == YamlDiagnosticSeverity.Error);
            WorkflowDiagnostic? error = parsed.Diagnostics.FirstOrDefault(d => d.IsError);
            return new WorkflowListEntry(id, WorkflowListState.Invalid, id,
                ErrorCount: parsed.YamlDiagnostics.Count(d => d.Severity == YamlDiagnosticSeverity.Error) + parsed.Diagnostics.Count(d => d.IsError),
                ErrorLine: yamlError?.Line ?? error?.PositionIn(parsed.Read.Lines)?.Line,
                ErrorMessage: yamlError?.Message ?? error?.Message);
        }

        var (triggerEvent, triggerCount) = Triggers(document.Graph);
        WorkflowDiagnostic? first = document.Diagnostics.FirstOrDefault(d => d.IsError);
        // The display name falls back to the id when the graph's name is blank; the error line is
        // that of the first error diagnostic.
        return new WorkflowListEntry(
            id,
            WorkflowListState.Ok,
            string.IsNullOrWhiteSpace(document.Graph.Name) ? id : document.Graph.Name,
            triggerEvent,
            triggerCount,
            document.Diagnostics.Count(d => d.IsError),
            document.Diagnostics.Count(d => d.Severity == WorkflowDiagnosticSeverity.Warning),
            first?.PositionIn(document.Lines)?.Line,
            first?.Message);
    }

    /// <summary>The first trigger's event and how many triggers the graph has.</summary>
    private static (string? Event, int Count) Triggers(WorkflowGraph graph)
    {
        // Every trigger node counts, even one without an event; the event is the first non-blank
        // one in node order. Triggers whose events are "" and "push" give ("push", 2).
        var triggers = graph.Nodes.Where(n => n.Type == WorkflowNodeType.Trigger).ToList();
        string? triggerEvent = triggers.Select(t => t.GetText("event")).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
        return (triggerEvent, triggers.Count);
    }

    /// <summary>The decoded text of a file for a listing; null when it is too large, not UTF-8 or unreadable.</summary>
    private static string? ReadForListing(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading, so an oversized file is never loaded into memory
            // for a listing.
            if (info.Length > MaxBytes)
            {
                return null;
            }

            var (text, _, hadInvalidUtf8) = Decode(File.ReadAllBytes(path));
            // Text holding replacement characters is treated as unreadable, so the listing shows
            // an error instead of parsing altered text.
            return hadInvalidUtf8 ? null : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task<WorkflowFileContent?> ReadPathAsync(string path, CancellationToken cancellationToken)
    {
        if (ProbePath(path) is not { } probe)
        {
            return null;
        }

        byte[] bytes;
        bool tooLarge;
        string hash;
        try
        {
            await using var stream = OpenRead(path);
            // Decided from the stream actually opened, not from the earlier probe, so a file that
            // grew in between is still caught.
            tooLarge = stream.Length > MaxBytes;
            if (tooLarge)
            {
                // A file too large to edit is only hashed, so a save can still tell whether it changed.
                bytes = [];
                // The empty byte array decodes to empty text, so callers get a stamp but nothing
                // to edit.
                hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
            }
            else
            {
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer, cancellationToken);
                bytes = buffer.ToArray();
                // Hashing the buffered bytes means the hash matches the exact content returned,
                // even if the file changes right after.
                hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            }
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        var (text, hadBom, hadInvalidUtf8) = Decode(bytes);
        // A small file's length is the byte count actually read; the time still comes from the
        // probe.
        long length = tooLarge ? probe.Length : bytes.Length;
        return new WorkflowFileContent(
            text,
            new WorkflowFileStamp(length, probe.LastWriteUtc, hash),
            hadBom,
            hadInvalidUtf8,
            tooLarge,
            probe.IsLink);
    }

    /// <summary>What the file system says about the file at <paramref name="path"/>, following a link.</summary>
    private static WorkflowFileProbe? ProbePath(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            // A dangling link and a link to a folder are not workflows either.
            return null;
        }

        if (info.LinkTarget is null)
        {
            return new WorkflowFileProbe(info.Length, info.LastWriteTimeUtc);
        }

        // A link is resolved to its final target; the probe then reports that target's length and
        // write time with IsLink set, and a target that is not an existing file gives null.
        if (info.ResolveLinkTarget(returnFinalTarget: true) is not FileInfo { Exists: true } target)
        {
            return null;
        }

        return new WorkflowFileProbe(target.Length, target.LastWriteTimeUtc, IsLink: true);
    }

    /// <summary>
    /// Sharing read, write and delete lets other programs and this library's own move-into-place go
    /// on while a read is open.
    /// </summary>
    private static FileStream OpenRead(string path) => new(path, new FileStreamOptions
    {
        Mode = FileMode.Open,
        Access = FileAccess.Read,
        Share = FileShare.ReadWrite | FileShare.Delete,
        Options = FileOptions.Asynchronous,
    });

    /// <summary>The workflow files directly in <paramref name="folder"/>, in ordinal name order.</summary>
    private static IEnumerable<string> WorkflowFiles(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return [];
        }

        // Drops a file named exactly the extension, which would have an empty id, and folders
        // whose names match the pattern. ToList finishes enumerating before callers start reading
        // files.
        return Directory.EnumerateFileSystemEntries(folder, "*" + Extension)
            .Where(p => Path.GetFileName(p).Length > Extension.Length && !Directory.Exists(p))
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    private static string IdOf(string path)
    {
        string name = Path.GetFileName(path);
        // Assumes the name ends with the extension, which WorkflowFiles guarantees:
        // "daily.workflow.yaml" gives "daily".
        return name[..^Extension.Length];
    }

    /// <summary>True when anything stands at the path, a dangling link included.</summary>
    private static bool Exists(string path)
    {
        var info = new FileInfo(path);
        return info.Exists || info.LinkTarget is not null || Directory.Exists(path);
    }

    private static string WriteTemp(string path, byte[] bytes)
    {
        // The name gets a leading dot, the target's name, 8 hex characters of a new GUID and
        // ".tmp", for example ".a.workflow.yaml.1f2e3d4c.tmp". It does not end with the workflow
        // extension, so listings never pick it up.
        string temp = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            // CreateNew fails instead of reusing a file that already has this random name.
            using var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(bytes);
            // The bytes are flushed to the disk before the move, so the file moved into place
            // holds the full content.
            stream.Flush(flushToDisk: true);
        }
        catch
        {
            // A partly written temporary file is removed on any failure, then the original
            // exception is rethrown to the save method.
            TryDelete(temp);
            throw;
        }

        return temp;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static WorkflowFileStamp StampOf(string path, byte[] bytes)
    {
        var info = new FileInfo(path);
        return new WorkflowFileStamp(bytes.Length, info.LastWriteTimeUtc, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>Refuses a name that is not one plain file name, so no path steps out of its folder.</summary>
    private static void CheckName(string name, string parameter)
    {
        ArgumentException.ThrowIfNullOrEmpty(name, parameter);
        // Separators and NUL are rejected explicitly because the platform's invalid-character list
        // differs by system; on Unix a backslash is a valid file name character. Names such as
        // ".." or "a/b" are refused.
        if (name is "." or ".." || name.IndexOfAny(['/', '\\', '\0']) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("That is not a workflow name.", parameter);
        }
    }
}
