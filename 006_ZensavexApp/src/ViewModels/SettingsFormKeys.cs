namespace Zensavex.App.ViewModels;

/// <summary>
/// The ephemeral <see cref="SettingsDraftGroup"/> for a settings dialog's form panel (the Plugins grid, the MCP
/// server form, the Servers form, and so on). Those panels share the dialog's save semantics (commit all groups
/// or none) but own their own state, so they supply save/revert callbacks and a dirty check instead of
/// subclassing <see cref="ApplicationSettingsDialogViewModel"/>.
/// </summary>
public sealed class SettingsFormKeys : SettingsDraftGroup
{
    /// <summary>
    /// Dirtiness is whatever the panel reports; ValidationMessage is always null, so this group
    /// never blocks a save with a message.
    /// </summary>
    private readonly Func<bool> _isOpen;
    /// <summary>
    /// Saving returns the panel's task as is, so its outcome is this group's outcome.
    /// </summary>
    private readonly Func<Task> _submit;
    private readonly Action _cancel;

    /// <summary>Creates the form's group; the callbacks are the panel's own (dirty-check / save / revert).</summary>
    public SettingsFormKeys(Func<bool> isOpen, Func<Task> submit, Action cancel) =>
        (_isOpen, _submit, _cancel) = (isOpen, submit, cancel);

    /// <inheritdoc/>
    public override bool IsDirty => _isOpen();

    /// <inheritdoc/>
    public override string? ValidationMessage => null;

    /// <inheritdoc/>
    protected override Task SaveAsync() => _submit();

    /// <inheritdoc/>
    protected override void Revert() => _cancel();
}
