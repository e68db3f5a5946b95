namespace Zensavex.App.Services.Telemetry;

/// <summary>The request line and headers of an HTTP request.</summary>
internal sealed record HttpRequestHead(string Method, string Target, IReadOnlyDictionary<string, string> Headers)
{
    /// <summary>
    /// Lookup follows the comparer the dictionary was built with; nothing here folds case on its
    /// own.
    /// </summary>
    public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

    /// <summary>The target without its query string.</summary>
    public string Path
    {
        get
        {
            // Only the first '?' splits, so a '?' inside the query stays with the query; "/a?b?c"
            // gives "/a".
            var query = Target.IndexOf('?');
            return query >= 0 ? Target[..query] : Target;
        }
    }
}
