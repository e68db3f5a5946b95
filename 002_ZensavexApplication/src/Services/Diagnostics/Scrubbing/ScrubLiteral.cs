namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// One known-sensitive value the scrubber removes. The literal is the unit of
/// replacement: text containing it gets a stable placeholder in its place.
/// </summary>
public sealed record ScrubLiteral(string Value, LiteralKind Kind, LiteralSource Source = LiteralSource.Env);
