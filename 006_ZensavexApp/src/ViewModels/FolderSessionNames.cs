using System;
using System.Collections.Generic;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Suggests the next free friendly name for a new folder session, walking
/// <c>Session 1</c>, <c>Session 2</c>, ... until one is not already taken.
/// </summary>
public static class FolderSessionNames
{
    /// <summary>
    /// The first <c>Session N</c> (N from 1) not present in <paramref name="existingNames"/>,
    /// compared case-insensitively.
    /// </summary>
    public static string Next(IEnumerable<string> existingNames)
    {
        // Names differing only in case count as taken, so "session 2" blocks "Session 2".
        var taken = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        var n = 1;
        // Ends after at most one more step than the number of names, since each name blocks at
        // most one N.
        while (taken.Contains($"Session {n}"))
        {
            n++;
        }

        return $"Session {n}";
    }
}
