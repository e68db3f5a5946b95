/*
 * Immutable record with value equality, holding ahead and behind counts and an upstream-present
 * flag.
 */
namespace Zensavex.Domain.Dto;

public record AheadBehind(int Ahead, int Behind, bool HasUpstream);
