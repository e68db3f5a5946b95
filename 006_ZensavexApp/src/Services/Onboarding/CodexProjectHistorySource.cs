using System.Globalization;
using Zensavex.App.Services.AgentSessions;
using Zensavex.Application.Services.Onboarding;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// Lifts project sightings from Codex rollout files: each one carries its
/// working directory in the first record. Only those first lines are read,
/// never the bodies.
/// </summary>
internal sealed class CodexProjectHistorySource : IProjectHistorySource
{
    /// <summary>A first record larger than this is treated as a file that is
    /// not in the format, and skipped rather than reconstructed.</summary>
    internal const int DefaultMaxFirstLineBytes = 2 * 1024 * 1024;

    private const int ReadBytes = 64 * 1024;

    /// <inheritdoc />
    public ProjectHistoryKind Kind => ProjectHistoryKind.Codex;

    /// <summary>Longest first record this source will reconstruct.</summary>
    internal int MaxFirstLineBytes { get; init; } = DefaultMaxFirstLineBytes;

    /// <inheritdoc />
    public ProjectHistoryReadSummary Read(
        ProjectHistoryReadRequest request,
        Action<ProjectSighting> onSighting,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(onSighting);

        // A blank CodexHome falls back to the default Codex home.
        var sessionsRoot = CodexPaths.SessionsRoot(string.IsNullOrWhiteSpace(request.CodexHome)
            ? CodexPaths.Home
            : request.CodexHome!);

        var read = 0;
        var skipped = 0;
        var examined = 0;
        foreach (var file in NewestRollouts(sessionsRoot))
        {
            if (cancellationToken.IsCancellationRequested) break;
            // MaxFiles limits how many files are examined, skipped ones included, not how many
            // sightings are produced.
            if (examined >= request.MaxFiles) break;
            examined++;

            byte[]? first;
            try
            {
                first = ReadFirstLine(file, MaxFirstLineBytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skipped++;
                continue;
            }

            // A file with no first line within the cap, an unparsable record, or a record that is
            // not session_meta all count as skipped.
            if (first is null || !TryParseSessionMeta(first, out var cwd, out var at) || cwd is null)
            {
                skipped++;
                continue;
            }

            read++;
            onSighting(new ProjectSighting(cwd, at, ProjectHistoryKind.Codex));
        }

        return new ProjectHistoryReadSummary(read, skipped);
    }

    /// <summary>
    /// Rollout files of each day directory in descending ordinal order of
    /// their names, so no file is statted.
    /// </summary>
    private static IEnumerable<string> NewestRollouts(string sessionsRoot)
    {
        foreach (var day in CodexSessionLocator.EnumerateDayDirectories(sessionsRoot))
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(day, "rollout-*.jsonl", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // Sorting in descending ordinal order of the full path puts later-named rollouts first
            // within each day directory.
            Array.Sort(files, (a, b) => StringComparer.Ordinal.Compare(b, a));
            foreach (var file in files) yield return file;
        }
    }

    /// <summary>
    /// Reads the file's first line and no further. Returns null when no
    /// complete line appears within the cap, so a file that is not in the
    /// expected format is skipped rather than read to its end.
    /// </summary>
    internal static byte[]? ReadFirstLine(string path, int maxBytes)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 1, FileOptions.SequentialScan);

        // The buffer is one byte larger than the cap, so a line of exactly maxBytes can still find
        // its newline. With a 2 MiB cap, the first read is only 64 KiB.
        var buffer = new byte[Math.Min(ReadBytes, maxBytes + 1)];
        var filled = 0;

