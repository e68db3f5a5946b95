namespace Zensavex.App.ViewModels;

using Zensavex.Application.Dto;

/// <summary>
/// Result returned from <see cref="AddRepositoryDialogViewModel"/> when the dialog closes.
/// <see cref="CloneRequest"/> is non-null when the user chose the Clone tab.
/// </summary>
public sealed record AddRepositoryDialogResult(string? LocalPath, CloneRepositoryRequest? CloneRequest)
{
    /// <summary>
    /// True exactly when CloneRequest is set; a Local result carries LocalPath and a null
    /// CloneRequest.
    /// </summary>
    public bool IsClone => CloneRequest is not null;
}
