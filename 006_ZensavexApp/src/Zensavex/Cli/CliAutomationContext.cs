/*
 * Bundles the process inputs commands read as replaceable delegates: the environment lookup, data
 * root, clock, standard input, working directory and output writers. Default wires them to the
 * real process and console.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.Cli;

internal sealed record CliAutomationContext(
    Func<string, string?> Environment,
    Func<string> DataRoot,
    TimeProvider Clock,
    Func<Stream> OpenStandardInput,
    Func<string> CurrentDirectory,
    Func<TextWriter> Out,
    Func<TextWriter> Error)
{
    public static CliAutomationContext Default { get; } = new(
        System.Environment.GetEnvironmentVariable,
        CliPaths.GetDefaultDataDirectory,
        TimeProvider.System,
        Console.OpenStandardInput,
        Directory.GetCurrentDirectory,
        () => Console.Out,
        () => Console.Error);

    public string? Read(string name)
    {
        var value = Environment(name);
        // Blank or whitespace-only values count as unset and return null; any other value is
        // trimmed, so "  x " gives "x".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
