using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Cli.Output;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Runs <c>zensavex report</c>: builds the redacted report bundle and either
/// prints where it is (the default — nothing is sent) or, when the person
/// asks for it, uploads it after confirmation.
/// </summary>
internal static class ReportHandler
{
    /// <summary>
    /// The confirmation prompt a sendable report shows before anything is
    /// uploaded; a bare reply of <c>y</c>/<c>yes</c> (any case) is a yes,
    /// anything else — Enter included — is a no.
    /// </summary>
    internal const string ConfirmPrompt = "Send this report to Zensavex's developer? [y/N] ";

    /// <summary>
    /// The stricter prompt shown instead of <see cref="ConfirmPrompt"/> when
    /// the what-went-wrong text looks like a pasted password or token: a
    /// plain Enter, or any reply other than <c>send anyway</c>, sends nothing.
    /// </summary>
    internal const string SecretConfirmPrompt =
        "Type 'send anyway' to send it as it is, or press Enter to cancel: ";

    /// <summary>The phrase <see cref="SecretConfirmPrompt"/> asks for.</summary>
    internal const string SendAnyway = "send anyway";

    /// <summary>The line shown when <c>--send</c> arrives with no terminal to ask first.</summary>
    internal const string NotSentNoTerminal = "--send needs an interactive terminal to ask first; nothing was sent.";

    /// <summary>
    /// The notice printed where a secret-looking <c>--message</c> is still
    /// included verbatim — -m is always explicit, and is never scrubbed.
    /// </summary>
    internal const string SecretWarningLine =
        "This looks like a password or access token. Your --message goes into the report exactly as typed.";

