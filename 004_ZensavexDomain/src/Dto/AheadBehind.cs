/*
 * Immutable value record pairing Ahead and Behind counts with a HasUpstream flag.
 */
namespace Zensavex.Domain.Dto;

public record AheadBehind(int Ahead, int Behind, bool HasUpstream);
