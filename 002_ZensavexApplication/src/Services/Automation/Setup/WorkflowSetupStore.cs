using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Setup;

/// Keeps an unfinished setup session across restarts, so a person can
/// shut Zensavex down and carry on with everything already confirmed
/// intact when it comes back.
///
/// Kept in its own file, so finishing, or starting over, actually
/// deletes it, and a corrupt write costs one conversation only.
public sealed class WorkflowSetupStore
{
    internal const string FileName = "session.json";
    /// <summary>
    /// 8 MiB, that is 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    private const long MaxFileBytes = 8L * 1024 * 1024;
    private const int MaxMessages = 200;
    private readonly string _path;
    private readonly IFolderFileSystem _fileSystem;
    private readonly ILogger _logger;
    /// <summary>
    /// Set once a file from a newer build is seen; while it is set, Save and Clear leave the file
    /// as it is.
    /// </summary>
    private bool _newerOnDisk;
    /// <summary>
    /// Load, Save and Clear all take this lock so a read and a write of the same file never
    /// interleave.
    /// </summary>
    private readonly object _gate = new();

    public WorkflowSetupStore(
        IAutomationPaths paths,
        IFolderFileSystem fileSystem,
        ILogger<WorkflowSetupStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.SetupRoot, FileName);
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logger = logger ?? (ILogger)NullLogger.Instance;
    }

    public SetupSessionState? Load()
    {
        lock (_gate)
        {
            byte[]? bytes;
            try
            {
                // Bounded: the document's bytes are free text the person typed.
                bytes = RunFiles.ReadAllBytes(_path, MaxFileBytes);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _logger.LogWarning("The setup session could not be read ({Kind})", ex.GetType().Name);
                return null;
            }

            // A null result means there was no file, which reads as no session.
            if (bytes is null)
            {
                return null;
            }

            try
            {
                var state = JsonSerializer.Deserialize<SetupSessionState>(bytes, RunJson.File);
                // Checked before the range test below, so a newer file is left in place rather
                // than moved aside.
                if (state is not null && state.Schema > SetupSessionState.CurrentSchema)
                {
                    // A newer build wrote this, and its fields mean
                    // something this build cannot see. Save and Clear
                    // then leave the file alone.
                    _newerOnDisk = true;
                    return null;
                }

                // Schema 1 and the current one are read as they are;
                // anything else is set aside.
                return state is { Schema: >= 1 and <= SetupSessionState.CurrentSchema }
                    ? state
                    : SetAside();
            }
            catch (RunJsonUnknownValueException)
            {
                // Parsed, but a value has no match in this build: the
                // file was written by a newer one.
                _newerOnDisk = true;
                return null;
            }
            catch (JsonException)
            {
                // Malformed JSON is moved aside and the caller starts fresh.
                return SetAside();
            }
            catch (ArgumentException)
            {
                // A value the constructors refuse.
                return SetAside();
            }
        }
    }

    public void Save(SetupSessionState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // What the snapshot carried before anything here touches it.
        var held = state.Snapshot;

        // Fixed before anything is read back from disk, so Load's
        // rules branch on exactly this shape.
        state = state with { Schema = SetupSessionState.CurrentSchema };

        // The digest, progress and busy state describe the live
        // session only and are not carried across a restart.
        var snapshot = held with
        {
            DigestText = null,
            DigestFacts = null,
            DigestSentTo = [],
            DigestLineId = null,
            Progress = null,
            IsBusy = false,
            BusyText = null
        };
        // Both stamps are made on copies; the caller's state object is left unchanged.
        state = state with { Snapshot = snapshot };

        // Keep the tail: the person mostly needs to see what was last
        // said, and an unbounded log is the file growing without
        // limit.
        if (state.Snapshot.Messages.Length > MaxMessages)
        {
            // Drops the oldest messages; with 250 stored, skip is 50 and the last 200 are kept.
            var skip = state.Snapshot.Messages.Length - MaxMessages;

            state = state with
            {
                Snapshot = state.Snapshot with
                {
                    Messages = state.Snapshot.Messages.Slice(
                        skip,
                        state.Snapshot.Messages.Length - skip)
                }
            };
        }

        lock (_gate)
        {
            // Checked under the lock, so a Load that finds a newer file affects any Save that
            // follows.
            if (_newerOnDisk)
            {
                // The file holds a later version of the person's
                // setup session than this build can read, so writing
                // it here would settle for less of it forever, and
                // clearing it would lose it outright.
                return;
            }

            try
            {
                // Created on every save, so a removed setup folder is recreated before the write.
                RunFiles.CreatePrivateDirectory(Path.GetDirectoryName(_path)!);

                // Private: this is the person's free text and their
                // chosen repositories.
                DurableFile.Write(
                    _path,
                    JsonSerializer.SerializeToUtf8Bytes(state, RunJson.File),
                    overwrite: true,
                    _fileSystem,
                    DurableFilePermissions.Private);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException)
            {
                // A failed save is logged, not thrown, so the live session carries on unaffected.
                _logger.LogWarning("The setup session could not be saved ({Kind})", ex.GetType().Name);
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // A newer build's file is never deleted by this one.
            if (_newerOnDisk)
            {
                return;
            }

            try
            {
                // Deleted rather than written empty: absence reads as
                // "nothing there".
                File.Delete(_path);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning("The setup session could not be removed ({Kind})", ex.GetType().Name);
            }
        }
    }

    private SetupSessionState? SetAside()
    {
        // Moved under a new name rather than deleted, so the file can
        // still be recovered.
        if (RunFiles.MoveAside(_path, ".corrupt-" + DateTime.UtcNow.Ticks))
        {
            _logger.LogWarning("The setup session file was unreadable and has been set aside");
        }

        // Always null, so callers treat an unreadable file the same as no file.
        return null;
    }
}
