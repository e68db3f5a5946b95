namespace Zensavex.Domain.ValueObjects;

/// <summary>A handle to a cloud session, plus the URL it is reached at.</summary>
public sealed record CloudSessionRef(string SessionId, string Url);
