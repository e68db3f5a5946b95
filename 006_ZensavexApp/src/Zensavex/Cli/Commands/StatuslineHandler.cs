using System.IO;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex statusline</c>. Driven by Claude Code's
/// <c>settings.json</c> <c>statusLine.command</c>: Claude Code runs the command,
/// writes a JSON payload to stdin, and renders whatever the command prints to
/// stdout as a status line.
///
/// Exit code is always 0 — Claude Code's <c>statusLine</c> treats a non-zero exit
/// as "silently drop this frame".
/// </summary>
internal static class StatuslineHandler
{
    /// <summary>
    /// Reads stdin once, then hands off to the testable overload. The tab id comes from the
    /// environment, so the pipeline core never touches process state.
    /// </summary>
    public static async Task<int> RunAsync(
        IGuiClient gui,
        CancellationToken ct,
        bool verbose = false)
    {
        // Read the whole payload before parsing it.
        string? stdinJson = null;
        try
        {
            // When stdin is a terminal there is no payload, and reading would block waiting for
            // keyboard input.
            if (Console.IsInputRedirected)
            {
                using var stdin = Console.OpenStandardInput();
                // A BOM, if present, is detected and stripped so it cannot reach the JSON parser
                // as a leading character.
                using var reader = new StreamReader(stdin, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), detectEncodingFromByteOrderMarks: true);
                stdinJson = reader.ReadToEnd();
            }
        }
        catch
        {
            // ignore — falls through to "no input parsed"
        }

