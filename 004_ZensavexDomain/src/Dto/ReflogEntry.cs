using System;
using System.Collections.Generic;
using Zensavex.Domain.ValueObjects;
namespace Zensavex.Domain.Dto;

/// <summary>
/// One row of <c>git reflog show</c>. <see cref="Parents"/> may be
/// <see langword="null"/> when parents were not read.
/// Use <see cref="ParentsOrEmpty"/> for a never-null read.
/// </summary>
public record ReflogEntry(
    Sha Sha,
    string ShortSha,
    string Subject,
    DateTimeOffset At,
    string Author = "",
    IReadOnlyList<string>? Parents = null,
    string Decorations = "",
    string SelectorRef = "")
{
    /// <summary>Empty-or-populated parents, never <see langword="null"/>.</summary>
    public IReadOnlyList<string> ParentsOrEmpty => Parents ?? Array.Empty<string>();
}
