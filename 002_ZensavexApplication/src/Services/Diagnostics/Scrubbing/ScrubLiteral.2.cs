namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>Typed form of a literal's owner so call sites cannot pass
/// the wrong flavor.</summary>
public sealed record ScrubLiteral(
    string Value,
    LiteralKind Kind,
    LiteralSource Source = LiteralSource.Env);
