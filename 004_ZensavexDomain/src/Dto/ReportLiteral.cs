namespace Zensavex.Domain.Dto;

/// <summary>
/// A single rendered literal: a value together with the kind of span it is
/// rendered as.
/// </summary>
public sealed record ReportLiteral(string Value, ReportLiteralKind Kind);