        // A failed or skipped read leaves stdinJson null, which parses to null. Nothing is printed
        // and nothing is sent, but the exit code is still 0.
        return await RunAsync(gui, stdinJson, ct, verbose, traceWriter: null,
            tabId: AgentEventHandler.ReadTabIdFromEnvironment());
    }

    /// <summary>
    /// Pipeline core. Separated from <see cref="RunAsync(Zensavex.Application.Services.IGuiClient,System.Threading.CancellationToken,bool)"/>
    /// so tests can feed stdin and a trace writer directly. <paramref name="tabId"/>
    /// is the Zensavex terminal this session runs in — it rides on the params so the
    /// GUI can attribute the rate limits to the right pane.
    /// </summary>
    internal static async Task<int> RunAsync(
        IGuiClient gui,
        string? stdinJson,
        CancellationToken ct,
        bool verbose = false,
        TextWriter? traceWriter = null,
        string? tabId = null)
    {
        IpcStatuslineParams? parsed = ParseStatuslineInput(stdinJson);
        // A blank or whitespace tab id is ignored, leaving the TabId that the parser always sets
        // to null.
        if (parsed is not null && !string.IsNullOrWhiteSpace(tabId))
            parsed = parsed with { TabId = tabId };
        CliOutput.Trace(verbose, $"pipe   {gui.Endpoint}", traceWriter);
        // One parse feeds both the stdout composition and the GUI IPC publish.
        // Exit code is always 0 — Claude Code treats non-zero as a silent drop.
        CliOutput.Trace(verbose, parsed is null ? "statusline unparseable stdin" : $"statusline cwd={parsed.Cwd}", traceWriter);

        if (parsed is not null)
        {
            string composed = ComposeStatusText(parsed);
            // An empty composition prints nothing rather than a blank line. This happens when the
            // model, context and both rate-limit fields are all absent.
            if (composed.Length > 0)
            {
                // Output is written before the IPC call, so a slow or absent GUI can never delay
                // or suppress the status line.
                try { Console.Out.WriteLine(composed); } catch { /* ignore broken pipe */ }
            }
        }

        if (parsed is not null)
        {
            try
            {
                using var ipcCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The IPC publish is capped at 500 ms because the status line runs on every frame.
                // It is also linked to the caller's token, so either one cancels it.
                ipcCts.CancelAfter(TimeSpan.FromMilliseconds(500));
                IpcStatuslineResult? r = await gui.InvokeAsync<IpcStatuslineResult>(
                    "statusline.update", parsed, ipcCts.Token);
                CliOutput.Trace(verbose, r is null ? "result no-response" : "result ok", traceWriter);
            }
            catch (Exception ex)
            {
                CliOutput.Trace(verbose, $"result error: {ex.Message}", traceWriter);
            }
        }
        // Every path returns 0. Both stdout and IPC failures are swallowed above.
        return 0;
    }

    /// <summary>
    /// Parses Claude Code's statusline stdin JSON into the wire params.
    /// Defensive on EVERY field — a missing field must never poison the line.
    /// Returns null only on unparseable JSON.
    /// </summary>
    internal static IpcStatuslineParams? ParseStatuslineInput(string? stdinJson)
    {
        // A null, empty or whitespace payload counts as unparseable, the same as invalid JSON.
        if (string.IsNullOrWhiteSpace(stdinJson)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(stdinJson);
            JsonElement root = doc.RootElement;
            // Valid JSON that is not an object, such as an array or a bare number, is also treated
            // as unparseable.
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Falls back to this process's working directory, so Cwd is always non-null when a
            // params object is returned.
            string cwd = GetString(root, "cwd") ?? Directory.GetCurrentDirectory();
            string? modelId = null, modelDisplay = null;
            if (root.TryGetProperty("model", out JsonElement model) && model.ValueKind == JsonValueKind.Object)
            {
                modelId = GetString(model, "id");
                modelDisplay = GetString(model, "display_name");
            }
            long? cwTotal = null, cwSize = null;
            double? usedPct = null;
            bool? exceeds200k = null;
            if (root.TryGetProperty("context_window", out JsonElement ctx) && ctx.ValueKind == JsonValueKind.Object)
            {
                cwTotal = GetLong(ctx, "total_input_tokens");
                cwSize = GetLong(ctx, "context_window_size");
                usedPct = GetDouble(ctx, "used_percentage");
            }
            // Only real JSON booleans are accepted. A string such as "true" leaves the flag null.
            if (root.TryGetProperty("exceeds_200k_tokens", out JsonElement e200)
                && e200.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                exceeds200k = e200.GetBoolean();
            }
            string? effortLevel = null;
            if (root.TryGetProperty("effort", out JsonElement effort) && effort.ValueKind == JsonValueKind.Object)
                effortLevel = GetString(effort, "level");
            double? cost = null;
            if (root.TryGetProperty("cost", out JsonElement cost2) && cost2.ValueKind == JsonValueKind.Object)
                cost = GetDouble(cost2, "total_cost_usd");
            double? fiveHPct = null, sevenDPct = null;
            DateTimeOffset? fiveHReset = null, sevenDReset = null;
            if (root.TryGetProperty("rate_limits", out JsonElement limits) && limits.ValueKind == JsonValueKind.Object)
            {
                (fiveHPct, fiveHReset) = ParseWindow(limits, "five_hour");
                (sevenDPct, sevenDReset) = ParseWindow(limits, "seven_day");
            }

            // Each field stays null when it is missing or has the wrong JSON type, so partial
            // payloads still produce params.
            return new IpcStatuslineParams(
                Cwd: cwd,
                SessionId: GetString(root, "session_id"),
                TranscriptPath: GetString(root, "transcript_path"),
                ModelId: modelId,
                ModelDisplayName: modelDisplay,
                ContextTotalInputTokens: cwTotal,
                ContextWindowSize: cwSize,
                ContextUsedPct: usedPct,
                Exceeds200k: exceeds200k,
                EffortLevel: effortLevel,
                CostUsd: cost,
                Version: GetString(root, "version"),
                FiveHourUsedPct: fiveHPct,
                FiveHourResetsAt: fiveHReset,
                SevenDayUsedPct: sevenDPct,
                SevenDayResetsAt: sevenDReset,
                TabId: null);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string ComposeStatusText(IpcStatuslineParams p)
    {
        var parts = new List<string>(4);

        // The display name wins over the id. A whitespace-only label is skipped, although
        // GetString already filters those out.
        string? modelLabel = p.ModelDisplayName ?? p.ModelId;
        if (!string.IsNullOrWhiteSpace(modelLabel))
            parts.Add(modelLabel);

        // Zero is still shown ("ctx 0%"); only a missing value drops the segment.
        if (p.ContextUsedPct is double cp) parts.Add("ctx " + FormatPct(cp));
        if (p.FiveHourUsedPct is double fh) parts.Add("5h "  + FormatPct(fh));
        if (p.SevenDayUsedPct is double sd) parts.Add("7d "  + FormatPct(sd));

        // Example: "Opus · ctx 42% · 5h 7% · 7d 63%". The join ignores any segments that are
        // absent.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Math.Round uses banker's rounding, so 42.5 shows as "42%" and 43.5 shows as "44%". Invariant
    /// culture keeps the output free of locale separators.
    /// </summary>
    private static string FormatPct(double pct) =>
        FormattableString.Invariant($"{Math.Round(pct)}%");

    private static (double? Pct, DateTimeOffset? ResetsAt) ParseWindow(JsonElement limits, string name)
    {
        if (!limits.TryGetProperty(name, out JsonElement w) || w.ValueKind != JsonValueKind.Object)
            return (null, null);

        double? pct = GetDouble(w, "used_percentage");
        DateTimeOffset? resets = null;
        // Zero, negative or non-integer timestamps are treated as absent.
        if (GetLong(w, "resets_at") is long unix && unix > 0)
        {
            // Values beyond DateTimeOffset's range throw here and are dropped, leaving the reset
            // time null.
            try { resets = DateTimeOffset.FromUnixTimeSeconds(unix); }
            catch (ArgumentOutOfRangeException) { /* malformed */ }
        }
        return (pct, resets);
    }

    /// <summary>
    /// Empty and whitespace-only strings collapse to null, so callers see only meaningful text or
    /// null.
    /// </summary>
    private static string? GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() is { Length: > 0 } s && string.IsNullOrWhiteSpace(s) == false ? s : null
            : null;

    /// <summary>
    /// Fractional numbers and numbers outside the long range fail TryGetInt64 and return null.
    /// </summary>
    private static long? GetLong(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long v)
            ? v
            : null;

    private static double? GetDouble(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out double v)
            ? v
            : null;
}
