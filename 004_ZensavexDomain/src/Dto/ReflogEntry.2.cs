/*
 * Immutable reflog row; Author, Decorations and SelectorRef default to empty strings, and Parents
 * defaults to null.
 */
using System;
using System.Collections.Generic;

namespace Zensavex.Domain.Dto;

using Zensavex.Domain.ValueObjects;

/// <summary>Lightweight reflog row for UI.</summary>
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
    /// <summary>
    /// Returns an empty array when Parents is null, so callers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<string> ParentsOrEmpty => Parents ?? Array.Empty<string>();
}
