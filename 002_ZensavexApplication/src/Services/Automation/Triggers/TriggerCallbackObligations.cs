using Zensavex.Domain.Interfaces;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Automation.Triggers;
using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// The callback a run still owes: one JSON file per delivery.
/// </summary>
/// <remarks>
/// A run's outcome is written into the record once and never changed, so a second end of the same run leaves it as it is.
/// </remarks>
public sealed class TriggerCallbackObligations : IExternalRunLedger
{
    /// <summary>The largest obligation Zensavex will read.</summary>
    private const long MaxFileBytes = 4 * 1024 * 1024;

    private readonly string _root;
    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();

    /// <summary>Initializes the instance.</summary>
    public TriggerCallbackObligations(IAutomationPaths paths, IFolderFileSystem fileSystem, TimeProvider time, ILogger<TriggerCallbackObligations>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _root = Path.Combine(paths.Root, "callbacks");
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<TriggerCallbackObligations>.Instance;
    }

    /// <summary>The folder the obligations live in.</summary>
    public string Root => _root;

    /// <summary>Raised when the outcome of an external run is recorded.</summary>
    public event Action<TriggerCallbackObligation>? Ended;

    /// <summary>Raised after an obligation is written or deleted.</summary>
    public event Action<TriggerCallbackObligation>? Changed;

    /// <summary>Reads one obligation, or null for a delivery with none, or none Zensavex can use.</summary>
    /// <remarks>
    /// A file that does not parse, or whose identity disagrees with the delivery it is read for, is set aside and answered as absent.
    /// </remarks>
    public TriggerCallbackObligation? Read(string issuer, string accountId, string deliveryId)
    {
        // The path is built from the three arguments, and ReadFile checks the file's contents
        // against the same three, so a record copied or moved into another delivery's place is set
        // aside rather than returned.
        return ReadFile(TriggerFiles.DeliveryFile(_root, issuer, accountId, deliveryId), issuer, accountId, deliveryId);
    }

    /// <summary>Lists an account's obligations, ordered by delivery id.</summary>
    /// <remarks>
    /// Only files named as a delivery id and holding that id, account and issuer are listed; a file that cannot be used is set aside.
    /// </remarks>
    public IReadOnlyList<TriggerCallbackObligation> List(string issuer, string accountId)
    {
        string folder = TriggerFiles.AccountFolder(_root, issuer, accountId);
        string[] files;
        try
        {
            // A missing account folder means no obligations yet, so it lists as empty rather than
            // as a failure.
            files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : Array.Empty<string>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "The callback obligations could not be listed");
            return Array.Empty<TriggerCallbackObligation>();
        }

