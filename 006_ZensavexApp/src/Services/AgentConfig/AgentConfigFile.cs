using System.Text;
using System.Text.Json;

namespace Zensavex.App.Services.AgentConfig;

/// <summary>
/// Bounded, single-open reads for user-supplied agent configuration files
/// — self-parsed, so nothing here executes the file's CLI.
/// </summary>
internal static class AgentConfigFile
{
    /// <summary>
    /// Comments are skipped and trailing commas allowed so JSONC-style config files parse; MaxDepth
    /// caps nesting at 64 levels.
    /// </summary>
    public static readonly JsonDocumentOptions JsoncOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        MaxDepth = 64
    };

    /// <summary>Credential vaults are never read, even on an explicit request.</summary>
    public static bool IsForbidden(string path)
    {
        // Matching is on the file name alone, case-insensitively, so these names are refused in
        // any directory.
        var name = Path.GetFileName(path);
        return name.Equals(".credentials.json", StringComparison.OrdinalIgnoreCase)
            || name.Equals("auth.json", StringComparison.OrdinalIgnoreCase)
            || name.Equals("mcp-auth.json", StringComparison.OrdinalIgnoreCase);
    }

    public static ConfigRead Read(string path, long maxBytes)
    {
        if (IsForbidden(path))
            return new ConfigRead(ConfigReadStatus.Forbidden);

        try
        {
            // Missing, or a broken link, are indistinguishable to .NET — and the
            // difference is the whole point: an absent file is a normal state,
            // a link pointing nowhere is not.
            if (!File.Exists(path))
            {
                // A non-null LinkTarget means a link exists but points nowhere; only a truly
                // absent path is Missing.
                return new FileInfo(path).LinkTarget is null
                    ? ConfigRead.Missing
                    : new ConfigRead(ConfigReadStatus.Unreadable);
            }

            // Sharing ReadWrite and Delete means this open does not block a writer or a deleter
            // holding the file.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            // Re-check size on the open handle, never trusting an earlier stat.
            if (stream.Length > maxBytes)
                return new ConfigRead(ConfigReadStatus.TooLarge);

            // A byte order mark, when present, overrides the UTF-8 default.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return new ConfigRead(ConfigReadStatus.Ok, reader.ReadToEnd());
        }
        catch (FileNotFoundException)
        {
            // Covers the file vanishing between the Exists check and the open.
            return ConfigRead.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return ConfigRead.Missing;
        }
        catch (UnauthorizedAccessException)
        {
            return new ConfigRead(ConfigReadStatus.AccessDenied);
        }
        catch (Exception)
        {
            return new ConfigRead(ConfigReadStatus.Unreadable);
        }
    }

    /// <summary>
    /// Reads and parses once, with one stale-read retry — a writer
    /// may produce a truncated file mid-parse.
    /// </summary>
    public static ConfigReadStatus ReadJson(string path, long maxBytes, out JsonDocument? document,
        Func<string, ConfigRead>? read = null)
    {
        document = null;
        // Only the default reader applies maxBytes; a supplied read must enforce its own limit.
        read ??= p => Read(p, maxBytes);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var read1 = read(path);
            // Read failures return at once; only a parse failure is retried.
            if (read1.Status != ConfigReadStatus.Ok)
                return read1.Status;
            try
            {
                document = JsonDocument.Parse(read1.Text!, JsoncOptions);
                return ConfigReadStatus.Ok;
            }
            catch (JsonException)
            {
                // Sleeps only after the first failure, so there are at most two reads and one 150
                // ms pause.
                if (attempt == 0)
                    Thread.Sleep(150);
            }
        }
        // Two failed parses report Unreadable, the same status as an I/O failure.
        return ConfigReadStatus.Unreadable;
    }
}

internal sealed record ConfigRead(ConfigReadStatus Status, string? Text = null)
{
    /// <summary>An absent file is a normal state, not a failure.</summary>
    public static ConfigRead Missing { get; } = new(ConfigReadStatus.Missing);
}
