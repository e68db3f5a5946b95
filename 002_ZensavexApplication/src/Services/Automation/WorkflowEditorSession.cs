using System.Runtime.CompilerServices;
using System.Threading;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// One open workflow and everything you can do to it without showing anything. This class is
/// what the editor is about: how the file is shown while you edit (Flow or the YAML text),
/// Undo, what counts as unsaved, the save operations, what reading the file back means,
/// and what the editor does once a new version arrives.
/// </summary>
/// <remarks>
/// It knows what a workflow is, how a document becomes YAML and back, Undo, and that the two
/// modes must agree. What it does not know is how any of that looks: no classes, colours, menu
/// commands or notices. Every answer leaves as a DTO and every refusal as plain words.
/// </remarks>
public sealed class WorkflowEditorSession
{
    /// <summary>Every undo point we keep in memory.</summary>
    public const int UndoLimit = 200;

    private const string ReadOnlyRefusal = "This workflow is read only.";
    private const string PendingYamlRefusal =
        "Finish the YAML first: the text has changes that are not applied yet.";
    private const string NoDocumentRefusal = "Fix the YAML first: the workflow does not open yet.";
    private const string CannotShowRefusal = "Zensavex could not show this change as YAML.";
    private const string CannotWriteCopyRefusal = "Zensavex could not write this workflow. Nothing was created.";

    private static readonly Lazy<WorkflowTextError> TooLargeError = new(() =>
    {
        // The reader's own diagnostic for a text one character longer than a mebibyte (1_048_576 +
        // 1) is the error shown for a file too large to parse, so its wording and position match
        // the reader's. This relies on the reader giving at least one diagnostic for that text.
        // Lazy builds the large string only once, on first use.
        var diagnostic = YamlEventReader.Read(new string(' ', 1_048_577))
            .Diagnostics[0];
        return new WorkflowTextError(diagnostic.Line, diagnostic.Column, diagnostic.Message);
    });

    /// <summary>Shown while the file cannot be read: nothing is wrongly marked edited.</summary>
    private static readonly WorkflowDocument Placeholder =
        WorkflowDocuments.FromTree(new YamlDocument(YamlMapping.Empty));

    private readonly IWorkflowLibrary _library;
    private readonly Func<WorkflowDocument, string> _render;

    // What is on disk, the last look we had at the file, our buffer and the undo stacks are the
    // pieces of state the behaviour below is about.

    /// <summary>What is on the disk right now, as far as the editor knows: for writing and deciding.</summary>
    private SavedVersion? _saved;
    private WorkflowFileStamp? _lastSeen;
    /// <summary>A hash we have read once but not confirmed yet by a second reading.</summary>
    private string? _unconfirmedHash;
    /// <summary>The disk version the banner is about.</summary>
    private string? _bannerHash;
    /// <summary>One tick for every kind of event; every answer from disk checks it.</summary>
    private int _epoch;
    /// <summary>A write or reload is under way: save and reload refuse to start, checks are skipped.</summary>
    private bool _writing;
    /// <summary>A disk check is reading the file; only one runs at a time.</summary>
    private bool _checking;

    private bool _yamlActive;
    /// <summary>
    /// The last text parsed and its result. ParseBuffer reuses it only while the box still holds
    /// exactly that text.
    /// </summary>
    private (string Text, WorkflowParseResult Result)? _parsed;
    private WorkflowTextError? _textError;
    /// <summary>YAML we have set aside because our edits were changed to go along with it.</summary>
    private (string Text, WorkflowDocument Document)? _remembered;

    /// <summary>
    /// The burst key of the newest undo point. Any step other than a same-key edit sets it to null,
    /// which ends the burst.
    /// </summary>
    private string? _coalesceKey;
    private readonly List<WorkflowDocument> _undo = [];
    private readonly List<WorkflowDocument> _redo = [];

    /// <summary>How each workflow shows as YAML. A document is never edited in place, so this never goes stale.</summary>
    private readonly ConditionalWeakTable<WorkflowDocument, RenderedText> _rendered = [];

    /// <summary>
    /// _buffer is the box as typed; _bufferBase is the text it started from. HasPendingYaml is true
    /// while they differ in YAML mode.
    /// </summary>
    private string _buffer = string.Empty;
    private string _bufferBase = string.Empty;

    private WorkflowEditorSession(
        IWorkflowLibrary library, string id, WorkflowFileContent content, Func<WorkflowDocument, string> render)
    {
        _library = library;
        _render = render;
        Id = id;
        Current = Placeholder;
        // Current is set to the placeholder before Adopt, because Adopt's PushUndo and TextFor
        // paths compare against Current and _saved.
        Adopt(content, showText: false, Parse(content));
    }

