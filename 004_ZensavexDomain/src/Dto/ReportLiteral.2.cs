/*
 * Pairs a literal's text with its kind; the explicit constructor and Deconstruct let it be used
 * like a positional record.
 */
namespace Zensavex.Domain.Dto;

public sealed record ReportLiteral
{
    public string Value
    { get; init; }

    public ReportLiteralKind Kind
    { get; init; }

    public ReportLiteral(string Value, ReportLiteralKind Kind)
    {
        this.Value = Value;
        this.Kind = Kind;
    }

    /// <summary>
    /// Supports syntax such as var (value, kind) = literal.
    /// </summary>
    public void Deconstruct(out string Value, out ReportLiteralKind Kind)
    {
        Value = this.Value;
        Kind = this.Kind;
    }
}
