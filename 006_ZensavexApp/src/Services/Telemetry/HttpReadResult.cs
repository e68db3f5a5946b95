namespace Zensavex.App.Services.Telemetry;

/// <summary>The result of reading an HTTP request.</summary>
internal sealed record HttpReadResult(HttpReadOutcome Outcome, HttpRequestHead? Head = null,
    byte[]? Body = null, bool BodyDiscarded = false);