    /// <summary>Opens a workflow that shows as YAML the standard way.</summary>
    public static Task<WorkflowEditorOpenResult> OpenAsync(
        IWorkflowLibrary library, string id, CancellationToken cancellationToken = default) =>
        OpenAsync(library, id, WorkflowDocuments.Render, cancellationToken);

    internal static async Task<WorkflowEditorOpenResult> OpenAsync(
        IWorkflowLibrary library, string id, Func<WorkflowDocument, string> render,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(render);

        WorkflowFileContent? content;
        try
        {
            // An IOException means the file is there but could not be read; null means there is no
            // such workflow.
            content = await library.ReadAsync(id, cancellationToken);
        }
        catch (IOException)
        {
            return new WorkflowEditorOpenResult(WorkflowOpenOutcome.Unreadable, null);
        }

        if (content is null)
        {
            return new WorkflowEditorOpenResult(WorkflowOpenOutcome.NotFound, null);
        }

        return new WorkflowEditorOpenResult(WorkflowOpenOutcome.Opened, new WorkflowEditorSession(library, id, content, render));
    }

    public string Id { get; }

    /// <summary>The current version; committed edits only: pending YAML text is not it.</summary>
    public WorkflowDocument Current { get; private set; }

    public bool HasDocument => !ReferenceEquals(Current, Placeholder);

    /// <summary>The last version that agrees with the file.</summary>
    public WorkflowDocument? SavedDocument => _saved?.Document;

    public string? SavedHash => _saved?.Stamp.Hash;

    /// <summary>Set by Keep mine: that disk version is not asked about or offered again.</summary>
    public string? DismissedDiskHash { get; private set; }

    public WorkflowReadOnlyReason ReadOnlyReason { get; private set; }

    public bool IsReadOnly => ReadOnlyReason != WorkflowReadOnlyReason.None;

    public WorkflowDiskBanner Banner { get; private set; }

    /// <summary>The hash of the version the banner is about, or null.</summary>
    public string? BannerDiskHash =>
        Banner is WorkflowDiskBanner.ChangedOnDisk or WorkflowDiskBanner.ChangedOnDiskInvalid
            ? _bannerHash
            : null;

    /// <summary>Where the version the banner is about does not read, or null once it reads.</summary>
    public WorkflowTextError? DiskTextError { get; private set; }

    /// <summary>A workflow with the same content whose id looks like a broken Save As copy.</summary>
    public string? LookAlikeId { get; private set; }

    public bool IsBusy => _writing;

    public bool IsYamlActive => _yamlActive;

    /// <summary>The text in the YAML box, or null while Flow is showing.</summary>
    public string? YamlText => _yamlActive ? _buffer : null;

    /// <summary>The text in front of you: the box while YAML shows, the document otherwise.</summary>
    /// <remarks>
    /// This is what Save holds and what Copy and Duplicate copy, exactly as you see it. The last
    /// text we read back from disk while the editor has no document is why a workflow that does
    /// not open can still be saved over and copied.
    /// </remarks>
    public string? EditedText =>
        _yamlActive ? _buffer : TextFor(Current);

    public bool HasPendingYaml => _yamlActive && !string.Equals(_buffer, _bufferBase, StringComparison.Ordinal);

    /// <summary>
    /// A too-large file is never parsed, so its error comes from TooLargeError instead of
    /// _textError.
    /// </summary>
    public WorkflowTextError? TextError => _yamlActive
        ? ReadOnlyReason == WorkflowReadOnlyReason.TooLarge ? TooLargeError.Value : _textError
        : null;

    /// <summary>True when the YAML box has a text that is not what you started from.</summary>
    public bool CanRevertYaml => HasPendingYaml && !IsReadOnly && HasDocument;

    public bool CanUndo => _undo.Count > 0 && CanEdit;

    public bool CanRedo => _redo.Count > 0 && CanEdit;

    /// <summary>False in YAML mode while the text holds changes that are not applied yet.</summary>
    public bool CanEdit => !IsReadOnly && !HasPendingYaml && HasDocument;

    /// <summary>True when Save would write: pending YAML, old disk banners and a changed document count.</summary>
    public bool IsDirty => DismissedDiskHash is not null || HasPendingYaml || IsDocumentChanged();

