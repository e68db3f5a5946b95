using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>Load → set-aside-on-unreadable with <c>RunJsonUnknownValueException</c> handled BEFORE JsonException → 8 MB cap → strict schema → else null,
/// and Save clears the busy and digest parts of the snapshot and applies the message cap (Economy 14.2a).
/// One file (<c>setup/session.json</c>) saved WHOLESALE-ALL-OR-NOTHING. Last writer wins; no merge of
/// unrelated fields.</summary>
public sealed class WorkflowSetupStore
{
    internal const string FileName = "session.json";
    /// <summary>
    /// 8 MB, that is 8 × 1024 × 1024 = 8,388,608 bytes; the read is limited to this size.
    /// </summary>
    private const long MaxFileBytes = 8L * 1024 * 1024;
    private const int MaxMessages = 200;
    private readonly string _path;
    private readonly IFolderFileSystem _fileSystem;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Once set by Load, this stays true for the life of the store, and Save and Clear then skip
    /// the file so a newer version's conversation is left intact.
    /// </summary>
    private bool _newerOnDisk;

    /// <summary>Binds the store to the automation paths; creates nothing until the first save.</summary>
    public WorkflowSetupStore(IAutomationPaths paths, IFolderFileSystem fileSystem, ILogger<WorkflowSetupStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.SetupRoot, FileName);
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logger = (ILogger?)logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>The stored conversation, or null when there is none, when it is unreadable (set aside), or when it is from a
    /// newer Zensavex (left for that Zensavex, which a later save also never overwrites).</summary>
    public SetupSessionState? Load()
    {
        // Load, Save and Clear share this gate, so the newer-on-disk flag and the file are never
        // changed by two callers at once.
        lock (_gate)
        {
            byte[]? bytes;
            try
            {
                bytes = RunFiles.ReadAllBytes(_path, MaxFileBytes);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Read failures return null without setting the file aside, since the bytes were
                // never examined and may still be valid.
                _logger.LogWarning("The setup session could not be read ({Kind})", exception.GetType().Name);
                return null;
            }

            // A null here is taken as no stored conversation, which is not the same as unreadable;
            // nothing is moved.
            if (bytes is null)
            {
                return null;
            }

            try
            {
                SetupSessionState? state = System.Text.Json.JsonSerializer.Deserialize<SetupSessionState?>(bytes, Dto.Automation.Runs.RunJson.File);

                // A higher schema marks the file as from a newer version: it is left in place and
                // guarded against later writes, not set aside.
                if (state is not null && state.Schema > SetupSessionState.CurrentSchema)
                {
                    _newerOnDisk = true;
                    return null;
                }

                // A null document or a schema below CurrentSchema (zero or negative included)
                // counts as unreadable and is set aside.
                return state is not null && state.Schema == SetupSessionState.CurrentSchema ? state : SetAside();
            }
            catch (Dto.Automation.Runs.RunJsonUnknownValueException)
            {
                // The NewerVersion rule, MANDATORY here: a STORED phase from a newer Zensavex throws on read, and without this
                // catch the save below would overwrite the newer Zensavex's conversation with this one's reading of it.
                _newerOnDisk = true;
                return null;
            }
            catch (System.Text.Json.JsonException)
            {
                // Malformed JSON is moved aside, so the next Save starts a fresh file instead of
                // failing on the same bytes again.
                return SetAside();
            }
        }
    }

    /// <summary>Store FORM: Schema clamped to <c>CurrentSchema</c>; Snapshot with
    /// <c>DigestText</c>/<c>IsBusy</c>/<c>BusyText</c> cleared; <c>Messages</c> capped at 200 (keep the
    /// most recent). The Economy 15.1 Desktop UI consequence: "working…" and the Jira explanation are not restored
    /// after a restart. The caller's state keeps them.</summary>
    public void Save(SetupSessionState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        SetupSnapshot source = state.Snapshot;
        // The reduced copy is built before taking the lock, and the caller's state is left
        // unchanged.
        SetupSessionState toStore = state with
        {
            Schema = SetupSessionState.CurrentSchema,
            Snapshot = source with
            {
                DigestText = null,
                IsBusy = false,
                BusyText = null,
                Messages = source.Messages.Length > MaxMessages ? source.Messages[^MaxMessages..] : source.Messages,
            },
        };

        lock (_gate)
        {
            if (_newerOnDisk)
            {
                return;
            }

            try
            {
                // Created on first save only, because the constructor creates nothing.
                RunFiles.CreatePrivateDirectory(Path.GetDirectoryName(_path)!);
                DurableFile.Write(_path, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(toStore, Dto.Automation.Runs.RunJson.File), durable: true, _fileSystem, DurableFilePermissions.Private);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Save failures are logged and swallowed, so a failed write loses only this save
                // and never throws to the caller.
                _logger.LogWarning("The setup session could not be saved ({Kind})", exception.GetType().Name);
            }
        }
    }

    /// <summary>Remove the stored conversation (setup is done, or a different project is to be opened).</summary>
    public void Clear()
    {
        lock (_gate)
        {
            if (_newerOnDisk)
            {
                return;
            }

            try
            {
                File.Delete(_path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning("The setup session could not be removed ({Kind})", exception.GetType().Name);
            }
        }
    }

    private SetupSessionState? SetAside()
    {
        // The suffix adds the current UTC tick count, so repeated set-asides of the same path get
        // distinct names.
        if (RunFiles.MoveAside(_path, suffix: ".corrupt-" + DateTime.UtcNow.Ticks))
        {
            _logger.LogWarning("The setup session file was unreadable and has been set aside");
        }

        return null;
    }
}
