using System.Collections.Concurrent;
using System.Threading.Channels;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>Latest captured usage and tab location for a single Claude session.</summary>
public sealed record AgentSessionUsage(
    string SessionKey,
    string Cwd,
    string? TabId,
    StatuslineSnapshot? Statusline,
    HookSnapshot? Hook,
    DateTime LastSeenUtc);

/// <summary>The cwd an agent session was associated with before receiving a running-session update.</summary>
public sealed record AgentUsageChange(
    string NormalizedCwd,
    string SessionKey,
    string? TabId);

/// <summary>
/// One record per nested agent session; ParentSessionId is null when no parent session is known.
/// FirstSeenUtc and LastSeenUtc bracket the period it was observed, so LastSeenUtc should never
/// precede FirstSeenUtc.
/// </summary>
public sealed record NestedAgentSession(
    string SessionId,
    string? ParentSessionId,
    string? AgentKind,
    string? TabId,
    string? TranscriptPath,
    string Cwd,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc);
