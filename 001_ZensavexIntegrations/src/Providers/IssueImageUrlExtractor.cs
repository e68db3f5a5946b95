using System.Text.RegularExpressions;
using Zensavex.Domain.Dto;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// The images an issue body shows: Markdown images <c>![alt](url "title")</c> and HTML
/// <c>&lt;img src=...&gt;</c> tags, absolute http(s) URLs only, each URL once, in order of appearance.
/// </summary>
internal static partial class IssueImageUrlExtractor
{
    /// <summary>
    /// The URL stops at whitespace, ")" or "&gt;", so a URL holding ")" is cut short there. An
    /// optional quoted or bracketed title is skipped.
    /// </summary>
    [GeneratedRegex(@"!\[(?<alt>[^\]]*)\]\(\s*<?(?<url>[^\s)>]+)>?(?:\s+[""'(][^)]*)?\)", RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownImage();

    [GeneratedRegex(@"<img\b[^>]*?\bsrc\s*=\s*[""'](?<url>[^""']+)[""'][^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlImage();

    [GeneratedRegex(@"\balt\s*=\s*[""'](?<alt>[^""']*)[""']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlAlt();

    public static IReadOnlyList<IssueImageRef> FromMarkdown(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<IssueImageRef>();

        var found = new List<(int Index, IssueImageRef Image)>();
        foreach (Match m in MarkdownImage().Matches(text))
            found.Add((m.Index, new IssueImageRef(m.Groups["url"].Value, m.Groups["alt"].Value)));
        foreach (Match m in HtmlImage().Matches(text))
        {
            // The alt is searched only inside the matched tag.
            var alt = HtmlAlt().Match(m.Value);
            // Only HTML src values are entity-decoded: &amp; becomes &. Markdown URLs stay as
            // written.
            found.Add((m.Index, new IssueImageRef(System.Net.WebUtility.HtmlDecode(m.Groups["url"].Value), alt.Success ? alt.Groups["alt"].Value : string.Empty)));
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var images = new List<IssueImageRef>();
        foreach (var (_, image) in found.OrderBy(f => f.Index))
        {
            if (!Uri.TryCreate(image.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) continue;
            // Deduplication is by exact string, and the first occurrence keeps its alt. Relative
            // URLs were already dropped.
            if (seen.Add(image.Url)) images.Add(image);
        }
        return images;
    }
}
