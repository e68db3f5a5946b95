using Zensavex.Application.Dto;

namespace Zensavex.App.ViewModels;

/// <summary>What the Add-a-repository dialog produced: the absolute local path to add, plus,
/// for a cloud repo, the request that clones it.</summary>
public sealed record AddRepositoryDialogResult(
    string? LocalPath = null,
    CloneRepositoryRequest? CloneRequest = null,
    System.Guid? ExistingRepositoryId = null)
{
    /// <summary>True when the chosen cloud repo still needs cloning.</summary>
    public bool IsClone => CloneRequest is not null;
}