        while (true)
        {
            if (filled == buffer.Length)
            {
                // Grow only while the line is still incomplete and under the
                // cap, so the common case reads a single, small chunk.
                if (buffer.Length > maxBytes) return null;
                // The new size is computed in long arithmetic so that doubling near the cap cannot
                // overflow int.
                Array.Resize(ref buffer, (int)Math.Min(buffer.Length * 2L, maxBytes + 1L));
            }

            var read = stream.Read(buffer, filled, buffer.Length - filled);
            if (read == 0)
            {
                // A file without a newline at the end is taken whole, provided it stays within the
                // cap.
                return filled > maxBytes ? null : buffer[..filled];
            }

            // The search covers only the bytes just read. Earlier bytes have already been checked
            // and held no newline.
            var newline = Array.IndexOf(buffer, (byte)'\n', filled, read);
            filled += read;
            if (newline < 0) continue;

            return newline > maxBytes ? null : buffer[..newline];
        }
    }

    /// <summary>
    /// Reads just the session's working directory and creation time from its
    /// first record, skipping the rest as a structure without materialising
    /// it.
    /// </summary>
    /// <remarks>Internal so that a miniature file can be inspected leaf by
    /// leaf. Only <paramref name="onValueRead"/> observes reads, and it is a
    /// test seam; nothing production passes it, so it costs nothing here.</remarks>
    internal static bool TryParseSessionMeta(
        ReadOnlySpan<byte> line,
        out string? cwd,
        out DateTimeOffset? at,
        Action<string>? onValueRead = null)
    {
        cwd = null;
        at = null;
        var metaTimestamp = (DateTimeOffset?)null;
        var isMeta = false;

        try
        {
        var reader = new System.Text.Json.Utf8JsonReader(ClaudeProjectHistorySource.WithoutBom(line), isFinalBlock: true, default);

        if (!reader.Read() || reader.TokenType != System.Text.Json.JsonTokenType.StartObject) return false;

        while (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
        {
            if (reader.ValueTextEquals("type"u8))
            {
                reader.Read();
                if (reader.TokenType == System.Text.Json.JsonTokenType.String)
                {
                    onValueRead?.Invoke("type");
                    isMeta = reader.ValueTextEquals("session_meta"u8);
                }
                else
                {
                    reader.Skip();
                }
            }
            else if (reader.ValueTextEquals("timestamp"u8))
            {
                reader.Read();
                // A timestamp that cannot be parsed leaves the previous value unchanged.
                at = ReadTimestamp(ref reader, onValueRead) ?? at;
            }
            else if (reader.ValueTextEquals("payload"u8))
            {
                reader.Read();
                if (reader.TokenType != System.Text.Json.JsonTokenType.StartObject)
                {
                    reader.Skip();
                    continue;
                }

                while (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
                {
                    if (reader.ValueTextEquals("cwd"u8))
                    {
                        reader.Read();
                        if (reader.TokenType == System.Text.Json.JsonTokenType.String)
                        {
                            onValueRead?.Invoke("cwd");
                            cwd = reader.GetString();
                        }
                        else
                        {
                            reader.Skip();
                        }
                    }
                    else if (reader.ValueTextEquals("timestamp"u8))
                    {
                        reader.Read();
                        var payloadTimestamp = ReadTimestamp(ref reader, onValueRead);
                        metaTimestamp = payloadTimestamp ?? metaTimestamp;
                    }
                    else
                    {
                        reader.Read();
                        reader.Skip();
                    }
                }
            }
            else
            {
                reader.Read();
                reader.Skip();
            }
        }

        if (reader.TokenType != System.Text.Json.JsonTokenType.EndObject)
        {
            return Fail(out cwd, out at);
        }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            return Fail(out cwd, out at);
        }

        // Anything the first record is not — a different record made the first
        // line, or it carried no directory — is not a sighting; another
        // session's cwd must not become one.
        if (!isMeta || string.IsNullOrWhiteSpace(cwd)) return Fail(out cwd, out at);

        // The record's own timestamp wins. The timestamp inside the payload is used only when the
        // top-level one is missing or cannot be parsed.
        at ??= metaTimestamp;
        return true;
    }

    /// <summary>
    /// A timestamp the reader cannot parse is a timestamp it does not have, not
    /// a reason to discard the working directory beside it.
    /// </summary>
    private static DateTimeOffset? ReadTimestamp(
        ref System.Text.Json.Utf8JsonReader reader,
        Action<string>? onValueRead)
    {
        if (reader.TokenType != System.Text.Json.JsonTokenType.String)
        {
            reader.Skip();
            return null;
        }

        onValueRead?.Invoke("timestamp");
        return DateTimeOffset.TryParse(
            reader.GetString(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : null;
    }

    private static bool Fail(out string? cwd, out DateTimeOffset? at)
    {
        cwd = null;
        at = null;
        return false;
    }
}
