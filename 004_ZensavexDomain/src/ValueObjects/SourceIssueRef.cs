/*
 * Identifies a provider issue; Label renders number 42 and title Fix as "#42 Fix".
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.ValueObjects;

public sealed record SourceIssueRef(
    ProviderKind Provider,
    int Number,
    string Title,
    string Url)
{
    public string Label => FormatLabel(Number, Title);

    /// <summary>
    /// A null number prints "# Fix".
    /// </summary>
    public static string FormatLabel(int? number, string title) =>
        $"#{number} {title}";
}