    /// <summary>
    /// Applies one edit to the current version. The old version goes onto undo unless this edit
    /// and the newest undo point belong to one burst. Applied only once the YAML shows the new
    /// workflow too, so the two modes never say different things.
    /// </summary>
    public WorkflowEditResult Apply(Func<WorkflowDocument, WorkflowEditResult> edit, string? coalesceKey = null, bool sameBurst = false)
    {
        ArgumentNullException.ThrowIfNull(edit);

        if (IsReadOnly)
        {
            return new WorkflowEditResult(Current, ReadOnlyRefusal);
        }
        if (HasPendingYaml)
        {
            return new WorkflowEditResult(Current, PendingYamlRefusal);
        }
        if (!HasDocument)
        {
            return new WorkflowEditResult(Current, NoDocumentRefusal);
        }

        var result = edit(Current);
        // A refused edit, or one that returns the same instance, changes nothing: no undo point
        // and the redo stack stays.
        if (result.IsRefused || ReferenceEquals(result.Document, Current))
        {
            return result;
        }

        string? newText = null;
        // In YAML mode the edit is refused when its result has no YAML form, so the box and Flow
        // never disagree.
        if (_yamlActive && (newText = TextFor(result.Document)) is null)
        {
            return new WorkflowEditResult(Current, CannotShowRefusal);
        }

        // The old version is pushed unless the caller marks this edit as the same burst, gives the
        // same non-null key as the previous edit, and an undo point exists. Example: three
        // keystrokes with key "name" and sameBurst true leave one undo point.
        if (!(coalesceKey is not null && sameBurst && _undo.Count > 0 && string.Equals(coalesceKey, _coalesceKey, StringComparison.Ordinal)))
        {
            PushUndo(Current);
        }
        _redo.Clear();
        Current = result.Document;
        _coalesceKey = coalesceKey;

        if (newText is not null)
        {
            SetBuffer(newText);
        }
        return result;
    }

    public bool Undo() => Step(_undo, _redo);

    public bool Redo() => Step(_redo, _undo);

    private bool Step(List<WorkflowDocument> from, List<WorkflowDocument> to)
    {
        if (from.Count == 0 || !CanEdit)
        {
            return false;
        }

        var step = from[^1];
        string? newText = null;
        // Checked before the stacks move, so a step without a YAML form leaves both stacks
        // untouched.
        if (_yamlActive && (newText = TextFor(step)) is null)
        {
            return false;
        }

        from.RemoveAt(from.Count - 1);
        to.Add(Current);
        Current = step;
        // An undo or redo ends any burst, so the next edit always gets its own undo point.
        _coalesceKey = null;
        if (newText is not null)
        {
            SetBuffer(newText);
        }
        return true;
    }

    /// <summary>Shows the YAML box with the current document; null when the document does not show as YAML.</summary>
    public string? EnterYaml()
    {
        if (_yamlActive)
        {
            return _buffer;
        }
        if (TextFor(Current) is not { } text)
        {
            return null;
        }
        _yamlActive = true;
        // SetBuffer makes this text the base, so entering YAML never counts as a pending change.
        SetBuffer(text);
        return text;
    }

