namespace Zensavex.App.ViewModels;

/// <summary>One extra way out of a confirm dialog: its id (read back as ConfirmDialogViewModel.ChosenId), label and what it does.</summary>
public sealed record ConfirmChoice(string Id, string Label, string Description);
