/*
 * Merge settings; omitted arguments give the default mode and no message.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

public record MergeOptions(
    MergeMode Mode = MergeMode.Default,
    string? Message = null);
