using System;
using System.Runtime;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// A positioned complaint about a YAML document: 1-based line and column, a 0-based offset,
/// and an extent (docs §10.7).
/// </summary>
public sealed record YamlDiagnostic(
    YamlDiagnosticSeverity Severity,
    string Code,
    string Message,
    int Line,
    int Column,
    int Offset,
    int Length)
{
    internal static YamlDiagnostic Error(YamlLineMap lines, string code, string message, int offset, int length = 1)
    {
        // Out-of-range offsets are pulled into the text, and the length is cut so the extent never
        // runs past its end; an offset of exactly the text length is allowed, for errors at end of
        // input.
        offset = Math.Clamp(offset, 0, lines.Length);
        length = Math.Clamp(length, 0, lines.Length - offset);
        var position = lines.GetPosition(offset);
        return new YamlDiagnostic(
            YamlDiagnosticSeverity.Error,
            code,
            message,
            position.Line,
            position.Column,
            offset,
            length);
    }
}
