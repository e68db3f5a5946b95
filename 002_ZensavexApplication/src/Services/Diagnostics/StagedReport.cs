using System;
using System.Collections.Generic;
using System.IO;
using Zensavex.Application.Services.Diagnostics.Scrubbing;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// One finding as shown on the listing screen: its label, detail, inclusion
/// flags, and the sizes returned when it was staged.
/// </summary>
public sealed record ReportItem(
    string Id,
    string Title,
    string Detail,
    bool AlwaysIncluded,
    bool IncludedByDefault,
    ReportItemState State,
    long Bytes,
    string StatsSummary,
    IReadOnlyList<string> Files);

/// <summary>
/// Everything a Prepare produced — what the flow holds onto between showing
/// the preview and sending. File names in <see cref="ReportItem.Files"/> are
/// relative to <see cref="Folder"/>.
/// </summary>
public sealed record StagedReport(
    ReportTrigger Trigger,
    string Folder,
    IReadOnlyList<ReportItem> Items,
    string ScrubContextSource)
{
    /// <summary>
    /// Joins with Path.Combine, so a file name that is itself a rooted path replaces Folder rather
    /// than landing under it.
    /// </summary>
    public string PathOf(string file) => Path.Combine(Folder, file);

    /// <summary>
    /// The scrub context to apply when the report is packed.
    /// </summary>
    public ScrubContext Scrub { get; init; }
}

/// <summary>
/// A bundle on disk, ready to send. The Reference is what the player is shown
/// for the rest of the session.
/// </summary>
public sealed record ReportBundle(
    string ReportId,
    string Reference,
    string ZipPath,
    string Sha256Hex,
    long Bytes,
    IReadOnlyList<string> IncludedItemIds,
    IReadOnlyList<string> ExcludedByCanary);

/// <summary>
/// The outcome of sending a report. <c>Accepted</c> and <c>Duplicate</c>
/// count as success.
/// </summary>
public sealed record ReportSendResult(
    ReportSendOutcome Outcome,
    string? Reference = null,
    int? RetentionDays = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Duplicate counts as success, so a resend of a report the service already holds is treated
    /// the same as a first acceptance.
    /// </summary>
    public bool Succeeded => Outcome is ReportSendOutcome.Accepted or ReportSendOutcome.Duplicate;

    /// <summary>
    /// Set with an initializer rather than the constructor, so a result built from the outcome
    /// alone leaves it null; read it with a null check.
    /// </summary>
    public ReportBundle? Bundle { get; init; }
}
