namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// A running Claude Code session as reported by <c>sessions listen</c>
/// (cloud-sessions-spec §4.3): the session id and the browse URL
/// (<c>https://claude.ai/code/{sessionId}</c>) the host opens in the system
/// browser.
/// </summary>
public sealed record CloudSessionRef(string SessionId, string Url);
