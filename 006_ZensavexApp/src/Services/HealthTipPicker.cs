using System;
using System.Collections.Generic;

namespace Zensavex.App.Services;

/// <summary>
/// Picks the next break suggestion, never the one just handed out.
/// </summary>
public sealed class HealthTipPicker
{
    private readonly IReadOnlyList<string> _tips;
    private readonly Random _random;

    public HealthTipPicker()
        : this(HealthTips.All, Random.Shared)
    {
    }

    internal HealthTipPicker(IReadOnlyList<string> tips, Random random)
    {
        _tips = tips;
        _random = random;
    }

    private int _lastIndex = -1;

    /// <summary>The next tip to show, or an empty string when the bank is empty.</summary>
    public string Next()
    {
        if (_tips.Count == 0)
        {
            return string.Empty;
        }
        // With one tip the no-repeat loop could never end, so it is returned directly.
        if (_tips.Count == 1)
        {
            return _tips[0];
        }
        int index;
        // Redraw until the index differs from the last one; each draw succeeds with probability
        // (n-1)/n.
        do
        {
            index = _random.Next(_tips.Count);
        }
        while (index == _lastIndex);
        _lastIndex = index;
        return _tips[index];
    }
}
