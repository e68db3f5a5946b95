using System;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// One captured Anthropic request, expressed tracker-free. Parsed from the OTLP line
/// Claude emits; the aggregator writes one Measurement from this record via
/// <see cref="ClaudeMeasurementBuilder"/>.
/// </summary>
public sealed record ClaudeApiRequestEvent(
    string SessionId,
    string LaunchId,
    string Token,
    DateTime TimestampUtc,
    string Model,
    ClaudeTokenTotals Tokens,
    double? CostUsd,
    string QuerySource,
    string WorkflowRunId,
    string WorkflowName,
    string RequestId,
    string? AgentId = null);

/// <summary>
/// Per-run rollup surfaced by <see cref="IClaudeTelemetryService.GetRunsAsync"/>. Tokens,
/// cost, and call count summed across the run's Measurements.
/// </summary>
public sealed record ClaudeTelemetryRun(
    string RunId,
    string Name,
    ClaudeTokenTotals Tokens,
    double CostUsd,
    int ApiCalls);

/// <summary>
/// Per-launch rollup — one launch is one Claude Code process (including every
/// <c>--resume</c> relaunch). Tokens / cost / API-call count are summed across the
/// launch's Measurement rows; <see cref="SessionIds"/> collects every distinct
/// session id that fired under this launch (usually one, but can be many under
/// subagent workflows). <see cref="Skipped"/> is denormalised from the launch row
/// so callers can filter without a second query.
/// </summary>
public sealed record ClaudeTelemetryLaunch(
    string LaunchId,
    string Token,
    string WorktreePath,
    string TabKey,
    string RawCommand,
    bool Resumed,
    string ResumeSessionId,
    DateTime StartedAtUtc,
    TelemetrySkipReason Skipped = TelemetrySkipReason.None);
