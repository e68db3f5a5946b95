using System;

namespace Zensavex.Domain.Dto;

using Zensavex.Domain.Enums;

/// <summary>Simple DTO to represent a single rebase todo line in the UI.</summary>
public record RebaseTodoEntry(
    string Sha,
    RebaseAction Action,
    string Subject,
    string? NewMessage = null);
