using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// The externally bound webhook triggers, kept in <c>server/bindings.json</c>.
/// A trigger id is the addressing secret the provider holds, so this file is
/// written private.
/// </summary>
public sealed class TriggerBindingStore : IExternalRunPins
{
    public const string FileName = "bindings.json";
    /// <summary>
    /// A file whose schema differs from this value is treated as corrupt and set aside.
    /// </summary>
    private const int Schema = 1;
    /// <summary>
    /// Files over 1 MiB (1,048,576 bytes) are refused by the read and count as unreadable, not
    /// corrupt.
    /// </summary>
    private const long MaxFileBytes = 1024 * 1024;

    private readonly string _folder;
    private readonly string _path;
    private readonly IFolderFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>Taken around every read or write of the file.</summary>
    private readonly Lock _gate = new();

    public TriggerBindingStore(IAutomationPaths paths, IFolderFileSystem fileSystem, TimeProvider time, ILogger<TriggerBindingStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _folder = Path.Combine(paths.Root, "server");
        _path = Path.Combine(_folder, FileName);
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? NullLogger<TriggerBindingStore>.Instance;
    }

    /// <summary>Every binding.</summary>
    public IReadOnlyList<TriggerBinding> List()
    {
        // Every read takes the lock too, so a reader never sees a file that a writer in this store
        // is partway through replacing.
        using var _ = _gate.EnterScope();
        return ReadAll();
    }

    /// <summary>The binding for one trigger, addressed by connection, account
    /// and trigger, or <see langword="null"/>. The issuer bounds the search so
    /// the same provider-issued trigger identity at another issuer can never
    /// resolve to this one.</summary>
    public TriggerBinding? Find(string issuer, string accountId, string triggerId)
    {
        using var _ = _gate.EnterScope();
        return ReadAll().FirstOrDefault(b => Same(b, issuer, accountId, triggerId));
    }

    /// <summary>The bindings of one workflow.</summary>
    public IReadOnlyList<TriggerBinding> ForWorkflow(string workflowId)
    {
        using var _ = _gate.EnterScope();
        return [.. ReadAll().Where(b => string.Equals(b.WorkflowId, workflowId, StringComparison.Ordinal))];
    }

    /// <summary>
    /// Binds a trigger to one capture node of one workflow under one connection and one
    /// account and records the run pinning with it. Re-binding the same
    /// connection, account and trigger replaces the earlier binding.
    /// </summary>
    public TriggerBinding Bind(string issuer, string accountId, string triggerId, string workflowId, string nodeId, ExternalRunPinning? pinning = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(issuer);
        // Validates issuer and account id as path-safe segments, the same account id rule the
        // reader enforces.
        TriggerFiles.Segments(issuer, accountId);
        if (!ExternalTriggers.IsCanonicalUuid(triggerId))
            throw new ArgumentException("A trigger id is a canonical lowercase UUID.", nameof(triggerId));
        if (!WorkflowSlug.IsValidId(workflowId))
            throw new ArgumentException("Not a workflow id.", nameof(workflowId));
        if (!IsNodeId(nodeId))
            throw new ArgumentException("Not a node id.", nameof(nodeId));

        // Without a pinning the binding carries no push and no full access.
        var binding = new TriggerBinding(
            TriggerId: triggerId, Issuer: issuer, AccountId: accountId, WorkflowId: workflowId,
            NodeId: nodeId, BoundAt: _time.GetUtcNow())
        {
            Push = pinning?.Push,
            FullAccess = pinning?.FullAccess ?? false,
        };
        using var _ = _gate.EnterScope();
        var current = ReadForChange();
        // Filtering out the old binding before appending keeps at most one entry per issuer,
        // account and trigger.
        var replaced = current.Where(b => !Same(b, issuer, accountId, triggerId));
        WriteAll([.. replaced, binding]);
        return binding;
    }

    /// <summary>Removes one trigger's binding that is bound under one connection and one
    /// account. Returns whether one was bound. Another account's same-numbered
    /// trigger is left bound.</summary>
    public bool Unbind(string issuer, string accountId, string triggerId)
    {
        using var _ = _gate.EnterScope();
        var current = ReadForChange();
        var kept = current.Where(b => !Same(b, issuer, accountId, triggerId)).ToImmutableArray();
        // Same() matches at most one entry while Bind keeps the triple unique, so an unchanged
        // count means nothing was bound and nothing is written.
        if (kept.Length == current.Count)
            return false;
        WriteAll(kept);
        return true;
    }

    /// <summary>Repoints one trigger's binding at another capture node of the
    /// same workflow, so renaming it does not orphan the callback. Returns
    /// whether the trigger was bound under this connection and account.</summary>
    public bool RenameNode(string issuer, string accountId, string triggerId, string nodeId)
    {
        if (!IsNodeId(nodeId))
            throw new ArgumentException("Not a node id.", nameof(nodeId));
        using var _ = _gate.EnterScope();
        var current = ReadForChange();
        var binding = current.FirstOrDefault(b => Same(b, issuer, accountId, triggerId));
        if (binding == null)
            return false;
        // Reference equality replaces exactly the matched record, even if another record compares
        // equal by value.
        WriteAll([.. current.Select(b => ReferenceEquals(b, binding) ? b with { NodeId = nodeId } : b)]);
        return true;
    }

