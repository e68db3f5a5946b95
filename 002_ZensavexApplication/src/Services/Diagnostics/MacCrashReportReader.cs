using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensavex.Application.Services.Diagnostics.Scrubbing;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// Reads <c>.ips</c> crash reports macOS writes for Zensavex, and reduces each to the
/// aggregable record. Nothing is held between launches and nothing is read until a
/// crash asks for it.
///
/// An .ips file is two JSON documents: a one-line header and the report body.
/// </summary>
internal sealed partial class MacCrashReportReader
{
    /// <summary>
    /// Report roots searched in order; a missing or unreadable root is skipped, never an error.
    /// </summary>
    private readonly IReadOnlyList<string> _directories;

    /// <summary>
    /// Cap on distinct signatures returned by Select, applied after grouping, so 12 reports of 3
    /// signatures yield 3 records.
    /// </summary>
    public const int MaxReports = 5;

    /// <summary>
    /// Files over 8 MiB (8 × 1024 × 1024 = 8,388,608 bytes) are skipped before any read, bounding
    /// memory for a single report.
    /// </summary>
    private const long MaxFileBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Number of faulting-thread frames used for both the grouping key and the signature hash.
    /// </summary>
    private const int TopFrames = 5;

    public static readonly TimeSpan ManualWindow = TimeSpan.FromDays(7);
    /// <summary>
    /// A report's procLaunch may differ from the recorded process start by up to this much in
    /// either direction and still match the session.
    /// </summary>
    private static readonly TimeSpan LaunchTolerance = TimeSpan.FromSeconds(2);

    public MacCrashReportReader(IReadOnlyList<string> directories) => _directories = directories;

    /// <summary>The two report roots, under the given home or the user's own.</summary>
    public static IReadOnlyList<string> DefaultDirectories(string? home = null)
    {
        // Off macOS there are no .ips roots, so the reader gets an empty list and Select returns
        // nothing.
        if (!OperatingSystem.IsMacOS()) return [];
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty home would combine into a relative path under the working directory, so no
        // roots are returned instead.
        if (string.IsNullOrEmpty(home)) return [];

        var logs = Path.Combine(home, "Library", "Logs", "DiagnosticReports");
        return [logs, Path.Combine(logs, "Retired")];
    }

    /// <summary>
    /// The reports that belong to <paramref name="crash"/>, or with no abandoned session
    /// those of the last week. One per signature, most recent first.
    /// </summary>
    public IReadOnlyList<IpsReport> Select(SessionSnapshot? crash, DateTimeOffset nowUtc)
    {
        // A null crash and a crash with no abandoned sessions both take the one-week path.
        var abandoned = crash?.Abandoned ?? [];

        // One second before the earliest session start, so a report stamped in the same second as
        // the launch is not cut off.
        var since = abandoned.Count > 0
            ? abandoned.Min(s => s.StartUtc) - TimeSpan.FromSeconds(1)
            : nowUtc - ManualWindow;

        // Materialized once because the scoping below may enumerate it twice, and each enumeration
        // reads every file again.
        var candidates = Candidates(since).ToList();

        List<IpsReport> scoped;
        if (abandoned.Count > 0)
        {
            // The report naming this process and launch time is the session's own. With
            // none of those, every report since the earliest session start is taken.
            scoped = candidates.Where(r => abandoned.Any(s => MatchesSession(r, s))).ToList();
            // Fallback when pid and launch time match nothing: every Zensavex report since the
            // earliest start is attributed to the crash.
            if (scoped.Count == 0)
                scoped = candidates.Where(r => r.TimestampUtc >= since).ToList();
        }
        else
        {
            // The five-minute upper slack keeps a report whose clock runs slightly ahead of
            // nowUtc.
            scoped = candidates.Where(r =>
                r.TimestampUtc >= since && r.TimestampUtc <= nowUtc + TimeSpan.FromMinutes(5)).ToList();
        }

        // Each signature keeps its newest report, carrying the group size in Occurrences; groups
        // are then ordered newest first and capped at MaxReports.
        return scoped
            .GroupBy(r => r.Signature, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(r => r.TimestampUtc).First() with { Occurrences = g.Count() })
            .OrderByDescending(r => r.TimestampUtc)
            .Take(MaxReports)
            .ToList();
    }

