using System;
namespace Zensavex.Domain.Dto;

/// <summary>
/// Flags that shape the eventual <c>git rebase</c> invocation. Every flag
/// is optional and defaults to off.
/// </summary>
public record RebaseOptions(
    bool Autosquash = false,
    bool Autostash = false);
