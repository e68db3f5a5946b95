/*
 * Builds a problem report in three steps. StageAsync collects each section (environment, crash
 * records, startup error, macOS crash reports, logs), scrubs it with one shared placeholder map,
 * writes it into a new staging folder, and records the request and scrub context in an in-memory
 * table keyed by that folder. PreviewIssueSummary and BuildBundleAsync look that record up again,
 * so they only work in the same instance and within StagingLifetime; BuildBundle re-reads the
 * staged files, runs the canary over each of them and over report.json, and writes the zip.
 * SendAsync uploads the zip, retrying transient failures, and lets only one send run at a time. A
 * journal file of past sends and an intake state file under the data root drive the duplicate
 * check, the hourly cap and the disabled state.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Domain;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// The problem report flow: stage (collect and scrub each item into a private folder), preview,
/// build the bundle the person chose (zip, canary), save a copy, send.
/// </summary>
public interface IProblemReportService
{
    /// <summary>True while the intake has said it takes no reports, or this version must update first.</summary>
    bool IsSendingDisabled { get; }

    /// <summary>The folder the app's own logs are written to.</summary>
    string LogsDirectory { get; }

    /// <summary>Collects and scrubs every item into a new staging folder. Nothing leaves the machine.</summary>
    Task<StagedReport> StageAsync(ReportRequest request, CancellationToken cancellationToken = default);

    /// <summary>The issue summary the bundle will carry for this description.</summary>
    /// <exception cref="StagedReportExpiredException">The staging is gone.</exception>
    string PreviewIssueSummary(StagedReport staged, string description);

    /// <summary>Zips the chosen items with the scrubbed description; an item the canary still finds a literal in is left out.</summary>
    /// <exception cref="StagedReportExpiredException">The staging is gone.</exception>
    Task<ReportBundle> BuildBundleAsync(StagedReport staged, string description, IReadOnlyCollection<string> itemIds, CancellationToken cancellationToken = default);

    /// <summary>Copies the bundle's zip to a path of the person's choosing.</summary>
    Task SaveCopyAsync(ReportBundle bundle, string path, CancellationToken cancellationToken = default);

    /// <summary>Uploads the bundle. Never throws for an HTTP status; the outcome says what happened.</summary>
    Task<ReportSendResult> SendAsync(ReportBundle bundle, CancellationToken cancellationToken = default);
}

/// <inheritdoc />
public sealed class ProblemReportService : IProblemReportService
{
    /// <summary>A staging folder older than this is removed and can no longer be built or sent.</summary>
    public static readonly TimeSpan StagingLifetime = TimeSpan.FromHours(24);

    /// <summary>How far back the default log excerpt reaches.</summary>
    public static readonly TimeSpan RecentLogWindow = TimeSpan.FromHours(24);

    /// <summary>How far back the older-logs item reaches.</summary>
    public static readonly TimeSpan OlderLogWindow = TimeSpan.FromDays(LogRetention.EventLogDays);

    /// <summary>At most this many reports are sent from this machine in <see cref="SendWindow"/>.</summary>
    public const int MaxSendsPerWindow = 5;

    /// <summary>
    /// The sliding window for MaxSendsPerWindow: only journal entries younger than this count
    /// toward the limit.
    /// </summary>
    public static readonly TimeSpan SendWindow = TimeSpan.FromHours(1);

    /// <summary>Attempts of one send on an offline or server-error answer.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// The first backoff step. It doubles with each further attempt and is then scaled by jitter.
    /// </summary>
    private static readonly TimeSpan RetryBase = TimeSpan.FromSeconds(2);

    private readonly string _dataRoot;
    private readonly AppFacts _facts;
    /// <summary>
    /// Called once per StageAsync. It supplies the scrub context and channel, which the staging
    /// keeps for later previews and builds.
    /// </summary>
    private readonly Func<CancellationToken, Task<ReportContext>> _context;
    private readonly IProblemReportTransport _transport;
    private readonly TimeProvider _time;
    private readonly ILogger<ProblemReportService> _logger;
    /// <summary>
    /// Holds the system description, the macOS crash report folders, the jitter source NextUnit and
    /// the retry delay.
    /// </summary>
    private readonly ProblemReportEnvironment _environment;
    /// <summary>
    /// Maps each staging folder path to its record. This table is the only way later calls find the
    /// request, context and placeholder map. A staging made by another instance, or lost on
    /// restart, therefore counts as expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, Staging> _stagings = new(StringComparer.Ordinal);
    /// <summary>
    /// Has a single permit, which SendAsync takes without waiting. A second send that overlaps a
    /// running one returns Superseded instead of queuing behind it.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public ProblemReportService(
        string dataRoot,
        AppFacts facts,
        Func<CancellationToken, Task<ReportContext>> context,
        IProblemReportTransport transport,
        TimeProvider time,
        ILogger<ProblemReportService> logger)
        : this(dataRoot, facts, context, transport, time, logger, new ProblemReportEnvironment())
    {
    }

    /// <summary>
    /// Lets a test or caller supply the environment; the public constructor passes a default one.
    /// </summary>
    internal ProblemReportService(
        string dataRoot,
        AppFacts facts,
        Func<CancellationToken, Task<ReportContext>> context,
        IProblemReportTransport transport,
        TimeProvider time,
        ILogger<ProblemReportService> logger,
        ProblemReportEnvironment environment)
    {
        _dataRoot = dataRoot;
        _facts = facts;
        _context = context;
        _transport = transport;
        _time = time;
        _logger = logger;
        // When the environment brings no delay, one is built on the injected TimeProvider, so
        // retry waits follow the same clock as the rest of the service.
        _environment = environment.Delay is null
            ? environment with { Delay = (wait, token) => Task.Delay(wait, time, token) }
            : environment;
    }

    public string LogsDirectory => DataRootLayout.Logs(_dataRoot);

    /// <summary>
    /// Reads the intake file on every access. A closed intake blocks sending only while its record
    /// is younger than StagingLifetime, after which it lapses. An update-required record blocks
    /// only the app version that wrote it, so a newer version can send again. A missing or
    /// unreadable file means sending is enabled.
    /// </summary>
    public bool IsSendingDisabled => ReadIntake() is { } intake
        && (intake.State == IntakeClosed && _time.GetUtcNow() - intake.Utc < StagingLifetime
            || intake.State == UpdateRequired && intake.AppVersion == _facts.Version);

    /// <summary>
    /// Old staging folders are pruned first, so the staging root doesn't keep growing. The report
    /// id, a GUID written as 32 hex digits, names the folder and later yields the reference. One
    /// PlaceholderMap is shared by every section and kept for the build, so a given literal gets
    /// the same placeholder in every file and in the description.
    /// </summary>
    public async Task<StagedReport> StageAsync(ReportRequest request, CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow();
        PruneStaging(_dataRoot, now, _logger);
        var report = await _context(cancellationToken);
        var reportId = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(DataRootLayout.ReportStaging(_dataRoot), reportId);
        DiagnosticsJson.CreatePrivateDirectory(folder);

        var placeholders = new PlaceholderMap();
        var items = new List<ReportItem>();
        var kind = KindOf(request.Trigger);

        // The environment section is the only one marked always included, so BuildBundle adds it
        // whatever the person picks.
        items.Add(Stage(folder, "environment", "App and system", EnvironmentFacts.Describe(_facts, report.Channel, _environment.System),
            alwaysIncluded: true, includedByDefault: true, () =>
            {
                var preview = EnvironmentFacts.BuildPreview(kind, _facts, report.Channel, _environment.System);
                return [("environment.json", preview.ToJsonString(DiagnosticsJson.Options), null)];
            }));

        // The recorded crashes are read once here and kept in the staging. CrashOf can then use
        // the same records later without reading the folder again.
        var records = CrashRecorder.ReadAll(DataRootLayout.Crashes(_dataRoot)).Select(f => f.Record).ToList();
        items.Add(Stage(folder, "crash", "Crash details", "The error the app recorded when it stopped",
            alwaysIncluded: false, includedByDefault: true, () =>
            {
                // The request's own crashes take precedence over all recorded ones. Either way the
                // newest crash is written first.
                var chosen = request.Crash is { } crash ? crash.Crashes.Select(c => c.Record).ToList() : records;
                if (chosen.Count == 0) return [];
                var scrubber = new ReportScrubber(report.Scrub, placeholders);
                var text = new StringBuilder();
                foreach (var record in chosen.OrderByDescending(r => r.Utc))
                {
                    text.Append(record.Utc.ToString("u", CultureInfo.InvariantCulture)).Append(' ').Append(record.Source).Append('\n');
                    text.Append(scrubber.ScrubText(record.Text, "\n")).Append("\n\n");
                }
                return [("crash.txt", text.ToString(), scrubber.Stats)];
            }));

        // This section is staged only when the request carries startup error text.
        if (!string.IsNullOrWhiteSpace(request.StartupErrorText))
        {
            items.Add(Stage(folder, "startup-error", "Startup error", "What the app showed when it could not start",
                alwaysIncluded: false, includedByDefault: true, () =>
                {
                    var scrubber = new ReportScrubber(report.Scrub, placeholders);
                    return [("startup-error.txt", scrubber.ScrubText(request.StartupErrorText!, "\n"), scrubber.Stats)];
                }));
        }

        items.Add(Stage(folder, "mac-crash", "macOS crash reports", "What macOS recorded about the app's crashes",
            alwaysIncluded: false, includedByDefault: true, () =>
            {
                // Which macOS reports are chosen depends on the request's crash and on the staging
                // time.
                var reports = new MacCrashReportReader(_environment.CrashReportDirectories).Select(request.Crash, now);
                if (reports.Count == 0) return [];
                var scrubber = new ReportScrubber(report.Scrub, placeholders);
                var array = new JsonArray();
                foreach (var ips in reports) array.Add(MacCrashReportReader.Project(ips, scrubber));
                return [("macos-crashes.json", array.ToJsonString(DiagnosticsJson.Options), scrubber.Stats)];
            }));

        var logs = new LogExcerptReader(_dataRoot);
        // Both log sections are off by default and cover adjoining windows. The recent one ends
        // now and starts RecentLogWindow ago; the older one starts OlderLogWindow ago and ends
        // where the recent one starts.
        items.Add(Stage(folder, "logs", "Recent activity", "The app's log of the last 24 hours, scrubbed",
            alwaysIncluded: false, includedByDefault: false, () => ProjectEvents(logs, report.Scrub, placeholders, now - RecentLogWindow, now, "events")));
        items.Add(Stage(folder, "logs-older", "Older activity", $"The app's log of the {LogRetention.EventLogDays} days before that, scrubbed",
            alwaysIncluded: false, includedByDefault: false, () => ProjectEvents(logs, report.Scrub, placeholders, now - OlderLogWindow, now - RecentLogWindow, "events-older")));
        items.Add(Stage(folder, "logs-legacy", "Text logs", "Log days recorded before event logs, scrubbed",
            alwaysIncluded: false, includedByDefault: false, () =>
            {
                // Legacy text logs reach as far back as the older window, but are read only from
                // the app source.
                var lines = logs.ReadLegacy(LogExcerptReader.AppSource, now - OlderLogWindow);
                if (lines.Count == 0) return [];
                var scrubber = new ReportScrubber(report.Scrub, placeholders);
                return [("logs-legacy.txt", scrubber.ScrubText(string.Join("\n", lines), "\n"), scrubber.Stats)];
            }));

        // A section with nothing to stage (no crash, no logs in the window) is left off the list.
        items.RemoveAll(i => i.State == ReportItemState.Ready && i.Files.Count == 0);
        // The staging is registered only after every section has been collected. If cancellation
        // stops StageAsync part-way, the folder is left unregistered until PruneStaging removes
        // it.
        var staged = new StagedReport(request.Trigger, folder, items, report.Scrub.SourceName) { Scrub = report.Scrub };
        // The key is the folder path, which is the same key StagingOf looks up.
        _stagings[folder] = new Staging(reportId, request, report, placeholders, now, records);
        return staged;
    }

    public string PreviewIssueSummary(StagedReport staged, string description)
    {
        var staging = StagingOf(staged);
        // Uses the staging's scrub context and placeholder map, so the summary matches what
        // BuildBundle puts into report.json for the same description.
        return ReportDescription.IssueSummaryOf(description, staging.Context.Scrub, staging.Placeholders) ?? string.Empty;
    }

    /// <summary>
    /// The file reads and the zip write run on a thread-pool thread. The token can only stop the
    /// work before it starts.
    /// </summary>
    public Task<ReportBundle> BuildBundleAsync(StagedReport staged, string description, IReadOnlyCollection<string> itemIds, CancellationToken cancellationToken = default) =>
        Task.Run(() => BuildBundle(staged, description, itemIds), cancellationToken);

    public async Task SaveCopyAsync(ReportBundle bundle, string path, CancellationToken cancellationToken = default)
    {
        // The source zip is opened with read sharing, so other readers may open it at the same
        // time. The target is created, or overwritten if it already exists.
        await using var source = new FileStream(bundle.ZipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(target, cancellationToken);
    }

    /// <summary>
    /// The checks run in order: disabled state, zip still on disk, the send gate, then the journal
    /// for an identical earlier send and for the hourly cap.
    /// </summary>
    public async Task<ReportSendResult> SendAsync(ReportBundle bundle, CancellationToken cancellationToken = default)
    {
        if (IsSendingDisabled) return new ReportSendResult(ReportSendOutcome.SendingDisabled) { Bundle = bundle };
        if (!File.Exists(bundle.ZipPath)) throw new StagedReportExpiredException();

        // One send at a time: a second send of the same moment is a double click.
        if (!await _sendGate.WaitAsync(0, cancellationToken)) return new ReportSendResult(ReportSendOutcome.Superseded) { Bundle = bundle };
        try
        {
            var journal = ReadJournal();
            // A match needs both the report id and the zip hash. A rebuilt bundle of the same
            // report whose content differs can therefore still be sent.
            if (journal.Any(j => j.ReportId == bundle.ReportId && j.Sha256 == bundle.Sha256Hex))
                return new ReportSendResult(ReportSendOutcome.Duplicate, bundle.Reference) { Bundle = bundle };
            var now = _time.GetUtcNow();
            // For example, with five entries in the last hour, a sixth send returns
            // TooManyRecently until the oldest of them is an hour old.
            if (journal.Count(j => now - j.Utc < SendWindow) >= MaxSendsPerWindow)
                return new ReportSendResult(ReportSendOutcome.TooManyRecently) { Bundle = bundle };

            var upload = new ProblemReportUpload(bundle.ReportId, bundle.ZipPath, bundle.Sha256Hex, bundle.Bytes, EnvironmentFacts.UserAgent(_facts));
            ReportSendResult result = new(ReportSendOutcome.Failed);
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var response = await _transport.UploadAsync(upload, cancellationToken);
                result = OutcomeOf(response, bundle);
                // Only Offline (status 0) and a Failed outcome with status 500 or above are
                // retried. A 503 without the intake-disabled reason is retried, while an
                // intake-disabled 503, the 4xx answers and success all stop the loop at once.
                var transient = result.Outcome is ReportSendOutcome.Offline || response.StatusCode >= 500 && result.Outcome == ReportSendOutcome.Failed;
                if (!transient || attempt == MaxAttempts) break;
                // Exponential backoff with jitter in [0.5, 1.5) of the step.
                var wait = TimeSpan.FromTicks((long)(RetryBase.Ticks * Math.Pow(2, attempt - 1) * (0.5 + _environment.NextUnit())));
                await _environment.Delay(wait, cancellationToken);
            }

            // Only a send the result marks as succeeded is journaled, so other outcomes neither
            // count toward the hourly cap nor are caught as duplicates. The server's reference
            // takes precedence over the one derived locally.
            if (result.Succeeded) AppendJournal(new SentEntry(bundle.ReportId, bundle.Sha256Hex, result.Reference ?? bundle.Reference, _time.GetUtcNow()));
            // These two answers are written to the intake file, so IsSendingDisabled blocks later
            // sends even after a restart.
            if (result.Outcome == ReportSendOutcome.IntakeDisabled) WriteIntake(IntakeClosed);
            if (result.Outcome == ReportSendOutcome.UpdateRequired) WriteIntake(UpdateRequired);
            return result with { Bundle = bundle };
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>Removes staging folders older than <see cref="StagingLifetime"/>. Never throws.</summary>
    public static void PruneStaging(string dataRoot, DateTimeOffset now, ILogger logger)
    {
        try
        {
            var root = DataRootLayout.ReportStaging(dataRoot);
            if (!Directory.Exists(root)) return;
            foreach (var folder in Directory.EnumerateDirectories(root))
            {
                // A folder is kept only when both its creation time and its last write time are
                // within StagingLifetime. For example, a folder created 30 hours ago but written
                // an hour ago is still deleted.
                if (now - Directory.GetCreationTimeUtc(folder) <= StagingLifetime
                    && now - Directory.GetLastWriteTimeUtc(folder) <= StagingLifetime) continue;
                // A folder that can't be removed is logged at debug level and skipped, and the
                // loop moves on to the rest.
                try { Directory.Delete(folder, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    logger.LogDebug("A report staging folder could not be removed: {Type}", ex.GetType().Name);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug("Report staging was not pruned: {Type}", ex.GetType().Name);
        }
    }

    private ReportBundle BuildBundle(StagedReport staged, string description, IReadOnlyCollection<string> itemIds)
    {
        // StagingOf throws if the staging has expired. Failed items are skipped; any other item
        // goes in when it is always included or its id was chosen.
        var staging = StagingOf(staged);
        var scrub = staging.Context.Scrub;
        var canary = new BundleCanary(scrub);
        var chosen = itemIds.ToHashSet(StringComparer.Ordinal);
        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var included = new List<string>();
        var excludedByCanary = new List<string>();

        foreach (var item in staged.Items)
        {
            if (item.State is ReportItemState.Failed) continue;
            if (!item.AlwaysIncluded && !chosen.Contains(item.Id)) continue;
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            string? hit = null;
            foreach (var file in item.Files)
            {
                var path = staged.PathOf(file);
                // If any file of an item has vanished, the files gathered so far are dropped and
                // the loop stops, so the item is left out entirely rather than sent in part.
                if (!File.Exists(path))
                {
                    files.Clear();
                    break;
                }
                var content = File.ReadAllText(path);
                // Only the item's first canary hit is kept, but the remaining files are still
                // read.
                hit ??= canary.CheckEntry(file, content);
                files[file] = Encoding.UTF8.GetBytes(content);
            }
            // An item with a canary hit is excluded entirely, including the files that passed, and
            // its label is recorded in the bundle's exclusion list.
            if (hit is not null)
            {
                excludedByCanary.Add(BundleCanary.HitLabel(item.Id, hit));
                continue;
            }
            if (files.Count == 0 && item.Files.Count > 0) continue; // a file gone since staging
            foreach (var (name, bytes) in files) entries[name] = bytes;
            included.Add(item.Id);
        }

        // A null description becomes empty. It is scrubbed with the staging's placeholder map, so
        // its placeholders match those in the staged files.
        var scrubbedDescription = new ReportScrubber(scrub, staging.Placeholders).ScrubDescription(description ?? string.Empty);
        var issueSummary = ReportDescription.IssueSummaryOf(description ?? string.Empty, scrub, staging.Placeholders) ?? string.Empty;
        var crash = CrashOf(staging);
        var reportJson = EnvironmentFacts.BuildReport(staging.ReportId, KindOf(staged.Trigger), _facts, staging.Context.Channel,
            _environment.System, staging.CreatedUtc, scrubbedDescription.Length == 0 ? null : scrubbedDescription, issueSummary, crash);
        var reportText = reportJson.ToJsonString(DiagnosticsJson.Options);
        // report.json is checked after every item. On a hit, the description is removed, the issue
        // summary is emptied, and the JSON is serialized again.
        if (canary.CheckEntry("report.json", reportText) is { } reportHit)
        {
            // The description itself still names a literal: it goes without the description.
            excludedByCanary.Add(BundleCanary.HitLabel("description", reportHit));
            reportJson.Remove("description");
            reportJson["issueSummary"] = string.Empty;
            reportText = reportJson.ToJsonString(DiagnosticsJson.Options);
        }
        entries["report.json"] = Encoding.UTF8.GetBytes(reportText);

        // The zips go into a subfolder of the staging folder, so pruning the staging removes them
        // too.
        var bundles = Path.Combine(staged.Folder, "bundles");
        Directory.CreateDirectory(bundles);
        var reference = ReferenceOf(staging.ReportId);
        var zipPath = Path.Combine(bundles, $"zensavex-report-{reference}.zip");
        // An existing zip is never overwritten: a second build of the same report becomes the "-2"
        // file, then "-3", and so on.
        for (var n = 2; File.Exists(zipPath); n++) zipPath = Path.Combine(bundles, $"zensavex-report-{reference}-{n}.zip");
        ReportZip.Write(zipPath, entries);
        var length = new FileInfo(zipPath).Length;
        // The hash and length are taken from the file actually written. SendAsync later uses this
        // hash for its duplicate check.
        return new ReportBundle(staging.ReportId, reference, zipPath, ReportZip.Sha256Of(zipPath), length, included, excludedByCanary);
    }

    /// <summary>
    /// Runs one section's collector and writes each returned file into the staging folder. An empty
    /// result yields a Ready item with no files, which StageAsync then drops.
    /// </summary>
    private static ReportItem Stage(string folder, string id, string title, string detail, bool alwaysIncluded, bool includedByDefault,
        Func<List<(string File, string Content, ScrubStats? Stats)>> collect)
    {
        try
        {
            var files = collect();
            if (files.Count == 0)
                return new ReportItem(id, title, detail, alwaysIncluded, includedByDefault, ReportItemState.Ready, 0, string.Empty, []);
            long size = 0;
            var stats = new ScrubStats();
            var any = false;
            foreach (var (file, content, fileStats) in files)
            {
                var data = Encoding.UTF8.GetBytes(content);
                DiagnosticsJson.WriteNew(Path.Combine(folder, file), data);
                size += data.Length;
                if (fileStats is not null)
                {
                    stats.Add(fileStats);
                    any = true;
                }
            }
            // The item is marked Uncertain only when at least one file carried scrub stats and
            // their combined stats say uncertain. Without any stats, the summary is empty.
            var state = any && stats.IsUncertain ? ReportItemState.Uncertain : ReportItemState.Ready;
            return new ReportItem(id, title, detail, alwaysIncluded, includedByDefault, state, size, any ? stats.Summary : string.Empty,
                files.Select(f => f.File).ToList());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any exception other than cancellation becomes a Failed item labelled with the
            // exception's type name, so one broken section doesn't stop the rest of staging.
            return new ReportItem(id, title, detail, alwaysIncluded, includedByDefault, ReportItemState.Failed, 0, ex.GetType().Name, []);
        }
    }

    /// <summary>
    /// Reads app and CLI events separately and writes one JSON Lines file per source that yields
    /// projected lines, named from the prefix and the source. Each source gets its own projector,
    /// so the stats are per file, while the placeholder map is shared.
    /// </summary>
    private static List<(string File, string Content, ScrubStats? Stats)> ProjectEvents(
        LogExcerptReader logs, ScrubContext scrub, PlaceholderMap placeholders, DateTimeOffset from, DateTimeOffset to, string name)
    {
        var result = new List<(string, string, ScrubStats?)>();
        foreach (var source in new[] { LogExcerptReader.AppSource, LogExcerptReader.CliSource })
        {
            var raw = logs.ReadEvents(source, from, to);
            if (raw.Count == 0) continue;
            var projector = new EventProjector(scrub, placeholders);
            var lines = projector.Project(raw, from, to);
            if (lines.Count == 0) continue;
            result.Add(($"{name}-{source}.jsonl", string.Join("\n", lines) + "\n", projector.Stats));
        }
        return result;
    }

    private static CrashSignature? CrashOf(Staging staging)
    {
        // The signature source is chosen in order: the request's crashes, then the startup error
        // text, then, for an unexpected exit only, the crash records read at staging. Any other
        // report has no signature.
        if (staging.Request.Crash is { Crashes.Count: > 0 } crash)
            return CrashSignatures.FromRecords(crash.Crashes.Select(c => c.Record).ToList());
        if (!string.IsNullOrWhiteSpace(staging.Request.StartupErrorText))
            return CrashSignatures.FromStartupText(staging.Request.StartupErrorText);
        return staging.Request.Trigger == ReportTrigger.UnexpectedExit ? CrashSignatures.FromRecords(staging.Records) : null;
    }

    private Staging StagingOf(StagedReport staged)
    {
        // Three cases count as expired: a folder unknown to this instance, a folder gone from
        // disk, or a staging older than StagingLifetime. In each case the entry is removed before
        // the exception is thrown.
        if (!_stagings.TryGetValue(staged.Folder, out var staging)
            || !Directory.Exists(staged.Folder)
            || _time.GetUtcNow() - staging.CreatedUtc > StagingLifetime)
        {
            _stagings.TryRemove(staged.Folder, out _);
            throw new StagedReportExpiredException();
        }
        return staging;
    }

    /// <summary>
    /// The arms are tried in order, so a 2xx answer with status "duplicate" is a Duplicate before
    /// the general 2xx arm can make it Accepted. Status 0 is taken as offline. A 503 with any other
    /// reason, and any status not listed, falls through to Failed with its RetryAfter.
    /// </summary>
    private static ReportSendResult OutcomeOf(ProblemReportUploadResponse response, ReportBundle bundle) => response.StatusCode switch
    {
        0 => new ReportSendResult(ReportSendOutcome.Offline),
        >= 200 and < 300 when string.Equals(response.Status, "duplicate", StringComparison.OrdinalIgnoreCase)
            => new ReportSendResult(ReportSendOutcome.Duplicate, response.Reference ?? bundle.Reference, response.RetentionDays),
        >= 200 and < 300 => new ReportSendResult(ReportSendOutcome.Accepted, response.Reference ?? bundle.Reference, response.RetentionDays),
        409 => new ReportSendResult(ReportSendOutcome.Duplicate, response.Reference ?? bundle.Reference, response.RetentionDays),
        413 => new ReportSendResult(ReportSendOutcome.TooLarge),
        426 => new ReportSendResult(ReportSendOutcome.UpdateRequired),
        429 => new ReportSendResult(ReportSendOutcome.RateLimited, RetryAfter: response.RetryAfter),
        503 when string.Equals(response.Reason, "intake-disabled", StringComparison.OrdinalIgnoreCase)
            => new ReportSendResult(ReportSendOutcome.IntakeDisabled),
        400 or 415 or 422 => new ReportSendResult(ReportSendOutcome.Rejected),
        _ => new ReportSendResult(ReportSendOutcome.Failed, RetryAfter: response.RetryAfter),
    };

    /// <summary>The reference a person quotes: the report id's first twelve hex digits, grouped.</summary>
    private static string ReferenceOf(string reportId) =>
        "ZR-" + reportId[..4].ToUpperInvariant() + "-" + reportId[4..8].ToUpperInvariant() + "-" + reportId[8..12].ToUpperInvariant();

    /// <summary>
    /// Groups triggers into the report kind written to the environment and report JSON. Any trigger
    /// not listed is "manual".
    /// </summary>
    private static string KindOf(ReportTrigger trigger) => trigger switch
    {
        ReportTrigger.StartupError or ReportTrigger.StartupFailure => "startup",
        ReportTrigger.UnexpectedExit or ReportTrigger.Incident => "crash",
        ReportTrigger.OverviewSelfTest => "self-test",
        _ => "manual",
    };

    // ── The sent journal and the intake state ────────────────────────────

    private const string IntakeClosed = "closed";
    /// <summary>
    /// These are the values written to the intake file and compared by IsSendingDisabled.
    /// </summary>
    private const string UpdateRequired = "update-required";

    /// <summary>One journal entry per line.</summary>
    private static readonly JsonSerializerOptions JournalJson = new(DiagnosticsJson.Options) { WriteIndented = false };

    /// <summary>
    /// One journal line. The report id and zip hash serve the duplicate check, and the time serves
    /// the hourly cap.
    /// </summary>
    private sealed record SentEntry(string ReportId, string Sha256, string Reference, DateTimeOffset Utc);

    /// <summary>
    /// The intake file's content. AppVersion ties an update-required state to the version that
    /// received it, and Utc lets a closed state lapse.
    /// </summary>
    private sealed record IntakeState(string State, string AppVersion, DateTimeOffset Utc);

    /// <summary>
    /// A missing file reads as no sends. A line that isn't valid JSON is skipped, so one damaged
    /// line doesn't lose the rest.
    /// </summary>
    private List<SentEntry> ReadJournal()
    {
        var path = DataRootLayout.SentJournal(_dataRoot);
        var entries = new List<SentEntry>();
        if (!File.Exists(path)) return entries;
        foreach (var line in File.ReadLines(path))
        {
            try
            {
                if (JsonSerializer.Deserialize<SentEntry>(line, JournalJson) is { } entry) entries.Add(entry);
            }
            catch (JsonException)
            {
            }
        }
        return entries;
    }

    /// <summary>
    /// Write failures are logged at debug level and ignored, because the upload has already
    /// happened and its result is still returned.
    /// </summary>
    private void AppendJournal(SentEntry entry)
    {
        try
        {
            var path = DataRootLayout.SentJournal(_dataRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, JsonSerializer.Serialize(entry, JournalJson) + "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("The sent-report journal was not written: {Type}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Any read or parse error counts as no state, which leaves sending enabled.
    /// </summary>
    private IntakeState? ReadIntake()
    {
        try
        {
            var path = DataRootLayout.IntakeState(_dataRoot);
            return File.Exists(path) ? JsonSerializer.Deserialize<IntakeState>(File.ReadAllText(path), DiagnosticsJson.Options) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces the whole file with the new state, this app version and the current time.
    /// IsSendingDisabled uses these for the version match and the lapse.
    /// </summary>
    private void WriteIntake(string state)
    {
        try
        {
            var path = DataRootLayout.IntakeState(_dataRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            DiagnosticsJson.WriteReplacing(path, JsonSerializer.SerializeToUtf8Bytes(new IntakeState(state, _facts.Version, _time.GetUtcNow()), DiagnosticsJson.Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("The intake state was not written: {Type}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// What StageAsync keeps for later calls: the report id, the original request, the scrub
    /// context, the shared placeholder map, the staging time used for expiry, and the crash records
    /// read then.
    /// </summary>
    private sealed record Staging(
        string ReportId,
        ReportRequest Request,
        ReportContext Context,
        PlaceholderMap Placeholders,
        DateTimeOffset CreatedUtc,
        IReadOnlyList<CrashRecord> Records);
}
