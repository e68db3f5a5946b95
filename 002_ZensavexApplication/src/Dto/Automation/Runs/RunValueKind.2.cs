/*
 * Kinds of run value: null, bool, number, text, list or map.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

public enum RunValueKind
{
    Null = 0,
    Bool = 1,
    Number = 2,
    Text = 3,
    List = 4,
    Map = 5
}
