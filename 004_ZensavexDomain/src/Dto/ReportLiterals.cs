using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensavex.Domain.Dto;

/// <summary>
/// Empty is one shared instance, so code that adds literals or settings should build a new record
/// rather than changing the collections it exposes.
/// </summary>
public sealed record ReportLiterals
{
    /// <summary>Represents an empty set of report literals.</summary>
    public static ReportLiterals Empty { get; } = new ReportLiterals(
        Array.Empty<ReportLiteral>(),
        new Dictionary<string, string>());

    /// <summary>List of addressable literal locations found in the TeX source.</summary>
    public IReadOnlyList<ReportLiteral> Values
    { get; init; }

    /// <summary>Key -> value map derived from the TeX source (e.g. "page-title" -> "Foo").</summary>
    public IReadOnlyDictionary<string, string> Settings
    { get; init; }

    /// <summary>
    /// The lists are stored as passed, not copied, so a caller that keeps and mutates the originals
    /// changes this record too.
    /// </summary>
    public ReportLiterals(
        IReadOnlyList<ReportLiteral> Values,
        IReadOnlyDictionary<string, string> Settings)
    {
        this.Values = Values;
        this.Settings = Settings;
    }

    /// <summary>
    /// Deconstruct yields the same references the properties hold, in constructor order.
    /// </summary>
    public void Deconstruct(
        out IReadOnlyList<ReportLiteral> Values,
        out IReadOnlyDictionary<string, string> Settings)
    {
        Values = this.Values;
        Settings = this.Settings;
    }
}
