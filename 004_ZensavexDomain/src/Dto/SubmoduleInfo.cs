using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>A submodule's pinned sha and checkout state.</summary>
public record SubmoduleInfo(string Path, Sha Sha, string Describe, SubmoduleState State);