    /// <summary>Removes every binding of a workflow and returns the removed ones.
    /// Bindings that did not belong to the deleted workflow are written back
    /// unchanged.</summary>
    public IReadOnlyList<TriggerBinding> RemoveWorkflow(string workflowId)
    {
        using var _ = _gate.EnterScope();
        IReadOnlyList<TriggerBinding> current;
        // Deleting a workflow goes ahead even when its bindings cannot be touched; the caller is
        // told nothing was removed.
        try { current = ReadForChange(); }
        catch (IOException) { return []; }
        var removed = current.Where(b => string.Equals(b.WorkflowId, workflowId, StringComparison.Ordinal)).ToList();
        if (removed.Count == 0)
            return [];
        // Except compares by record value, so any duplicate of a removed binding is dropped as
        // well.
        try { WriteAll([.. current.Except(removed)]); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The trigger bindings of a removed workflow could not be removed");
            return [];
        }
        return removed;
    }

    /// <summary>
    /// Looks up the pinning for a trigger callback to a workflow; the caller identity decides how
    /// strict the match is.
    /// </summary>
    public ExternalRunPinning? Find(string? issuer, string? accountId, string triggerId, string workflowId)
    {
        using var _ = _gate.EnterScope();
        var bound = ReadAll().Where(b => string.Equals(b.TriggerId, triggerId, StringComparison.Ordinal)
            && string.Equals(b.WorkflowId, workflowId, StringComparison.Ordinal)).ToList();
        // A confirmed caller identity resolves only that connection's account.
        if (issuer is not null && accountId is not null)
            return bound.FirstOrDefault(b => Same(b, issuer, accountId, triggerId))?.Pinning;
        // No identity: only a single, unambiguous binding gives its pinning.
        return bound.Count == 1 ? bound[0].Pinning : null;
    }

    /// <summary>Whether a value is a valid node id.</summary>
    private static bool IsNodeId(string? nodeId) =>
        nodeId is not null && WorkflowValueGrammar.IsValidId(nodeId);

    /// <summary>
    /// The trigger with its bound connection and account — the triple the
    /// store is keyed by, so two connections' or accounts' same-numbered
    /// triggers stay distinct.
    /// </summary>
    private static bool Same(TriggerBinding binding, string issuer, string accountId, string triggerId) =>
        string.Equals(binding.TriggerId, triggerId, StringComparison.Ordinal)
        && string.Equals(binding.Issuer, issuer, StringComparison.Ordinal)
        && string.Equals(binding.AccountId, accountId, StringComparison.Ordinal);

    /// <summary>Fails closed: a store of unknown contents is not an empty one.</summary>
    private IReadOnlyList<TriggerBinding> ReadForChange()
    {
        // An unreadable file (I/O, access or size failure) is reported but left in place; only
        // content that parsed wrongly is moved aside below.
        var bindings = ReadAll(out var unreadable);
        if (!unreadable)
            return bindings;
        // Writing back after a failed read would overwrite bindings that still exist on disk with
        // an empty list.
        throw new IOException("The trigger bindings could not be read; nothing was changed.");
    }

    /// <summary>
    /// Callers that only list treat an unreadable file as empty; only the change paths stop on it.
    /// </summary>
    private IReadOnlyList<TriggerBinding> ReadAll() => ReadAll(out _);

    private IReadOnlyList<TriggerBinding> ReadAll(out bool unreadable)
    {
        unreadable = false;
        byte[]? bytes;
        try { bytes = RunFiles.ReadAllBytes(_path, MaxFileBytes); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning(ex, "The trigger bindings could not be read");
            unreadable = true;
            return [];
        }
        // A null read is treated as no file yet: an empty store, not an unreadable one.
        if (bytes == null)
            return [];
        try
        {
            var file = JsonSerializer.Deserialize<BindingsFile>(bytes, RunJson.File);
            if (file != null && file.Schema == Schema
                && file.Bindings.All(b => b != null && ExternalTriggers.IsCanonicalUuid(b.TriggerId)
                    && !string.IsNullOrEmpty(b.Issuer) && TriggerFiles.IsAccountId(b.AccountId)
                    && WorkflowSlug.IsValidId(b.WorkflowId) && IsNodeId(b.NodeId)))
                return file.Bindings;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            // Treated as corrupt below.
        }
        // Anything that is neither missing nor unreadable but fails to parse, has another schema,
        // or holds one invalid binding is moved aside, so a single bad entry drops every binding
        // rather than being half-trusted.
        RunFiles.MoveAside(_path, ".corrupt");
        _logger.LogWarning("The trigger bindings file is not one Zensavex wrote; it was set aside and no trigger is bound");
        return [];
    }

    private void WriteAll(ImmutableArray<TriggerBinding> bindings)
    {
        // Sorting by trigger id makes the file content independent of insertion order; among
        // bindings that share a trigger id the order they were in is kept.
        var file = new BindingsFile(Schema, [.. bindings.OrderBy(b => b.TriggerId, StringComparer.Ordinal)]);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(file, RunJson.File);
        TriggerFiles.CreatePrivateDirectory(_folder, _folder);
        DurableFile.Write(_path, bytes, overwrite: true, _fileSystem, DurableFilePermissions.Private);
    }

    private sealed record BindingsFile(int Schema, ImmutableArray<TriggerBinding> Bindings);
}