    /// <param name="reporting">Resolves the report service.</param>
    /// <param name="options">Message, what gets omitted, where to save, output mode, whether to send.</param>
    /// <param name="input">The terminal's typed input, read only for the confirmation.</param>
    /// <param name="output">The preview summary (or the result line after a send), so it pipes cleanly.</param>
    /// <param name="error">Errors, and in JSON mode the preview and the confirmation prompt.</param>
    /// <param name="isInteractive">Whether the terminal is interactive — <c>--send</c> refuses without one.</param>
    /// <param name="ct">Cancellation for an in-flight upload.</param>
    public static async Task<int> RunAsync(
        Func<IProblemReportService> reporting,
        Options options,
        TextReader input,
        TextWriter output,
        TextWriter error,
        bool isInteractive,
        CancellationToken ct)
    {
        // The refusal comes before staging, so a non-interactive --send never builds, saves or
        // uploads anything; exit code 2 separates it from a failed send (1).
        if (options.Send && !isInteractive)
        {
            // No silent send: report from a terminal that can ask first.
            CliOutput.Error(NotSentNoTerminal, error);
            return 2;
        }

        IProblemReportService service = reporting();
        ReportTrigger trigger = options.SelfTest ? ReportTrigger.OverviewSelfTest : ReportTrigger.Manual;

        StagedReport staged = await service.StageAsync(new ReportRequest(trigger), ct);

        // Start the optional extras from their own defaults (--logs,
        // --older-logs and --legacy-logs flip theirs on); excluded items are
        // never chosen.
        HashSet<string> chosen = staged.Items
            .Where(i => i.State != ReportItemState.Excluded
                && !(!i.AlwaysIncluded && !i.IncludedByDefault
                    && !(options.Logs && i.Id == "logs")
                    && !(options.OlderLogs && i.Id == "logs-older")
                    && !(options.LegacyLogs && i.Id == "logs-legacy")))
            .Select(i => i.Id)
            .ToHashSet(StringComparer.Ordinal);

        // A missing --message becomes empty text, which the description size below shows as blank.
        ReportBundle bundle = await service.BuildBundleAsync(
            staged, options.Message ?? string.Empty, chosen, ct);

        string? savedTo = null;
        if (!string.IsNullOrEmpty(options.SavePath))
        {
            await service.SaveCopyAsync(bundle, options.SavePath, ct);
            // The full path is resolved after the save, so relative paths print as where the copy
            // actually landed.
            savedTo = Path.GetFullPath(options.SavePath);
        }

        // With --json and no send (or sending disabled), no preview is written at all; the JSON
        // object alone describes the bundle.
        if (!options.Json)
        {
            WriteSummary(output, staged, bundle, chosen, savedTo, options.Message);
        }
        else if (options.Send && !service.IsSendingDisabled)
        {
            // The JSON result object owns stdout: in a --send --json pipeline
            // the pipe must carry exactly that one object, so the human
            // preview goes to stderr instead.
            WriteSummary(error, staged, bundle, chosen, savedTo, options.Message);
        }

        ReportSendResult? sent = null;
        if (options.Send)
        {
            if (service.IsSendingDisabled)
            {
                // When sending is disabled no prompt is shown; the outcome is still recorded, so
                // JSON reports it and the exit code is 1.
                sent = new ReportSendResult(ReportSendOutcome.SendingDisabled);
            }
            else
            {
                // In JSON mode stdout carries only the result object, so the warning and prompt go
                // to stderr alongside the preview.
                TextWriter prompt = options.Json ? error : output;
                bool secret = ReportDescription.LooksLikeSecret(options.Message);
                if (secret)
                {
                    await prompt.WriteLineAsync(SecretWarningLine);
                }

                // Write plus an explicit flush keeps the answer on the prompt's line and makes the
                // prompt visible before the blocking read.
                await prompt.WriteAsync(secret ? SecretConfirmPrompt : ConfirmPrompt);
                await prompt.FlushAsync(ct);
                // A null read (end of input, e.g. a closed stdin) leaves typed null, which matches
                // neither reply, so it counts as a no.
                string? typed = (await input.ReadLineAsync(ct))?.Trim().ToLowerInvariant();

                // Secret text needs the phrase, spelled out: the ordinary
                // prompt's default (Enter) must never send a token.
                bool confirmed = secret
                    ? typed == SendAnyway
                    : typed is "y" or "yes";

                if (confirmed)
                {
                    sent = await service.SendAsync(bundle, ct);
                }
            }
        }

        if (options.Json)
        {
            CliOutput.Write(new
            {
                reportId = bundle.ReportId,
                reference = bundle.Reference,
                scrubContext = staged.ScrubContextSource,
                folder = staged.Folder,
                bundle = new { path = bundle.ZipPath, bytes = bundle.Bytes, sha256 = bundle.Sha256Hex },
                sections = staged.Items
                    .Select(i => new
                    {
                        id = i.Id,
                        title = i.Title,
                        included = bundle.IncludedItemIds.Contains(i.Id),
                        state = i.State.ToString(),
                        bytes = i.Bytes,
                        statsSummary = i.StatsSummary,
                    })
                    .ToList(),
                excludedByCanary = bundle.ExcludedByCanary,
                savedTo,
                sendResult = sent is null
                    ? null
                    : new { outcome = sent.Outcome.ToString(), reference = sent.Reference, retentionDays = sent.RetentionDays },
            }, json: true, output);
        }

        if (!options.Send)
        {
            if (!options.Json)
            {
                output.WriteLine("Nothing was sent. To review it and send it, run: zensavex report --send");
            }

            return 0;
        }

        // Reached with --send only when the person declined, so a decline exits 0 rather than as a
        // failure.
        if (sent is null)
        {
            if (!options.Json)
            {
                output.WriteLine("Nothing was sent.");
            }

            return 0;
        }

        // Describe runs for every outcome; success prints to stdout unless JSON, failures always
        // go to stderr, since JSON already carries the outcome.
        string message = Describe(sent, bundle);
        if (sent.Succeeded)
        {
            if (!options.Json)
            {
                output.WriteLine(message);
            }

            return 0;
        }

        CliOutput.Error(message, error);
        return 1;
    }

