namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>A span of text that has been scanned for secrets, keys, emails and search queries.</summary>
/// <param name="Text">The text with every detected span replaced by <c>[REDACTED]</c> or <c>[NOT-A-KEY]</c>.</param>
/// <param name="MaskedShare">
/// The fraction of the <b>original</b> characters that were masked -- never a ratio of masked spans to all
/// spans, which a document of many small hits would drive to 1.0 while masking almost nothing.
/// </param>
public readonly record struct RedactedText(string Text, double MaskedShare)
{
    /// <summary>Above this share of masked characters a text is redactions wall-to-wall, not an example.</summary>
    public const double MaxMaskedShare = 0.4;

    /// <summary>False when too much of the text was masked for it to carry any signal.</summary>
    public bool UsableAsExample => MaskedShare <= MaxMaskedShare;
}