    public static CrashSignature SignatureOf(IpsReport report)
    {
        // Type and signal are read only as strings; any other JSON kind yields null rather than an
        // exception.
        var exception = report.Body["exception"] as JsonObject;
        var type = (exception?["type"] as JsonValue)?.TryGetValue<string>(out var t) == true ? t : null;
        var signal = (exception?["signal"] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;
        // Occurrences is floored at 1, so a report built without setting it still counts once.
        return new CrashSignature("macos-ips", type, signal, CrashSignatures.HashFrames(TopSymbols(report.Body)),
            Math.Max(1, report.Occurrences));
    }

    private IEnumerable<IpsReport> Candidates(DateTimeOffset since)
    {
        foreach (var directory in _directories)
        {
            IEnumerable<string> paths;
            // Enumeration is listed eagerly inside the try so an access error is caught here
            // rather than mid-loop, where it would end the iterator.
            try
            {
                if (!Directory.Exists(directory)) continue;
                paths = Directory.EnumerateFiles(directory, "*.ips", SearchOption.TopDirectoryOnly).ToList();
            }
            catch
            {
                // An unreadable directory skips only that root; the others are still searched.
                continue;
            }

            foreach (var path in paths)
            {
                IpsReport? report;
                try
                {
                    var info = new FileInfo(path);
                    // Size and age are checked from metadata first, so large or old files are
                    // never opened.
                    if (info.Length > MaxFileBytes) continue;
                    // Five minutes of slack against since, because the file's write time can trail
                    // or lead the timestamp inside it.
                    if (info.LastWriteTimeUtc < since.UtcDateTime - TimeSpan.FromMinutes(5)) continue;
                    report = TryRead(path);
                }
                catch
                {
                    // Any failure on one file, including a parse error that Parse does not catch,
                    // drops only that file.
                    continue;
                }

                if (report is not null) yield return report;
            }
        }
    }

    internal static IpsReport? TryRead(string path)
    {
        string text;
        // Write and Delete sharing let the file be read while macOS is still writing or rotating
        // it into Retired.
        using (var stream = new FileStream(path, new FileStreamOptions
               {
                   Mode = FileMode.Open, Access = FileAccess.Read,
                   Share = FileShare.Read | FileShare.Write | FileShare.Delete,
               }))
        using (var reader = new StreamReader(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            text = reader.ReadToEnd();
        }

        return Parse(text, path);
    }

    /// <summary>
    /// Parses the header line and the body. Returns null for anything that is not a
    /// Zensavex process crash. The body's capture time stands in when the header has no
    /// readable timestamp.
    /// </summary>
    internal static IpsReport? Parse(string text, string path)
    {
        // The header is the first line only; text with no newline, or a newline at index 0, is not
        // an .ips report.
        var newline = text.IndexOf('\n');
        if (newline <= 0) return null;

        JsonObject? header;
        JsonObject? body;
        string? timestamp;
        string? bugType;
        try
        {
            header = JsonNode.Parse(text[..newline]) as JsonObject;
            if (header is null) return null;

            // bug_type may be a string or an integer; both are normalized to the invariant decimal
            // string before comparison.
            var name = (header["name"] as JsonValue)?.TryGetValue<string>(out var n) == true ? n : null;
            bugType = header["bug_type"] is JsonValue bt
                ? bt.TryGetValue<string>(out var b) ? b : bt.TryGetValue<int>(out var i) ? i.ToString(CultureInfo.InvariantCulture) : null
                : null;

            // Only this app's own process crashes (bug type 309).
            if (!string.Equals(name, "Zensavex", StringComparison.OrdinalIgnoreCase) || bugType != "309")
                return null;

            // The body is parsed only after the header passes the name and bug-type checks, so
            // other reports cost one small parse.
            body = JsonNode.Parse(text[(newline + 1)..]) as JsonObject;
            if (body is null) return null;

            timestamp = (header["timestamp"] as JsonValue)?.TryGetValue<string>(out var t) == true ? t : null;
        }
        catch (JsonException)
        {
            return null;
        }

        // A header timestamp that is missing or malformed falls back to body captureTime; with
        // neither readable the report is dropped.
        var when = ParseTime(timestamp ?? "")
                   ?? ((body["captureTime"] as JsonValue)?.TryGetValue<string>(out var c) == true ? ParseTime(c) : null);
        if (when is null) return null;

        // Occurrences starts at 1 here; Select overwrites it with the group count.
        return new IpsReport(path, header, body, when.Value) { Occurrences = 1 }
            with { Signature = SignatureKey(body) };
    }

    /// <summary>
    /// <c>.ips</c> times look like <c>2026-05-15 19:20:43.5660 -0700</c>. They are
    /// rewritten with a <c>T</c> separator and a colon in the offset before parsing,
    /// and returned in UTC.
    /// </summary>
    internal static DateTimeOffset? ParseTime(string text)
    {
        // Anchored match: trailing or extra text makes the whole time unreadable instead of
        // partially parsed.
        var match = IpsTime().Match(text.Trim());
        if (!match.Success) return null;

        var offset = match.Groups["off"].Value;
        // Example: "2026-05-15 19:20:43.5660 -0700" becomes "2026-05-15T19:20:43.5660-07:00", i.e.
        // 02:20:43.566 UTC the next day.
        if (!DateTimeOffset.TryParse(
                $"{match.Groups["date"].Value}T{match.Groups["time"].Value}{offset[..3]}:{offset[3..]}",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return null;

        return parsed.ToUniversalTime();
    }

    private static bool MatchesSession(IpsReport report, AbandonedSession session)
    {
        // A missing or non-integer pid never matches, so the session fallback in Select applies.
        if (report.Body["pid"] is not JsonValue pid || !pid.TryGetValue<int>(out var reportPid)) return false;
        if (reportPid != session.Pid) return false;

        var launched = report.Body["procLaunch"] is JsonValue pl && pl.TryGetValue<string>(out var launch)
            ? ParseTime(launch)
            : null;
        // Duration makes the tolerance symmetric; a missing or unparsable procLaunch never matches
        // even with equal pids.
        return launched is { } l && (l - session.ProcessStart).Duration() <= LaunchTolerance;
    }

    /// <summary>
    /// The grouping key: exception type, signal, and the top frames by symbol.
    /// </summary>
    private static string SignatureKey(JsonObject body)
    {
        // ToJsonString keeps JSON quoting, so the string "11" and the number 11 give different
        // keys.
        static string Part(JsonNode? node) => node is JsonValue v ? v.ToJsonString() : "";

        var exception = body["exception"] as JsonObject;
        // Example key shape: "\"EXC_BAD_ACCESS\"|\"SIGSEGV\"|frameA|frameB"; absent parts leave an
        // empty slot between bars.
        return $"{Part(exception?["type"])}|{Part(exception?["signal"])}|{string.Join("|", TopSymbols(body))}";
    }

    private static IEnumerable<string> TopSymbols(JsonObject body)
    {
        if (body["threads"] is not JsonArray threads) return [];

        // With no thread marked triggered, the first thread stands in as the faulting one.
        var faulting = threads.OfType<JsonObject>()
                           .FirstOrDefault(t => t["triggered"] is JsonValue v && v.TryGetValue<bool>(out var b) && b)
                       ?? threads.OfType<JsonObject>().FirstOrDefault();
        if (faulting?["frames"] is not JsonArray frames) return [];

        // A frame without a symbol is keyed by image index and offset, e.g. "3+1024", so
        // unsymbolicated crashes still group.
        return frames.OfType<JsonObject>().Take(TopFrames).Select(f =>
            f["symbol"] is JsonValue s && s.TryGetValue<string>(out var symbol)
                ? symbol
                : f["imageIndex"]?.ToJsonString() + "+" + f["imageOffset"]?.ToJsonString()).ToList();
    }

    // ── Projection — the data minimization ───────────────────────────────────

    /// <summary>The keys macOS writes that are safe to carry through.</summary>
    private static readonly string[] HeaderKeys =
    [
        "app_name", "app_version", "build_version", "bug_type", "os_version", "platform", "name", "slice_uuid",
    ];

    private static readonly string[] CodeSigningKeys =
    [
        "codeSigningID", "codeSigningTeamID", "codeSigningFlags", "codeSigningValidationCategory",
        "codeSigningTrustLevel", "codeSigningMonitor",
    ];

    /// <summary>
    /// Ordinal comparison, which is why both spellings of the app name are listed.
    /// </summary>
    private static readonly HashSet<string> KnownProcesses = new(StringComparer.Ordinal)
        { "Zensavex", "zensavex", "Terminal", "launchd", "Finder", "Dock" };

    /// <summary>
    /// Reduces a report to the closed, fixed-shape object the sender transmits.
    /// Allow-list, never block-list: a field Apple adds in a later macOS release is
    /// dropped until it has been checked, not carried along by default.
    /// </summary>
    public static JsonObject Project(IpsReport report, ReportScrubber scrubber)
    {
        var header = new JsonObject();
        foreach (var key in HeaderKeys)
        {
            // Non-scalar header values such as objects or arrays are never copied.
            if (report.Header[key] is not JsonValue v) continue;
            var node = Primitive(v);
            if (node is null) continue;
            header[key] = (node as JsonValue)?.TryGetValue<string>(out var s) == true
                ? Clean(s!, scrubber)
                : node;
        }
        // Parsed and re-serialized rather than passed through, so Apple's spacing
        // doesn't become a fingerprint and a malformed value can't change the shape.
        header["timestamp"] = EnvironmentFacts.Seconds(report.TimestampUtc);

        // The table is built once before any section, so frames, asi and usedImages all share one
        // third-party numbering.
        var body = report.Body;
        var images = ImagesOf(body);

        var report2 = new JsonObject();

        if (body["exception"] is JsonObject exception)
            report2["exception"] = CopyKeys(exception, scrubber, "type", "signal", "subtype", "codes", "rawCodes", "message");

        if (body["termination"] is JsonObject termination)
            report2["termination"] = CopyKeys(termination, scrubber, "namespace", "code", "indicator", "flags", "reasons");

        // Only a scalar faulting-thread index is carried; any structured value is dropped.
        if (body["faultingThread"] is JsonValue faulting && Primitive(faulting) is { } faultingIndex)
            report2["faultingThread"] = faultingIndex;

        // `legacyInfo.threadTriggered` is where Apple keeps the queue of the thread
        // that crashed; only that queue is carried.
        if (body["legacyInfo"] is JsonObject legacy && legacy["threadTriggered"] is JsonObject triggered)
        {
            // Only the queue is kept, and a queue name failing QueueName becomes a placeholder.
            report2["legacyInfo"] = new JsonObject
            {
                ["threadTriggered"] = new JsonObject
                {
                    ["queue"] = Queue(triggered["queue"]),
                },
            };
        }

        if (body["osVersion"] is JsonObject os)
            report2["osVersion"] = CopyKeys(os, scrubber, "train", "build");

        foreach (var key in new[] { "cpuType", "translated", "procRole" })
        {
            if (body[key] is JsonValue v && Primitive(v) is { } node)
                report2[key] = (node as JsonValue)?.TryGetValue<string>(out var s) == true ? Clean(s!, scrubber) : node;
        }

        if (body["procName"] is JsonValue procName && procName.TryGetValue<string>(out var p))
            report2["procName"] = KnownProcesses.Contains(p) ? p : "‹proc›";
        foreach (var key in new[] { "parentProc", "responsibleProc" })
        {
            if (body[key] is JsonValue v && v.TryGetValue<string>(out var w))
                report2[key] = KnownProcesses.Contains(w) ? w : "‹proc›";
        }

        foreach (var key in CodeSigningKeys)
        {
            if (body[key] is JsonValue v && Primitive(v) is { } node)
                report2[key] = (node as JsonValue)?.TryGetValue<string>(out var s) == true ? scrubber.ScrubValue(s!) : node;
        }
        if (body["modelCode"] is JsonValue model && model.TryGetValue<string>(out var m))
            report2["modelCode"] = ModelGeneration().Match(m) is { Success: true } generation
                ? generation.Value
                : "‹model›";

        if (body["captureTime"] is JsonValue capture && capture.TryGetValue<string>(out var capturedText)
            && ParseTime(capturedText) is { } capturedAt)
            report2["captureTime"] = EnvironmentFacts.Seconds(capturedAt);

        if (body["procPath"] is JsonValue procPath && procPath.TryGetValue<string>(out var path))
            report2["procPath"] = IsAnonymizedByMacOS(path) ? path : scrubber.ScrubValue(path);

        // A kernel-assigned string, not a stack trace, but it can name library paths,
        // so it goes through the scrubber.
        if (body["ktriageinfo"] is JsonValue ktriage && ktriage.TryGetValue<string>(out var triage))
            report2["ktriageinfo"] = scrubber.ScrubValue(triage);

        // Memory region bounds and permissions; the per-user temp folder is masked
        // before the scrub.
        foreach (var key in new[] { "vmRegionInfo", "vmregioninfo" })
        {
            if (body[key] is not JsonValue vm || !vm.TryGetValue<string>(out var regions)) continue;
            report2[key] = scrubber.ScrubValue(TempFolders().Replace(regions, "/private/var/folders/‹a›/‹b›/"));
        }

        if (body["asi"] is JsonObject asi)
        {
            var masked = new JsonObject();
            foreach (var (library, notes) in asi)
            {
                // `libSystem.B.dylib` and relatives are the OS telling a crash reporter
                // something about the OS, not where any user data lives.
                var key = images.IsKnownName(library) || SystemLibraryName().IsMatch(library)
                    ? library
                    : images.MaskedName(library);
                var lines = new JsonArray();
                if (notes is JsonArray arr)
                {
                    foreach (var line in arr)
                    {
                        // Non-string asi lines are dropped, never copied.
                        if (line is JsonValue val && val.TryGetValue<string>(out var s))
                            lines.Add(scrubber.ScrubValue(s));
                    }
                }
                masked[key] = lines;
            }
            report2["asi"] = masked;
        }

        if (body["threads"] is JsonArray threads)
        {
            var projected = new JsonArray();
            foreach (var thread in threads.OfType<JsonObject>())
                projected.Add(ProjectThread(thread, images, scrubber));
            report2["threads"] = projected;
        }

        if (body["lastExceptionBacktrace"] is JsonArray ditFrames)
            report2["lastExceptionBacktrace"] = Frames(ditFrames, images);

        // Emitted last, but the table was filled earlier, so this listing agrees with the indices
        // frames refer to.
        report2["usedImages"] = images.Projected();

        return new JsonObject { ["header"] = header, ["report"] = report2, ["occurrences"] = report.Occurrences };
    }

    private static JsonObject ProjectThread(JsonObject thread, ImageTable images, ReportScrubber scrubber)
    {
        var projected = new JsonObject();

        var triggered = thread["triggered"] is JsonValue t && t.TryGetValue<bool>(out var isTriggered) && isTriggered;
        // The flag is written only when true; the other threads omit it.
        if (triggered) projected["triggered"] = true;

        // Thread ids are kernel-assigned numbers, not identifying.
        if (thread["id"] is JsonValue id && Primitive(id) is { } idNode) projected["id"] = idNode;

        if (thread["name"] is JsonValue name && name.TryGetValue<string>(out var label))
            projected["name"] = scrubber.ScrubValue(Digits().Replace(label, "‹n›"));

        if (thread["queue"] is not null) projected["queue"] = Queue(thread["queue"]);

        if (thread["frames"] is JsonArray frames)
            projected["frames"] = Frames(frames, images);

        // Register state is kept only for the triggered thread.
        if (triggered && thread["threadState"] is JsonObject state)
            projected["threadState"] = RegisterState(state);

        return projected;
    }

    private static JsonArray Frames(JsonArray frames, ImageTable images)
    {
        var projected = new JsonArray();
        foreach (var frame in frames.OfType<JsonObject>())
        {
            var kept = new JsonObject();

            int? index = frame["imageIndex"] is JsonValue i && i.TryGetValue<int>(out var number) ? number : null;
            // A non-integer imageIndex is left out, and with it the frame's symbol.
            if (index is { } idx) kept["imageIndex"] = idx;

            if (frame["imageOffset"] is JsonValue offset && Primitive(offset) is { } offsetNode)
                kept["imageOffset"] = offsetNode;

            // A symbol is kept only for a system or bundled image; a third-party
            // image's symbols are left out.
            if (index is { } resolved && images.IsKnownIndex(resolved) && frame["symbol"] is JsonValue symbol
                && symbol.TryGetValue<string>(out var name))
            {
                kept["symbol"] = name;
                if (frame["symbolLocation"] is JsonValue location && Primitive(location) is { } locationNode)
                    kept["symbolLocation"] = locationNode;
            }

            projected.Add(kept);
        }
        return projected;
    }

    private static JsonObject RegisterState(JsonObject state)
    {
        var projected = new JsonObject();
        foreach (var (register, node) in state)
        {
            switch (node)
            {
                // A scalar register survives only when it also reads as a long; strings and
                // booleans are dropped.
                case JsonValue value when Primitive(value) is { } primitive && value.TryGetValue<long>(out _):
                    projected[register] = primitive;
                    break;
                case JsonObject obj when obj["value"] is JsonValue val && val.TryGetValue<long>(out var number):
                    projected[register] = new JsonObject { ["value"] = number };
                    break;
                case JsonArray arr:
                    var samples = new JsonArray();
                    foreach (var sampled in arr)
                    {
                        if (sampled is JsonObject o && o["value"] is JsonValue v && v.TryGetValue<long>(out var n))
                            samples.Add(new JsonObject { ["value"] = n });
                        else
                            samples.Add(new JsonObject());
                    }
                    projected[register] = samples;
                    break;
            }
        }
        return projected;
    }

    private static JsonNode? Queue(JsonNode? queue) =>
        queue is JsonValue v && v.TryGetValue<string>(out var name)
            ? (QueueName().IsMatch(name) ? name : "‹queue›")
            : null;

    private static JsonObject CopyKeys(JsonObject source, ReportScrubber scrubber, params string[] keys)
    {
        var projected = new JsonObject();
        foreach (var key in keys)
        {
            switch (source[key])
            {
                // String arms come before the general primitive arm so strings are cleaned, never
                // copied raw.
                case JsonValue v when v.TryGetValue<string>(out var s):
                    projected[key] = Clean(s, scrubber);
                    break;
                case JsonValue v when Primitive(v) is { } node:
                    projected[key] = node;
                    break;
                case JsonArray arr:
                    var values = new JsonArray();
                    foreach (var element in arr)
                    {
                        if (element is JsonValue ev && ev.TryGetValue<string>(out var es))
                            values.Add(Clean(es, scrubber));
                        else if (element is JsonValue ev2 && Primitive(ev2) is { } node)
                            values.Add(node);
                    }
                    projected[key] = values;
                    break;
            }
        }
        return projected;
    }

    // Text of the plain kernel shape passes as it is; anything else is scrubbed.
    private static string Clean(string value, ReportScrubber scrubber) =>
        SafeKernelText().IsMatch(value) ? value : scrubber.ScrubValue(value);

    /// <summary>A copy of a string, number or boolean; null for anything else.</summary>
    private static JsonNode? Primitive(JsonValue value) =>
        value.GetValueKind() is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
            ? value.DeepClone()
            : null;

    // ── Images: masked once, consumed everywhere ─────────────────────────────

    /// <summary>
    /// Builds the image table once, so frames and the <c>asi</c> section can refer to
    /// images by index or by name.
    /// </summary>
    private static ImageTable ImagesOf(JsonObject body)
    {
        var executable = body["procPath"] is JsonValue v && v.TryGetValue<string>(out var p) ? p : null;
        return new ImageTable(body["usedImages"] as JsonArray, executable);
    }

    /// <summary>Classifies each used image as known (system or bundled) or third-party.</summary>
    private sealed class ImageTable
    {
        private readonly List<(JsonObject Image, bool Known, string? Masked)> _images = [];
        private readonly Dictionary<string, string> _maskedByName = new(StringComparer.Ordinal);
        private readonly HashSet<string> _knownNames = new(StringComparer.Ordinal);
        private int _thirdParty;

        public ImageTable(JsonArray? images, string? executable)
        {
            var directory = executable is null ? null : Path.GetDirectoryName(executable);

            // Position in this list equals the report's imageIndex, so every image is appended,
            // including unreadable ones.
            foreach (var image in images?.OfType<JsonObject>() ?? [])
            {
                var path = image["path"] is JsonValue p && p.TryGetValue<string>(out var pv) ? pv : null;
                var name = image["name"] is JsonValue n && n.TryGetValue<string>(out var nv) ? nv : null;

                // An image with no readable path is never known, so it is masked.
                var known = IsSystemPath(path) || IsBundled(path, directory);

                // A third-party or unreadable image is counted, never named.
                string? masked = null;
                if (known)
                {
                    if (name is not null) _knownNames.Add(name);
                }
                else
                {
                    // Numbering starts at 1 and follows array order, e.g. the second third-party
                    // image becomes ‹third-party-image-2›.
                    masked = $"‹third-party-image-{++_thirdParty}›";
                    // With duplicate names the first masked label wins.
                    if (name is not null) _maskedByName.TryAdd(name, masked);
                }

                _images.Add((image, known, masked));
            }
        }

        public bool IsKnownIndex(int index) =>
            index >= 0 && index < _images.Count && _images[index].Known;

        /// <summary>Platform libraries are the same machine-wide for every user.</summary>
        public bool IsKnownName(string name) => _knownNames.Contains(name);

        public string MaskedName(string name) =>
            _maskedByName.TryGetValue(name, out var masked) ? masked : "‹third-party-image›";

        /// <summary>
        /// Rebuilds the array field by field. <c>path</c> is never carried; a
        /// third-party image gets only a location class.
        /// </summary>
        public JsonArray Projected()
        {
            var projected = new JsonArray();
            foreach (var (image, known, masked) in _images)
            {
                var kept = new JsonObject();
                foreach (var key in new[] { "arch", "uuid", "base", "size", "source" })
                {
                    if (image[key] is JsonValue v && Primitive(v) is { } node) kept[key] = node;
                }

                var path = image["path"] is JsonValue p && p.TryGetValue<string>(out var pv) ? pv : null;
                var name = image["name"] is JsonValue n && n.TryGetValue<string>(out var nv) ? nv : null;

                if (known)
                {
                    // A platform library's filename is machine-wide and says which
                    // framework the crash is in.
                    if (name is not null) kept["name"] = name;
                }
                else
                {
                    // Every unknown image has a masked label from the constructor, so this is
                    // never null.
                    kept["name"] = masked!;
                    // A location class, never the path.
                    kept["location"] = LocationClass(path);
                }

                projected.Add(kept);
            }
            return projected;
        }

        private static bool IsSystemPath(string? path) =>
            path is not null
            && (path.StartsWith("/System/", StringComparison.Ordinal)
                || path.StartsWith("/usr/lib/", StringComparison.Ordinal)
                || path.StartsWith("/usr/libexec/", StringComparison.Ordinal)
                || path.StartsWith("/Library/Apple/", StringComparison.Ordinal));

        private static bool IsBundled(string? path, string? appDirectory) =>
            path is not null
            && (path.Contains("/Zensavex.app/Contents/", StringComparison.Ordinal)
                || (appDirectory is { } dir
                    && string.Equals(Path.GetDirectoryName(path), dir, StringComparison.Ordinal)));

        private static string LocationClass(string? path) =>
            path is null ? "unknown"
            : path.StartsWith("/Library/", StringComparison.Ordinal) ? "/Library"
            : path.StartsWith("/Users/", StringComparison.Ordinal) || path.StartsWith("~", StringComparison.Ordinal) ? "~"
            : "other";
    }

    // ── The one path macOS has already anonymized ────────────────────────────

    /// <summary>
    /// True for a path under <c>/Users/USER/</c>, the placeholder macOS writes in
    /// place of the user's short name, when every following segment is <c>*</c> or a
    /// segment the scrub vocabulary accepts. Such a path names no user, so it is sent
    /// as it is.
    /// </summary>
    internal static bool IsAnonymizedByMacOS(string path)
    {
        const string Prefix = "/Users/USER/";
        // The bare prefix with nothing after it is not accepted.
        if (!path.StartsWith(Prefix, StringComparison.Ordinal) || path.Length == Prefix.Length) return false;
        // One rejected segment rejects the whole path, which then goes to the scrubber; an empty
        // segment from a double or trailing slash is decided by IsPathSegment.
        return path[Prefix.Length..].Split('/').All(segment =>
            segment == "*" || Scrubbing.ScrubVocabulary.IsPathSegment(segment));
    }

    /// <summary>
    /// Every pattern here is anchored and given a one-second match timeout.
    /// </summary>
    [GeneratedRegex(@"\A(?<date>[0-9]{4}-[0-9]{2}-[0-9]{2}) (?<time>[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?) (?<off>[+-][0-9]{4})\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex IpsTime();

    [GeneratedRegex(@"\A[A-Za-z]+[0-9]+", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex ModelGeneration();

    [GeneratedRegex(@"/private/var/folders/[^/\s]+/[^/\s]+/", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TempFolders();

    [GeneratedRegex(@"[0-9]+", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Digits();

    /// <summary>
    /// Generic queue names are limited to 60 characters of a narrow set; longer or unusual names
    /// are masked.
    /// </summary>
    [GeneratedRegex(@"\A(?:com\.apple\.[A-Za-z0-9._-]{1,100}|com\.microsoft\.[A-Za-z0-9._-]{1,100}|[A-Za-z0-9 ._-]{1,60})\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex QueueName();

    /// <summary>
    /// Zero to 200 characters of a narrow set pass unscrubbed, so the empty string passes as it is.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9_ ,.:()\[\]=-]{0,200}\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex SafeKernelText();

    [GeneratedRegex(@"\Alib(?:system_[a-z_]+|dispatch|dyld|objc\.A|c\+\+(?:abi)?|xpc)\.dylib\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex SystemLibraryName();
}
