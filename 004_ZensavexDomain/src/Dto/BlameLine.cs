/*
 * Carries one annotated source line with its commit, author, date and summary.
 */
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

public record BlameLine(
    int LineNumber,
    Sha Sha,
    string Author,
    DateTimeOffset Date,
    string Summary,
    string Content)
{
    /// <summary>
    /// Recomputed from Sha on every read rather than stored.
    /// </summary>
    public string ShortSha => Sha.Abbreviated(8);
}
