/*
 * Turns the workflow library into a list of automation triggers, parsing each eligible workflow at
 * most once per file stamp. ListAsync filters the library listing and calls ReadAsync for each
 * remaining id. ReadAsync probes the file, answers from the cache when the cached stamp matches
 * the probe, and otherwise reads, parses and stores the outcome. The cache is shared between calls
 * and touched only under _gate, which is never held across an await.
 */
using Zensavex.Application.Dto.Automation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WorkflowLookup = System.Linq.ImmutableArrayExtensions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Indexes the enabled, error-free library's parsed automation triggers.
/// Cache entries are keyed by workflow id and validated against the current
/// file fingerprint.
/// </summary>
public sealed class AutomationTriggerCatalog
{
    private readonly IWorkflowLibrary _library;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    /// <summary>
    /// A failed parse is cached as a null Workflow, so a broken file is parsed again only after its
    /// stamp changes.
    /// </summary>
    private readonly Dictionary<string, (WorkflowFileStamp Stamp, LibraryWorkflow? Workflow)> _cache = new(StringComparer.Ordinal);

    public AutomationTriggerCatalog(
        IWorkflowLibrary library,
        ILogger<AutomationTriggerCatalog>? logger = null)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _logger = logger ?? NullLogger<AutomationTriggerCatalog>.Instance;
    }

    public async Task<IReadOnlyList<WorkflowTrigger>> ListAsync(CancellationToken ct)
    {
        IReadOnlyList<WorkflowListEntry> entries;
        try
        {
            entries = await _library.ListAsync(ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            // An unreadable library is an empty trigger catalog, not a
            // parser fault.
            _logger.LogWarning(ex, "The workflow library could not be listed for its triggers");
            // Only IOException is caught here; any other listing failure propagates to the caller.
            return Array.Empty<WorkflowTrigger>();
        }

        var triggers = new List<WorkflowTrigger>();
        foreach (var entry in entries)
        {
            // Entries that are not Ok, that report errors, or that declare no triggers are skipped
            // without being read.
            if (entry.State != WorkflowListState.Ok
                || entry.ErrorCount > 0
                || entry.TriggerCount == 0)
            {
                continue;
            }

            // ReadAsync can still return null here, for example when the file has become a link or
            // its parse now fails.
            var workflow = await ReadAsync(entry.Id, ct).ConfigureAwait(false);
            if (workflow is not null)
            {
                triggers.AddRange(workflow.Triggers);
            }
        }

        return triggers;
    }

    /// <summary>
    /// Reads and parses one regular (non-link) workflow; null when it is
    /// missing, a link, unreadable or carries errors. The result is cached
    /// against the file's stamp.
    /// </summary>
    public async Task<LibraryWorkflow?> ReadAsync(string workflowId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(workflowId);

        WorkflowFileProbe? probe;
        WorkflowFileProbe current;
        try
        {
            probe = _library.Probe(workflowId);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // An id the probe rejects, or an I/O failure while probing, yields null without
            // logging.
            return null;
        }

        if (probe is null || probe.Value.IsLink)
        {
            return null;
        }

        current = probe.Value;

        lock (_gate)
        {
            // A hit returns the cached value even when that value is null.
            if (_cache.TryGetValue(workflowId, out var cached) && cached.Stamp.Matches(current))
            {
                return cached.Workflow;
            }
        }

        WorkflowFileContent? content;
        try
        {
            // The read runs outside the lock, so two concurrent calls for the same id may both
            // parse it; the later cache write wins.
            content = await _library.ReadAsync(workflowId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            _logger.LogWarning(ex, "Workflow {WorkflowId} could not be read", workflowId);
            return null;
        }

        if (content is null)
        {
            return null;
        }

        LibraryWorkflow? snapshot = null;
        // Content whose BytesMatchText is false, or that is a link, leaves snapshot null, and that
        // null is still cached.
        if (content.BytesMatchText && !content.IsLink)
        {
            var parsed = WorkflowDocuments.Parse(content.Text);
            var document = parsed.Document;
            // Any Error-severity diagnostic rejects the workflow; lower severities do not.
            if (document is not null
                && !parsed.IsFatal
                && !WorkflowLookup.Any(parsed.Diagnostics, d => d.Severity == WorkflowDiagnosticSeverity.Error))
            {
                snapshot = new LibraryWorkflow(workflowId, content.Text, content.Stamp.Hash, document.Graph);
            }
        }

        lock (_gate)
        {
            // The stored stamp is the one returned with the content, not the earlier probe.
            _cache[workflowId] = (content.Stamp, snapshot);
        }

        return snapshot;
    }
}