        var obligations = new List<TriggerCallbackObligation>();
        // Ordinal order of the file names gives the listing by delivery id, the same on every
        // platform and culture.
        foreach (string file in files.Order(StringComparer.Ordinal))
        {
            string delivery = Path.GetFileNameWithoutExtension(file);
            // Stray files such as those already set aside or temporary copies do not have a
            // canonical UUID as their name and are skipped without being read, so they are never
            // moved aside again.
            if (!ExternalTriggers.IsCanonicalUuid(delivery))
                continue;

            TriggerCallbackObligation? obligation = ReadFile(file, issuer, accountId, delivery);
            if (obligation is not null)
                obligations.Add(obligation);
        }
        return obligations;
    }

    /// <summary>Lists the accounts whose folder holds at least one obligation naming that account.</summary>
    public IReadOnlyList<(string Issuer, string AccountId)> ListAccounts()
    {
        // A folder that vanishes or cannot be opened mid-walk costs only that folder, not the
        // whole listing.
        string[] SafeDirectories(string folder)
        {
            try { return Directory.GetDirectories(folder); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        string[] SafeFiles(string folder)
        {
            try { return [.. Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal)]; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        var accounts = new List<(string Issuer, string AccountId)>();
        IReadOnlyList<string> issuerFolders;
        try
        {
            issuerFolders = Directory.Exists(_root) ? Directory.GetDirectories(_root) : Array.Empty<string>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "The callback obligations' accounts could not be listed");
            return Array.Empty<(string, string)>();
        }

        // Each issuer folder is walked one level down, so issuerFolder here is an account folder
        // despite its name.
        foreach (string issuerFolder in issuerFolders.SelectMany(SafeDirectories).Order(StringComparer.Ordinal))
        {
            IReadOnlyList<string> files = SafeFiles(issuerFolder);
            foreach (string file in files)
            {
                (string Issuer, string AccountId)? identity = ReadIdentity(file);
                // The account is counted only when the file's own identity maps back to this very
                // folder, so a record copied under another account does not make that account
                // appear.
                if (identity is null || !TriggerFiles.IsAccountId(identity.Value.AccountId)
                    || !string.Equals(TriggerFiles.AccountFolder(_root, identity.Value.Issuer, identity.Value.AccountId),
                        issuerFolder, StringComparison.Ordinal))
                {
                    continue;
                }

                accounts.Add(identity.Value);
                // One matching file is enough to list the account; the rest of its folder is not
                // read.
                break;
            }
        }
        return accounts;
    }

    /// <summary>Records an obligation, unless one already stands for the delivery.</summary>
    /// <returns>The obligation the delivery had after the write.</returns>
    public TriggerCallbackObligation Ensure(TriggerCallbackObligation created)
    {
        ArgumentNullException.ThrowIfNull(created);
        // Read and Write both take the same gate; Lock is reentrant, so nesting them here is
        // allowed and makes check-then-write atomic within this instance.
        using (_gate.EnterScope())
        {
            TriggerCallbackObligation? existing = Read(created.Issuer, created.AccountId, created.DeliveryId);
            if (existing is not null)
                return existing;

            Write(created);
            return created;
        }
    }

    /// <summary>Rewrites one delivery's obligation under the lock, or reports that there is none.</summary>
    /// <remarks>The read and the write happen under one lock, so a change cannot be lost to an interleaved one.</remarks>
    /// <returns>The obligation after the change, or null for a delivery with none.</returns>
    public TriggerCallbackObligation? Update(string issuer, string accountId, string deliveryId, Func<TriggerCallbackObligation, TriggerCallbackObligation?> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        using (_gate.EnterScope())
        {
            TriggerCallbackObligation? existing = Read(issuer, accountId, deliveryId);
            if (existing is null)
                return null;

            TriggerCallbackObligation? changed = change(existing);
            // A change that returns null means nothing to do, and the stored record is handed back
            // unwritten.
            if (changed is null)
                return existing;

            Write(changed);
            return changed;
        }
    }

    /// <summary>Deletes one delivery's obligation.</summary>
    public bool Delete(string issuer, string accountId, string deliveryId)
    {
        string file = TriggerFiles.DeliveryFile(_root, issuer, accountId, deliveryId);
        TriggerCallbackObligation? deleted;
        using (_gate.EnterScope())
        {
            // Reading first makes a missing or foreign file report false instead of deleting
            // something this store would not have listed.
            deleted = Read(issuer, accountId, deliveryId);
            if (deleted is null)
                return false;

            File.Delete(file);
        }
        // Raised after the gate is released, so a listener that calls back into this store does
        // not run while holding it.
        RaiseChanged(deleted);
        return true;
    }

    /// <summary>Writes one obligation Zensavex itself would write.</summary>
    public void Write(TriggerCallbackObligation obligation)
    {
        ArgumentNullException.ThrowIfNull(obligation);
        // Only runs of the two known kinds with a canonical trigger id are written, so everything
        // written is also accepted by ReadFile.
        if (!IsWellFormed(obligation) || !ExternalTriggers.IsCanonicalUuid(obligation.TriggerId))
            throw new ArgumentException("Not an obligation Zensavex writes.", nameof(obligation));

        string file = TriggerFiles.DeliveryFile(_root, obligation.Issuer, obligation.AccountId, obligation.DeliveryId);
        // Serialized before taking the gate, keeping the locked section to the directory creation
        // and the file write.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(obligation, RunJson.File);
        using (_gate.EnterScope())
        {
            TriggerFiles.CreatePrivateDirectory(_root, Path.GetDirectoryName(file)!);
            // Written with overwrite so an update replaces the record; DurableFile handles the
            // write itself, and the file is kept private to the service.
            DurableFile.Write(file, bytes, overwrite: true, _fileSystem, DurableFilePermissions.Private);
        }
        RaiseChanged(obligation);
    }

    // A listener's failure is its own; the record on disk does not know it happened.
    private void RaiseChanged(TriggerCallbackObligation obligation)
    {
        try { Changed?.Invoke(obligation); }
        catch (Exception exception) { _logger.LogWarning(exception, "A listener of the callback obligations failed"); }
    }

    /// <summary>Marks an obligation's callback as suppressed, with the reason and the moment.</summary>
    /// <remarks>One already suppressed is left alone.</remarks>
    /// <returns>False when there is no obligation for the delivery.</returns>
    public bool Suppress(string issuer, string accountId, string deliveryId, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        using (_gate.EnterScope())
        {
            TriggerCallbackObligation? obligation = Read(issuer, accountId, deliveryId);
            if (obligation is null)
                return false;

            // The first suppression's reason and time stand; a repeated call still reports true
            // because the delivery has an obligation.
            if (obligation.CallbackSuppressed is not null)
                return true;

            DateTimeOffset now = _time.GetUtcNow();
            Write(obligation with { CallbackSuppressed = reason, SuppressedAt = now, UpdatedAt = now });
            return true;
        }
    }

    /// <summary>Records how an external run ended, against the delivery it answers.</summary>
    /// <remarks>
    /// Test runs and runs without an external identity are skipped. An outcome is recorded once: an obligation that already
    /// has one is left as it is.
    /// </remarks>
    public void RecordFinished(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        RunExternal? external = run.External;
        // Without issuer, account and delivery there is no file to address, and test runs owe no
        // callback.
        if (external is null || external.Test || external.Issuer is null || external.AccountId is null || external.DeliveryId is null)
            return;

        string issuer = external.Issuer;
        string accountId = external.AccountId;
        string deliveryId = external.DeliveryId;
        // A status with no outcome is not an end; nothing is recorded for it.
        if (TriggerCallbackObligation.OutcomeOf(run.Status) is not { } outcome)
            return;

        // One final write under the gate, so a retried end never overwrites the outcome.
        TriggerCallbackObligation? finished;
        using (_gate.EnterScope())
        {
            TriggerCallbackObligation? obligation = Read(issuer, accountId, deliveryId);
            // An outcome already recorded is final, so a repeated end of the run returns here
            // without writing or raising Ended.
            if (obligation?.Outcome is not null)
                return;

            // Only the run the obligation names can finish it; an end from any other run is logged
            // and dropped.
            if (obligation is not null && !string.Equals(obligation.RunId, run.Id, StringComparison.Ordinal))
            {
                // The delivery's obligation names another run.
                _logger.LogWarning("Run {RunId} ended, but delivery {DeliveryId} is answered by run {Other}", run.Id, deliveryId, obligation.RunId);
                return;
            }

            DateTimeOffset now = _time.GetUtcNow();
            // With no obligation on disk, one is built from the run's external identity so the
            // outcome still gets recorded; a missing session id is stored as empty.
            TriggerCallbackObligation baseline = obligation ?? new TriggerCallbackObligation
            {
                Issuer = issuer,
                AccountId = accountId,
                SessionId = external.SessionId ?? "",
                TriggerId = external.TriggerId,
                DeliveryId = deliveryId,
                RequestId = external.RequestId,
                RunId = run.Id,
                Generation = external.Generation,
                WorkflowId = external.WorkflowId,
                NodeId = external.NodeId,
                CreatedAt = now,
                UpdatedAt = now
            };

            // EndedAt and EndedRevision come from the run, while UpdatedAt is this store's clock.
            finished = baseline with
            {
                Outcome = outcome,
                EndedAt = run.UpdatedAt,
                EndedRevision = run.Revision,
                UpdatedAt = now
            };
            // Write throws if the built record is not well formed, for example a trigger id that
            // is not a canonical UUID, and then Ended is not raised.
            Write(finished);
        }

        // Outside the lock. A failing listener is its own failure; the outcome on disk does not know it happened.
        try { Ended?.Invoke(finished); }
        catch (Exception exception) { _logger.LogWarning(exception, "A listener of an external run's end failed"); }
    }

    /// <summary>Whether an obligation is written for exactly what its kind says it is.</summary>
    /// <remarks>
    /// A run's obligation names a valid run id; a rejection's names no run and carries a reject reference.
    /// </remarks>
    private static bool IsWellFormed(TriggerCallbackObligation obligation) => obligation.Kind switch
    {
        TriggerObligationKind.Run => RunIds.IsValidRunId(obligation.RunId),
        TriggerObligationKind.Rejection => obligation.RunId.Length == 0 && obligation.RejectRef is not null and not { Length: 0 },
        _ => false
    };

    // A file that does not parse, or does not belong to the delivery it is read for, is set aside and read as absent.
    private TriggerCallbackObligation? ReadFile(string path, string issuer, string accountId, string deliveryId)
    {
        byte[]? bytes;
        try
        {
            // Bounded by MaxFileBytes; null means there is nothing to read and is answered as
            // absent without setting anything aside.
            bytes = RunFiles.ReadAllBytes(path, MaxFileBytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning(exception, "A callback obligation could not be read");
            return null;
        }
        if (bytes is null)
            return null;

        try
        {
            TriggerCallbackObligation? parsed = JsonSerializer.Deserialize<TriggerCallbackObligation>(bytes, RunJson.File);
            // Only schema 1 is understood; a record of any other schema is treated like a corrupt
            // one.
            if (parsed is not null
                && parsed.Schema == 1
                && string.Equals(parsed.Issuer, issuer, StringComparison.Ordinal)
                && string.Equals(parsed.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(parsed.DeliveryId, deliveryId, StringComparison.Ordinal)
                && IsWellFormed(parsed))
            {
                return parsed;
            }
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
        }

        // The tick-based suffix keeps repeated set-asides of the same path from colliding, and the
        // new name no longer ends in .json, so later listings skip it.
        string suffix = ".corrupt-" + _time.GetUtcNow().UtcTicks.ToString(CultureInfo.InvariantCulture);
        using (_gate.EnterScope())
            RunFiles.MoveAside(path, suffix);

        _logger.LogWarning("A callback obligation is not one Zensavex wrote; it was set aside");
        return null;
    }

    // The issuer and account a file names, wherever the file lies.
    internal static (string Issuer, string AccountId)? ReadIdentity(string file)
    {
        try
        {
            // The obligation schema's bound, so an oversized file is never loaded.
            byte[]? bytes = RunFiles.ReadAllBytes(file, MaxFileBytes);
            // Deserialized without the identity and kind checks ReadFile applies, since only the
            // issuer and account are wanted.
            TriggerCallbackObligation? parsed = bytes is null ? null : JsonSerializer.Deserialize<TriggerCallbackObligation>(bytes, RunJson.File);
            // A record with a blank issuer gives no identity, and its account cannot be listed.
            return parsed is not null && !string.IsNullOrWhiteSpace(parsed.Issuer) ? (parsed.Issuer, parsed.AccountId) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}
