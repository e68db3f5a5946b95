using System.Text.Json;
using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Cli.Output;

/// <summary>
/// Output/error/verbose helpers shared by every CLI handler (spec
/// <c>09-cli.md</c>): <c>--json</c> emits a single machine-readable JSON
/// object; human output goes to stdout; errors and trace lines go to stderr.
/// </summary>
internal static class CliOutput
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// In JSON mode null serializes as "null"; in plain mode null prints nothing and other objects
    /// print via ToString.
    /// </summary>
    public static void Write(object? payload, bool json, TextWriter? writer = null)
    {
        writer ??= Console.Out;
        if (json)
        {
            writer.WriteLine(JsonSerializer.Serialize(payload, JsonOpts));
            return;
        }
        // A string is also IEnumerable of char, so this check must precede the sequence case to
        // print it whole.
        if (payload is string str)
        {
            writer.WriteLine(str);
            return;
        }
        if (payload is IEnumerable<string> strings)
        {
            foreach (var s in strings)
            {
                writer.WriteLine(s);
            }
            return;
        }
        if (payload is not null)
        {
            writer.WriteLine(payload);
        }
    }

    public static void Error(string message, TextWriter? writer = null)
        => (writer ?? Console.Error).WriteLine($"zensavex: {message}");

    public static void Trace(bool verbose, string message, TextWriter? writer = null)
    {
        if (!verbose)
        {
            return;
        }
        (writer ?? Console.Error).WriteLine($"zensavex: {message}");
    }

    /// <summary>
    /// Maps a shared-backend <see cref="IpcError"/> onto the CLI error
    /// exit-code contract: <c>not_found</c> → 1, <c>bad_request</c> → 2,
    /// <c>cancelled</c> → 130, anything else → 2. The structured error
    /// message is surfaced verbatim.
    /// </summary>
    public static int MapIpcError(IpcError error, TextWriter? writer = null)
    {
        Error(error.Message, writer);
        // Unknown codes fall back to 2, the same as bad_request; 130 matches the conventional exit
        // code for an interrupted process.
        return error.Code switch
        {
            "not_found" => 1,
            "bad_request" => 2,
            "cancelled" => 130,
            _ => 2,
        };
    }
}
