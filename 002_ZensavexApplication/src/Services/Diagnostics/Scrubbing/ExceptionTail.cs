using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// One extractor for exception text.
/// </summary>
/// <param name="Kind">Extractor flavor.</param>
/// <param name="Prefix">Prefix text the extractor is keyed on.</param>
/// <param name="Pattern">Regex used by the extractor.</param>
public sealed record ExceptionTail(
    ExceptionTailKind Kind,
    string Prefix,
    Regex Pattern);
