using System.Diagnostics.CodeAnalysis;

namespace Zensavex.App.Services.AgentConfig;

/// <summary>
/// A TOML value in the narrow shape beads.toml uses. Immutable. The tree is read-only input for the
/// resolver — callers read through <see cref="TomlTable"/>'s typed accessor methods, which return <c>null</c>
/// (or empty) rather than throwing, because a missing or wrongly-typed value is the normal
/// "fall through to the next layer" case, not an error.
///
/// The accessors on <see cref="TomlTable"/> are the intended read path: <c>table.GetTable(key)</c> rather than
/// casting a <see cref="TomlNode"/>.
/// </summary>
internal abstract record TomlNode;

internal sealed record TomlString(string Value) : TomlNode
{
    /// <summary>
    /// Prints only the length so logging a node never writes the string's contents.
    /// </summary>
    public override string ToString() => $"TomlString {{ Length = {Value.Length} }}";
}

/// <summary>
/// Whole numbers land here as 64-bit values, not as TomlFloat.
/// </summary>
internal sealed record TomlInteger(long Value) : TomlNode;

internal sealed record TomlFloat(double Value) : TomlNode;

internal sealed record TomlBool(bool Value) : TomlNode;

internal sealed record TomlArray(IReadOnlyList<TomlNode> Items) : TomlNode
{
    /// <summary>
    /// Prints only the count, keeping log output short for large arrays and never listing their
    /// contents.
    /// </summary>
    public override string ToString() => $"TomlArray {{ Count = {Items.Count} }}";
}

/// <summary>
/// A value of a type that is not read through a typed accessor — a datetime, a TOML time-of-day, etc.
/// Captured rather than raised: a caller that does not care to inspect this loses nothing. Carries only
/// the kind of value that was found.
/// </summary>
internal sealed record TomlOpaque(string Kind) : TomlNode;
