using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Zensavex.Domain.Dto.Catalog;
using Zensavex.Integrations.Http;

namespace Zensavex.Integrations.Catalog;

/// <summary>The bounded reads, the shape classifier and the leniency-clamped accessors the four fetchers share.</summary>
/// <remarks>
/// Internal, not public: these are the mechanics the fetchers lean on, not part of the connector's surface.
/// A numeric element is clamped or dropped before it is read ("dropping the one bad item" needs the count it
/// would have become), never thrown across: an exception there is not something the fetcher's caller can tell
/// from a stale feed.
/// </remarks>
internal static class CatalogFetchSupport
{
    /// <summary>The wire tokens of the details a fetcher names itself.</summary>
    /// <remarks>
    /// These are the specification's own strings, used both where a fetcher names a detail itself and by
    /// <see cref="DetailOf"/>, which falls back to <see cref="Enum.ToString()"/> for an outcome it has no token for.
    /// </remarks>
    public const string TimedOutDetail = "timed out";

    public const string TooLargeDetail = "too large";

    public const string ShapeDetail = "unexpected shape";

    /// <summary>Reads up to <paramref name="maxBytes"/> of <paramref name="content"/>, refusing the rest.</summary>
    /// <returns>The body, or <see langword="null"/> when it would not have fit.</returns>
    /// <remarks>
    /// The declared length answers the "too large" question without reading anything, and a streamed one is
    /// bounded as it goes: a feed advertised at two megabytes and chunked a terabyte later costs the receive
    /// path the same two megabytes. The caller parses the returned bytes itself, rather than handing them a live
    /// <see cref="Stream"/> back, and so holds no handle that the catalog-side copy then outlives.
    /// </remarks>
    public static async Task<(byte[]? Bytes, bool TooLarge)> ReadCappedAsync(
        HttpContent content, long maxBytes, CancellationToken cancellationToken)
    {
        // A declared length over the cap is refused before any byte is read; an absent header
        // falls through to the streamed bound below.
        if (content.Headers.ContentLength is { } declared && declared > maxBytes)
        {
            return (null, true);
        }
        await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream buffer = new();
        // An 81920-byte chunk keeps each read below the large object heap threshold, which is
        // 85000 bytes.
        byte[] chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check runs before the write, so the buffer never holds more than maxBytes; a
            // body of exactly maxBytes still fits.
            if (buffer.Length + read > maxBytes)
            {
                return (null, true);
            }
            buffer.Write(chunk, 0, read);
        }
        // An empty body returns an empty array with TooLarge false, not null, so the caller can
        // tell it from an oversized one.
        return (buffer.ToArray(), false);
    }

    /// <summary>
    /// Parses the bytes as JSON under the depth bound — a hostile document nested past it fails here
    /// rather than overflowing a receive-path stack.
    /// </summary>
    public static JsonDocument? TryParse(byte[] bytes)
    {
        try
        {
            // The MaxDepth option makes a too-deep document throw JsonException, which this catch
            // turns into null like any other malformed input.
            return JsonDocument.Parse(bytes, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The outcome an exception reports for a feed, by what <see cref="CatalogHttp"/> lets into the pipeline at
    /// all — not by what the OS later calls the connection.
    /// </summary>
    /// <remarks>
    /// A request the guards refused reports as refused, a body that would not parse as an unexpected shape, and
    /// everything else as offline.
    /// </remarks>
    public static CatalogFetchOutcome Classify(Exception exception)
    {
        // An exception re-wrapped along the way still names the guard it came out of: this walks the chain
        // before settling for "offline".
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Refusals are checked before the JSON case, and each link of the chain is tested
            // against both, so the outermost matching exception decides.
            if (current is CatalogRequestRefusedException or BlockedAddressException)
            {
                return CatalogFetchOutcome.Refused;
            }
            if (current is JsonException)
            {
                return CatalogFetchOutcome.ShapeChanged;
            }
        }
        // A null inner chain, or one with no recognised type, reports offline.
        return CatalogFetchOutcome.Offline;
    }

    /// <summary>
    /// The detail token for an outcome, from the outcome rather than from whichever exception type the guard
    /// threw.
    /// </summary>
    /// <remarks>
    /// Each outcome listed has a wire token of its own; any other falls back to its name.
    /// </remarks>
    public static string DetailOf(CatalogFetchOutcome outcome) => outcome switch
    {
        CatalogFetchOutcome.Refused => "refused",
        CatalogFetchOutcome.Offline => "offline",
        CatalogFetchOutcome.ShapeChanged => ShapeDetail,
        CatalogFetchOutcome.TimedOut => TimedOutDetail,
        CatalogFetchOutcome.TooLarge => TooLargeDetail,
        _ => outcome.ToString(),
    };

    /// <summary>A refused status, named by its number wherever it has no catalog-side row of its own.</summary>
    public static string StatusDetail(HttpStatusCode status) =>
        ((int)status).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a document's ETag may be sent back as an <c>If-None-Match</c> — plausible, and carrying no byte a
    /// newline or a control character could smuggle a second header in on.
    /// </summary>
    public static bool IsSendableETag(string? etag) =>
        !string.IsNullOrWhiteSpace(etag) && etag.Length is >= 1 and <= 256
        && etag.All(static character => character is >= ' ' and <= '~');

    /// <summary>
    /// The header's ToString keeps the quotes and any W/ prefix, so the value can be sent back as
    /// it came.
    /// </summary>
    public static string? ETagOf(HttpResponseMessage response) => response.Headers.ETag?.ToString();

    /// <summary>The named property, or <see langword="null"/> when <paramref name="obj"/> is not an object or lacks it.</summary>
    public static JsonElement? Prop(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement value)
            ? value : null;

    /// <summary>A string member, or <see langword="null"/> — a number where a string was expected is not one.</summary>
    public static string? Str(JsonElement obj, string name)
        => Prop(obj, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>An object member, or <see langword="null"/>.</summary>
    public static JsonElement? Obj(JsonElement obj, string name)
        => Prop(obj, name) is { ValueKind: JsonValueKind.Object } value ? value : null;

    /// <summary>An array member, or <see langword="null"/>.</summary>
    public static JsonElement? Arr(JsonElement obj, string name)
        => Prop(obj, name) is { ValueKind: JsonValueKind.Array } value ? value : null;

    /// <summary>
    /// An integral number, tolerating a float spelling of one (<c>2.0</c>) and refusing a fractional or
    /// out-of-range value rather than truncating it into a count.
    /// </summary>
    public static long? Long(JsonElement obj, string name)
    {
        if (Prop(obj, name) is not { ValueKind: JsonValueKind.Number } value)
        {
            return null;
        }
        // An integer spelling that fits in a long is returned as is; everything else goes through
        // the double path.
        if (value.TryGetInt64(out long integer))
        {
            return integer;
        }
        // A float spelling of the same count (2.0) parses, but only fractionless: a rounding is a truncation
        // wearing a different name.
        if (!value.TryGetDouble(out double floating) || double.IsNaN(floating)
            || double.IsInfinity(floating) || Math.Abs(floating) >= long.MaxValue
            || Math.Floor(floating) != floating)
        {
            // For example 2.5 is refused here, while 2.0 passes on; anything at or beyond
            // ±long.MaxValue is refused before the cast could overflow.
            return null;
        }
        // The value is already whole at this point, so the rounding changes nothing and only the
        // cast matters.
        return (long)Math.Round(floating);
    }

    /// <summary>
    /// An integer, refusing an out-of-range one — the anti-hijack marker is compared, not cast, so 2^32 over the
    /// wire can never read as some smaller protocol version.
    /// </summary>
    public static int? Int(JsonElement obj, string name)
        => Long(obj, name) is { } value and >= int.MinValue and <= int.MaxValue ? (int)value : null;

    /// <summary>
    /// A timestamp, UTC-assumed when it carries no offset: the same document has to read however it is set.
    /// </summary>
    public static DateTimeOffset? Date(JsonElement obj, string name)
        => Str(obj, name) is { } value
           && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal, out DateTimeOffset date)
            ? date : null;

    /// <summary>
    /// A display string — required, so an empty or blank one defaults nothing ("a missing or empty name renders
    /// as nothing").
    /// </summary>
    public static string? Text(JsonElement obj, string name)
        => Str(obj, name) is { } value && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// An optional web link, dropped when it is not an http(s) URL — a feed link is a citation, and every link
    /// this app actually opens is established anyway.
    /// </summary>
    public static string? WebUrl(JsonElement obj, string name)
    {
        // Blank strings are already null here, so an empty link is dropped before URI parsing.
        string? value = Text(obj, name);
        // A relative or scheme-less string fails the absolute parse and is dropped; the original
        // text is returned, not the normalised URI.
        return value is not null && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
                                 && uri.Scheme is "https" or "http"
            ? value : null;
    }

    /// <summary>The depth bound as a parser option.</summary>
    private static readonly JsonDocumentOptions JsonOptions = new() { MaxDepth = 64 };
}
