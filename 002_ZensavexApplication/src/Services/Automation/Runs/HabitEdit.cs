/*
 * Immutable record pairing a node id with a YamlPath field and string value.
 */
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

public sealed record HabitEdit(
    string    NodeId,
    YamlPath  Field,
    string    Value);