    /// <summary>Replaces the text in the YAML box; false while Flow shows or the workflow is read only.</summary>
    public bool SetYamlText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (!_yamlActive || IsReadOnly)
        {
            return false;
        }
        // Only the buffer changes: the base stays, so a differing text becomes pending and blocks
        // edits, undo and Save's NoChange shortcut.
        _buffer = text;
        return true;
    }

    /// <summary>Reads the YAML box as it is now, or null while Flow shows or the file is too large.</summary>
    public WorkflowParseResult? ParsePending()
    {
        if (!_yamlActive || ReadOnlyReason == WorkflowReadOnlyReason.TooLarge)
        {
            return null;
        }
        return ParseBuffer();
    }

    /// <summary>Goes back to Flow. Pending text is applied first; false when it does not read.</summary>
    public bool LeaveYaml()
    {
        if (!_yamlActive)
        {
            return true;
        }

        if (HasPendingYaml)
        {
            // Pending text that does not parse keeps YAML open; the caller can show TextError.
            if (ParseBuffer().Document is not { } document)
            {
                return false;
            }
            Commit(document);
        }
        else
        {
            if (!HasDocument)
            {
                return false;
            }
            // Unchanged text is remembered with the current document, so going back to YAML shows
            // the same text and not a fresh render.
            _remembered = (_buffer, Current);
        }
        _yamlActive = false;
        return true;
    }

    /// <summary>Puts the YAML box back to the current document and returns the text it held, or null.</summary>
    public string? RevertYaml()
    {
        if (!CanRevertYaml)
        {
            return null;
        }

        // _saved is set in the constructor and after it is never null. The file's own text is used
        // for the saved document, so reverting keeps its formatting.
        var text = ReferenceEquals(Current, _saved!.Document) ? _saved.Text : TryRender(Current);
        if (text is null)
        {
            return null;
        }

        var discarded = _buffer;
        SetBuffer(text);
        // The remembered text belonged to the discarded typing, so it no longer stands for
        // Current.
        if (_remembered is { } remembered && ReferenceEquals(remembered.Document, Current))
        {
            _remembered = null;
        }
        return discarded;
    }

    /// <summary>
    /// Puts back YAML you set aside once its document is still current: nothing you did to
    /// Flow meanwhile is lost. Read only, or when the YAML box cannot open, it does nothing.
    /// </summary>
    public bool RestoreDiscarded(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // EnterYaml runs only when Flow shows; its null result means the current document has no
        // YAML form.
        if (IsReadOnly || (!_yamlActive && EnterYaml() is null))
        {
            return false;
        }
        _buffer = text;
        // Parsed at once so TextError reflects the restored text.
        ParseBuffer();
        return true;
    }

    /// <summary>Writes <see cref="EditedText"/> to the workflow's own file: its name never changes.</summary>
    public Task<WorkflowSaveResult> SaveAsync() => WriteAsync(WriteKind.Save, overwriteHash: null);

    /// <summary>Writes over the disk version named by the banner.</summary>
    public Task<WorkflowSaveResult> OverwriteAsync(string diskHash)
    {
        ArgumentNullException.ThrowIfNull(diskHash);
        return WriteAsync(WriteKind.Overwrite, diskHash);
    }

    /// <summary>Creates a new file under the current id: after the old one goes or is not wanted.</summary>
    public Task<WorkflowSaveResult> SaveAgainAsync() => WriteAsync(WriteKind.Create, overwriteHash: null);

    /// <summary>Saves what you see as a workflow of its own under a new name: this one is untouched.</summary>
    public async Task<WorkflowCreationResult> SaveAsCopyAsync(IWorkflowLibraryService service, string name)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(name);

        // The YAML box is copied as typed, even when it does not parse; otherwise the current
        // document is rendered.
        var text = _yamlActive ? _buffer : TryRender(Current);
        if (text is null)
        {
            return WorkflowCreationResult.Refused(CannotWriteCopyRefusal);
        }

        return await service.SaveAsCopyAsync(text, name);
    }

    private async Task<WorkflowSaveResult> WriteAsync(WriteKind kind, string? overwriteHash)
    {
        if (_writing)
        {
            return new WorkflowSaveResult(WorkflowSaveOutcome.Busy, null, null);
        }
        if (IsReadOnly)
        {
            return new WorkflowSaveResult(WorkflowSaveOutcome.ReadOnly, null, null);
        }
        // Only a plain Save stops when nothing changed; Overwrite and Create always write.
        if (kind is WriteKind.Save && !IsDirty)
        {
            return new WorkflowSaveResult(WorkflowSaveOutcome.NoChange, null, null);
        }

        // What gets written is the text in front of you: the YAML box, or the document.
        if (_yamlActive && (HasPendingYaml || !HasDocument))
        {
            var parsed = ParseBuffer();
            if (parsed.Document is not { } adopted)
            {
                return new WorkflowSaveResult(WorkflowSaveOutcome.InvalidText, null, FirstError(parsed));
            }
            if (HasPendingYaml)
            {
                // Flow shows whatever Save writes, so a save moves the YAML text over too.
                Commit(adopted);
            }
        }

        var document = Current;
        var text = TryRender(document);
        if (text is null)
        {
            return new WorkflowSaveResult(WorkflowSaveOutcome.CannotWrite, null, null);
        }

        // The box is captured before the await so AdoptWritten can tell whether you typed while
        // the write ran.
        var bufferAtWrite = _buffer;
        _writing = true;
        // The epoch moves on both sides of the write, so any check that awaited across it returns
        // Skipped.
        _epoch++;

        WorkflowWriteResult write;
        try
        {
            write = kind == WriteKind.Create
                ? await _library.CreateAsync(Id, text)
                : await _library.ReplaceAsync(
                    Id, text, overwriteHash ?? DismissedDiskHash ?? SavedHash!);
        }
        catch (IOException)
        {
            write = new WorkflowWriteResult(WorkflowWriteOutcome.Failed, null);
        }
        finally
        {
            _writing = false;
            _epoch++;
        }

        switch (write.Outcome)
        {
            case WorkflowWriteOutcome.Written:
                AdoptWritten(write.Stamp!, document, text, bufferAtWrite);
                return new WorkflowSaveResult(WorkflowSaveOutcome.Saved, null, null);
            case WorkflowWriteOutcome.Conflict:
                return new WorkflowSaveResult(WorkflowSaveOutcome.Conflict, write.Stamp, null);
            case WorkflowWriteOutcome.Missing:
                // A write that finds no file puts the session into the Missing state, with its
                // look-alike search.
                await EnterMissingAsync();
                return new WorkflowSaveResult(WorkflowSaveOutcome.Missing, null, null);
            case WorkflowWriteOutcome.NewerSchema:
                ReadOnlyReason = WorkflowReadOnlyReason.NewerSchema;
                return new WorkflowSaveResult(WorkflowSaveOutcome.ReadOnly, null, null);
            case WorkflowWriteOutcome.Link:
                ReadOnlyReason = WorkflowReadOnlyReason.Link;
                return new WorkflowSaveResult(WorkflowSaveOutcome.ReadOnly, null, null);
            case WorkflowWriteOutcome.Exists:
                return new WorkflowSaveResult(WorkflowSaveOutcome.NameTaken, null, null);
            default:
                return new WorkflowSaveResult(WorkflowSaveOutcome.Failed, null, null);
        }
    }

    private void AdoptWritten(
        WorkflowFileStamp stamp, WorkflowDocument written, string text, string bufferAtWrite)
    {
        // The file is what counts now: a reading that does not agree with it at all stays on disk.
        var adopted = WorkflowDocuments.Parse(text).Document ?? written;

        _saved = new SavedVersion(stamp, adopted, text);
        // Current is replaced only if nothing changed it during the write.
        if (ReferenceEquals(Current, written))
        {
            Current = adopted;
        }
        DismissedDiskHash = null;
        _coalesceKey = null;
        AcceptDisk(stamp);

        if (_yamlActive)
        {
            // When typing happened during the write, the typed text stays and only the base moves
            // to the file text, so it shows as pending.
            if (string.Equals(_buffer, bufferAtWrite, StringComparison.Ordinal)
                && !string.Equals(_buffer, text, StringComparison.Ordinal))
            {
                // Nothing was typed while the write was under way: the box shows the file.
                SetBuffer(text);
            }
            else
            {
                _bufferBase = text;
            }
        }
    }

    /// <summary>
    /// Looks at the file, never while a check or save is already under way, so the editor
    /// never asks while its own write is running.
    /// </summary>
    public async Task<WorkflowDiskCheckOutcome> CheckDiskAsync(CancellationToken cancellationToken = default)
    {
        // _writing also covers reloads, so no check reads the file while the session itself is
        // reading or writing it.
        if (_writing || _checking)
        {
            return WorkflowDiskCheckOutcome.Skipped;
        }

        _checking = true;
        try
        {
            return await CheckAsync(cancellationToken);
        }
        finally
        {
            _checking = false;
        }
    }

    private async Task<WorkflowDiskCheckOutcome> CheckAsync(CancellationToken cancellationToken)
    {
        // Taken before the first await; Overtaken compares against it after each one.
        var epoch = _epoch;

        WorkflowFileProbe? probe;
        try
        {
            probe = _library.Probe(Id);
        }
        catch (IOException)
        {
            return WorkflowDiskCheckOutcome.Unreadable;
        }
        if (probe is not { } seen)
        {
            return await MissingAsync();
        }

        // A matching length and write time counts as a second reading of the same version, so a
        // pending hash is settled without hashing the file again.
        if (_lastSeen is { } last && last.Matches(seen))
        {
            _unconfirmedHash = null;   // twice in a row settles a pending reading
            return WorkflowDiskCheckOutcome.Unchanged;
        }

        string? hash;
        try
        {
            hash = await _library.HashAsync(Id, cancellationToken);
        }
        catch (IOException)
        {
            return WorkflowDiskCheckOutcome.Unreadable;
        }
        // The hash was awaited: a save, reload, Keep mine or missing-file event may have run
        // meanwhile, and this answer describes a disk they already dealt with.
        if (Overtaken(epoch))
        {
            return WorkflowDiskCheckOutcome.Skipped;
        }
        if (hash is null)
        {
            return await MissingAsync();
        }

        var stamp = new WorkflowFileStamp(seen.Length, seen.LastWriteUtc, hash);

        // The file is what we saved, or what we set aside: remember the change.
        if (SameHash(hash, SavedHash))
        {
            DismissedDiskHash = null;
            AcceptDisk(stamp);
            return WorkflowDiskCheckOutcome.Unchanged;
        }
        if (SameHash(hash, DismissedDiskHash))
        {
            AcceptDisk(stamp);
            return WorkflowDiskCheckOutcome.Unchanged;
        }
        if (SameHash(hash, _bannerHash))
        {
            // The banner already asks about this version: only watch it from here.
            _lastSeen = stamp;
            _unconfirmedHash = null;
            return WorkflowDiskCheckOutcome.Unchanged;
        }

        // One reading is not enough: a file that is still being written can pass through.
        // Two that agree are a change.
        if (!SameHash(hash, _unconfirmedHash))
        {
            _unconfirmedHash = hash;
            return WorkflowDiskCheckOutcome.Unstable;
        }

        // With edits that Save would write, the file is never adopted; the banner lets you choose.
        if (IsDirty)
        {
            return RaiseBanner(WorkflowDiskBanner.ChangedOnDisk, stamp, null);
        }

        // The file is not what we have, no edits to lose, and its hash is confirmed: adopt it.
        WorkflowFileContent? content;
        try
        {
            content = await _library.ReadAsync(Id, cancellationToken);
        }
        catch (IOException)
        {
            return WorkflowDiskCheckOutcome.Unreadable;
        }
        // Reading the content awaited too, so the epoch is checked again before anything is
        // adopted.
        if (Overtaken(epoch))
        {
            return WorkflowDiskCheckOutcome.Skipped;
        }
        if (content is null)
        {
            return await MissingAsync();
        }
        // The content is hashed on its own read; when that hash differs from the one just
        // confirmed, the new hash starts the two-reading count again.
        if (!SameHash(content.Stamp.Hash, hash))
        {
            // The stamp said one thing and the file holds another: not settled, so not believed.
            _unconfirmedHash = content.Stamp.Hash;
            return WorkflowDiskCheckOutcome.Unstable;
        }
        // IsDirty is asked again because edits can arrive during the awaited read.
        if (IsDirty)
        {
            // You made edits while the file was being read: the banner is the way out, not a
            // reload that would throw them away unannounced.
            return RaiseBanner(WorkflowDiskBanner.ChangedOnDisk, stamp, null);
        }

        var parsed = Parse(content);
        // A null parse means the file is too large; both cases raise the invalid banner and
        // nothing is adopted.
        if (parsed?.Document is null)
        {
            // Still not valid: there is nothing to adopt, so stay and ask instead.
            return RaiseBanner(
                WorkflowDiskBanner.ChangedOnDiskInvalid, content.Stamp, parsed is null ? TooLargeError.Value : FirstError(parsed));
        }

        // The reload is one undo step. A placeholder is never pushed, so a workflow that did not
        // open leaves nothing to undo.
        PushUndo(Current);   // so the replaced version can be put back
        _redo.Clear();
        Adopt(content, showText: false, parsed);
        return WorkflowDiskCheckOutcome.Reloaded;
    }

    /// <summary>Replaces everything with the file's content as one undo step; pending YAML goes aside first.</summary>
    public Task<WorkflowReloadResult> ReloadFromDiskAsync() => LoadFromDiskAsync(showText: false);

    /// <summary>As reload, but the YAML box opens with the file's text, so even a version that does not read can be seen and copied.</summary>
    public Task<WorkflowReloadResult> OpenDiskTextAsync() => LoadFromDiskAsync(showText: true);

    private async Task<WorkflowReloadResult> LoadFromDiskAsync(bool showText)
    {
        if (_writing)
        {
            return new WorkflowReloadResult(WorkflowReloadOutcome.Busy, null);
        }

        // So a check that started before must not read the disk we are about to read.
        _writing = true;
        _epoch++;
        WorkflowFileContent? content;
        try
        {
            content = await _library.ReadAsync(Id);
        }
        catch (IOException)
        {
            return new WorkflowReloadResult(WorkflowReloadOutcome.Unreadable, null);
        }
        finally
        {
            _writing = false;
            _epoch++;
        }

        if (content is null)
        {
            await EnterMissingAsync();
            return new WorkflowReloadResult(WorkflowReloadOutcome.Missing, null);
        }

        var parsed = Parse(content);
        // Set aside as text only what will actually be shown: a version that will not read
        // (or is a link) ends up in the YAML box, and is then what counts and is copied.
        var keptText = !content.IsLink && !content.HadInvalidUtf8 && parsed?.Document is not null
            ? SetAsidePendingText()
            : HasPendingYaml
                ? _buffer
                : IsDocumentChanged()
                    ? TextFor(Current)
                    : null;

        PushUndo(Current);
        _redo.Clear();
        Adopt(content, showText, parsed);
        return new WorkflowReloadResult(WorkflowReloadOutcome.Reloaded, keptText);
    }

    /// <summary>
    /// Sets the version the banner is about aside, and lets disk checks drop it again: you did
    /// not choose that version to lose it. False once there is no such banner.
    /// </summary>
    public bool KeepMine()
    {
        if (BannerDiskHash is not { } hash)
        {
            return false;
        }

        DismissedDiskHash = hash;
        ClearBanner();
        // Any check that awaited from before this point returns Skipped and cannot raise the same
        // banner again.
        _epoch++;   // so no answer the disk may send in our absence survives
        return true;
    }

    /// <summary>
    /// Keeps pending YAML you are scrapping: committed when it reads, as text when it does
    /// not - reload throws that work away anyway.
    /// </summary>
    private string? SetAsidePendingText()
    {
        if (!HasPendingYaml)
        {
            return null;
        }
        if (ParseBuffer().Document is { } document)
        {
            Commit(document);   // undoable, and copyable for as long as the session is open
            return null;
        }
        return _buffer;
    }

    // Vanished, invalid-and-vanished and never-there are one decision: the disk has no workflow.

    /// <summary>The file is gone or what is left is not a workflow: the editor steps aside for it.</summary>
    private async Task<WorkflowDiskCheckOutcome> MissingAsync()
    {
        await EnterMissingAsync();
        return WorkflowDiskCheckOutcome.Missing;
    }

    private async Task EnterMissingAsync()
    {
        // Already missing: the look-alike search is not run again.
        if (Banner is WorkflowDiskBanner.Missing)
        {
            return;
        }
        ClearBanner();
        Banner = WorkflowDiskBanner.Missing;
        _lastSeen = null;
        _unconfirmedHash = null;

        // The search awaits; its result is kept only when no other event came and the file is
        // still missing.
        var epoch = ++_epoch;
        var lookAlikeId = await FindLookAlikeAsync();
        if (epoch == _epoch && Banner is WorkflowDiskBanner.Missing)
        {
            LookAlikeId = lookAlikeId;   // only while still away
        }
    }

    private async Task<string?> FindLookAlikeAsync()
    {
        IReadOnlyList<WorkflowListEntry> entries;
        try
        {
            entries = await _library.ListAsync();
        }
        catch (IOException)
        {
            return null;   // the folder is not being read right now
        }
        foreach (var entry in entries)
        {
            if (entry.State is WorkflowListState.Invalid or WorkflowListState.NewerSchema
                    or WorkflowListState.Link
                || !WorkflowSlug.IsValidId(entry.Id)
                || string.Equals(entry.Id, Id, StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                // A different size is a different workflow: only the same-size ones get read
                // and hashed.
                if (_library.Probe(entry.Id) is not { } probe || probe.Length != _saved!.Stamp.Length)
                {
                    continue;
                }
                // A matching hash means the same bytes as our last save under another valid id.
                if (SameHash(await _library.HashAsync(entry.Id), SavedHash))
                {
                    return entry.Id;
                }
            }
            catch (IOException)
            {
                // one unreadable look-alike does not stop the search
            }
        }
        return null;
    }

    private WorkflowDiskCheckOutcome RaiseBanner(WorkflowDiskBanner banner, WorkflowFileStamp stamp, WorkflowTextError? error)
    {
        ClearBanner();
        Banner = banner;
        _bannerHash = stamp.Hash;
        DiskTextError = error;
        // Banner and last seen stamp move together, so the same version is not reported twice.
        _lastSeen = stamp;               // already decided; watched from here
        _unconfirmedHash = null;         // the banner takes over the question
        return banner == WorkflowDiskBanner.ChangedOnDisk
            ? WorkflowDiskCheckOutcome.ChangedOnDisk
            : WorkflowDiskCheckOutcome.ChangedOnDiskInvalid;
    }

    private void ClearBanner()
    {
        Banner = WorkflowDiskBanner.None;
        _bannerHash = null;
        DiskTextError = null;
        LookAlikeId = null;
    }

    /// <summary>Takes a disk version as the one we have seen and assume: banners no longer apply.</summary>
    private void AcceptDisk(WorkflowFileStamp stamp)
    {
        _lastSeen = stamp;
        _unconfirmedHash = null;
        ClearBanner();
    }

    /// <summary>True once a write began or a newer disk event arrived since the await was entered.</summary>
    private bool Overtaken(int epoch) => _writing || epoch != _epoch;

    // --- state changes the behaviour relies on ---

    private void Adopt(WorkflowFileContent content, bool showText, WorkflowParseResult? parse)
    {
        var document = parse?.Document;
        // The saved version keeps the file's text even when it does not read, so Save, Copy and
        // the YAML box can still use it.
        _saved = new SavedVersion(content.Stamp, document, content.Text);
        Current = document ?? Placeholder;
        // Reasons are checked in this order, so a too-large file reports TooLarge even when it is
        // also a link or has invalid text.
        ReadOnlyReason = content.IsTooLarge ? WorkflowReadOnlyReason.TooLarge
            : content.IsLink ? WorkflowReadOnlyReason.Link
            : content.HadInvalidUtf8 ? WorkflowReadOnlyReason.NotUtf8
            : parse?.IsNewerSchema == true ? WorkflowReadOnlyReason.NewerSchema
            : WorkflowReadOnlyReason.None;
        DismissedDiskHash = null;
        _remembered = null;
        _coalesceKey = null;
        AcceptDisk(content.Stamp);
        // Adopting is itself an event: checks that started before it return Skipped.
        _epoch++;

        // A file that does not read, a request to show text, or YAML already open all put the
        // file's text into the box.
        if (document is null || showText || _yamlActive)
        {
            _yamlActive = true;
            SetBuffer(content.Text);
            // The parse of the file's text is stored, so ParseBuffer does not repeat it while the
            // box is unchanged.
            if (parse is not null)
            {
                _parsed = (content.Text, parse);
                _textError = FirstError(parse);
            }
        }
    }

    private void Commit(WorkflowDocument document)
    {
        PushUndo(Current);
        _redo.Clear();
        Current = document;
        _coalesceKey = null;

        // The text you leave shows this document - but what you TYPED is still set aside, so a
        // later switch back opens it again instead of replacing it.
        _bufferBase = _buffer;
        _remembered = (_buffer, document);
    }

    private void PushUndo(WorkflowDocument document)
    {
        if (ReferenceEquals(document, Placeholder))
        {
            return;
        }
        _undo.Add(document);
        // At most UndoLimit (200) points are kept; the oldest goes first.
        if (_undo.Count > UndoLimit)
        {
            _undo.RemoveAt(0);
        }
    }

    private void SetBuffer(string text)
    {
        _buffer = text;
        _bufferBase = text;
        // A new buffer drops the cached parse and its error; they are rebuilt on the next
        // ParseBuffer.
        _parsed = null;
        _textError = null;
    }

    private WorkflowParseResult ParseBuffer()
    {
        // Ordinal comparison: any change, even in whitespace, parses again.
        if (_parsed is { } parsed && string.Equals(parsed.Text, _buffer, StringComparison.Ordinal))
        {
            return parsed.Result;
        }
        var result = WorkflowDocuments.Parse(_buffer);
        _parsed = (_buffer, result);
        _textError = FirstError(result);
        return result;
    }

    /// <summary>
    /// How a document shows as YAML: the file's own text while no edit was made, the exact text
    /// the user left, or one that renders once and is then kept per document.
    /// </summary>
    private string? TextFor(WorkflowDocument document)
    {
        // Text you typed or left comes first, then the file's own text, then a render.
        if (_remembered is { } remembered && ReferenceEquals(remembered.Document, document))
        {
            return remembered.Text;
        }
        if (ReferenceEquals(document, _saved!.Document))
        {
            return _saved.Text;
        }
        return ReferenceEquals(document, Placeholder) ? null : TryRender(document);
    }

    /// <summary>
    /// Whether what is on screen now is a different workflow than the file - decided by the
    /// text the two render to, not by which objects they are.
    /// </summary>
    private bool IsDocumentChanged()
    {
        if (ReferenceEquals(Current, _saved!.Document))
        {
            return false;
        }
        // The file did not read until now: any document on screen is a change.
        if (_saved.Document is null)
        {
            return HasDocument;   // invalid/missing until now, and something is on screen
        }
        var now = TryRender(Current);
        // The saved document is rendered only when Current renders. If either has no YAML form,
        // the document counts as changed.
        var saved = now is null ? null : TryRender(_saved.Document);
        return saved is null || !string.Equals(now, saved, StringComparison.Ordinal);
    }

    private string? TryRender(WorkflowDocument document)
    {
        // A failed render is cached as null too, so it is not tried again for the same document.
        if (_rendered.TryGetValue(document, out var cached))
        {
            return cached.Text;
        }

        string? text;
        try
        {
            text = _render(document);
        }
        catch (YamlWriteException)
        {
            // The document has a value YAML has no form for: it does not show as YAML.
            text = null;
        }
        _rendered.AddOrUpdate(document, new RenderedText(text));
        return text;
    }

    // --- shared reading helpers ---

    private static WorkflowParseResult? Parse(WorkflowFileContent content) =>
        content.IsTooLarge ? null : WorkflowDocuments.Parse(content.Text);

    /// <summary>
    /// Hashes compare without regard to case; a null on either side never matches, so a missing
    /// hash is never taken for a known one.
    /// </summary>
    private static bool SameHash(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    internal static WorkflowTextError FirstError(WorkflowParseResult parse)
    {
        ArgumentNullException.ThrowIfNull(parse);

        if (!parse.IsFatal)
        {
            return null!;
        }

        // YAML syntax errors point at their own place, a shape problem where it starts, and
        // a file with nothing to point at goes to its top line.
        var syntax = parse.YamlDiagnostics.FirstOrDefault(d => d.Severity == YamlDiagnosticSeverity.Error);
        if (syntax is not null)
        {
            return new WorkflowTextError(syntax.Line, syntax.Column, syntax.Message);
        }

        // Errors come first; when there is none, the first diagnostic of any kind is used.
        var diagnostic = parse.Diagnostics.FirstOrDefault(d => d.IsError) ?? parse.Diagnostics.FirstOrDefault();
        if (diagnostic is not null)
        {
            var position = diagnostic.PositionIn(parse.Read.Lines);
            // A diagnostic without a position points at line 1, column 1.
            return new WorkflowTextError(position?.Line ?? 1, position?.Column ?? 1, diagnostic.Message);
        }

        return new WorkflowTextError(1, 1, "The file is not a workflow.");
    }

    /// <summary>What has been saved, in both of its forms.</summary>
    private sealed record SavedVersion(WorkflowFileStamp Stamp, WorkflowDocument? Document, string Text);

    private sealed record RenderedText(string? Text);

    private enum WriteKind
    {
        Save,
        Overwrite,
        Create,
    }
}
