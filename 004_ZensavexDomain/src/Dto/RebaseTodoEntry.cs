using System;
using Zensavex.Domain.Enums;
namespace Zensavex.Domain.Dto;

/// <summary>
/// One row of a <c>git rebase</c> todo file.
/// </summary>
public record RebaseTodoEntry(
    string Sha,
    RebaseAction Action,
    string Subject,
    string? NewMessage = null);