    private static void WriteSummary(
        TextWriter output,
        StagedReport staged,
        ReportBundle bundle,
        IReadOnlySet<string> chosen,
        string? savedTo,
        string? message)
    {
        output.WriteLine("Zensavex problem report " + bundle.Reference + " — personal details removed, nothing sent yet.");
        output.WriteLine();
        foreach (ReportItem item in staged.Items)
        {
            // "!" marks an item that could not be cleaned, "x" one actually in the bundle; the box
            // reads the bundle's ids rather than the chosen set.
            string box = item.State == ReportItemState.Excluded
                ? "!"
                : bundle.IncludedItemIds.Contains(item.Id) ? "x" : " ";

            // The description's size is its typed text; files' sizes are the
            // cleaned bytes written into the bundle.
            string size = item.State == ReportItemState.Excluded
                ? string.Empty
                : item.Id == "description"
                    ? string.IsNullOrEmpty(message) ? string.Empty : Size(Encoding.UTF8.GetByteCount(message))
                    : Size(item.Bytes);

            output.WriteLine($"  [{box}] {item.Title,-36} {size,9}");
            if (item.State == ReportItemState.Excluded)
            {
                output.WriteLine("        Not included: couldn't be cleaned safely.");
            }
            else if (item.State == ReportItemState.Uncertain)
            {
                output.WriteLine("        Zensavex couldn't confidently clean some lines — preview before including.");
            }

            string? stats = item.StatsSummary;
            if (stats is not null && item.State != ReportItemState.Excluded)
            {
                output.WriteLine("        " + stats);
            }

            // Always-included items never get a "Not included" line, and the hint names the flag
            // that would add each log section.
            if (!chosen.Contains(item.Id) && item.State != ReportItemState.Excluded && !item.AlwaysIncluded)
            {
                output.WriteLine(item.Id switch
                {
                    "logs" => "        Not included (add --logs).",
                    "logs-older" => "        Not included (add --older-logs).",
                    "logs-legacy" => "        Not included (add --legacy-logs).",
                    _ => "        Not included.",
                });
            }
        }

        // The verbatim-text notice is about what this report contains, so it
        // reports what was written — the preview and --save alike.
        if (ReportDescription.LooksLikeSecret(message))
        {
            output.WriteLine();
            output.WriteLine(SecretWarningLine);
        }

        output.WriteLine();
        output.WriteLine("Literals from: " + staged.ScrubContextSource);
        output.WriteLine("Files:         " + staged.Folder);
        output.WriteLine($"Bundle:        {bundle.ZipPath} ({Size(bundle.Bytes)})");
        if (savedTo is not null)
        {
            output.WriteLine("Saved to:      " + savedTo);
        }

        output.WriteLine("Never sent: your code or file contents, prompts and agent chats, commit messages, passwords or tokens, the Zensavex database.");
    }

    /// <summary>One honest line per send outcome; the id is always named so the person can mention it.</summary>
    internal static string Describe(ReportSendResult result, ReportBundle bundle)
    {
        // Accepted and Duplicate both count as sent; the server's reference is preferred, falling
        // back to the bundle's own.
        return result.Outcome switch
        {
            ReportSendOutcome.Accepted or ReportSendOutcome.Duplicate =>
                "Report sent — thank you. Report ID " + (result.Reference ?? bundle.Reference)
                + ". Mention this ID if you follow up or want the report deleted.",
            ReportSendOutcome.Failed => "Couldn't send the report — nothing was uploaded.",
            ReportSendOutcome.TooLarge => "Too large — save the report (--save) and attach it instead.",
            ReportSendOutcome.TooManyRecently => "Too many reports right now — try again in a few minutes.",
            ReportSendOutcome.SendingDisabled => "Sending reports is turned off right now. Save it instead with --save <file>.",
            ReportSendOutcome.UpdateRequired => "Update Zensavex to send reports.",
            ReportSendOutcome.Canceled => "Canceled — nothing was sent.",
            _ => "Couldn't send the report right now — try again later.",
        };
    }

    /// <summary>
    /// Binary units with one optional decimal in invariant culture: 1536 bytes gives "1.5 KB", 1024
    /// gives "1 KB", 1023 gives "1023 B".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:0.#} KB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):0.#} MB"),
    };

    /// <summary>
    /// Logs and LegacyLogs default to false, so callers built before those flags existed still
    /// compile.
    /// </summary>
    internal sealed record Options(
        string? Message,
        bool OlderLogs,
        string? SavePath,
        bool Json,
        bool Send,
        bool SelfTest,
        bool Logs = false,
        bool LegacyLogs = false);
}
