using System.Collections.Generic;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// State-name → category-name lookup with a flag for whether the process
/// template's state metadata was actually consulted.
/// </summary>
internal sealed record StateCategoryLookup(
    IReadOnlyDictionary<string, string> ByState,
    bool Known);
