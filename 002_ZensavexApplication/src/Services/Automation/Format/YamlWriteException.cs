using System;
using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A write that could not be carried out, with the diagnostics that explain it
/// and where the write stood.
/// </summary>
public sealed class YamlWriteException : Exception
{
    /// <summary>
    /// <paramref name="text"/> is the document being written, when there is one.
    /// </summary>
    internal YamlWriteException(string message, ImmutableArray<YamlDiagnostic> diagnostics = default, YamlPath? path = null, string? text = null)
        : base(message)
    {
        // A default array becomes empty, so Diagnostics never needs an IsDefault check.
        Diagnostics = diagnostics.IsDefault ? [] : diagnostics;
        Path = path;
        // Text stays internal because it can hold the whole document.
        Text = text;
    }

    /// <summary>Why the write refused.</summary>
    public ImmutableArray<YamlDiagnostic> Diagnostics { get; }

    /// <summary>Where in the document the write stood, if known.</summary>
    public YamlPath? Path { get; }

    /// <summary>The document being written, if any.</summary>
    internal string? Text { get; }
}
