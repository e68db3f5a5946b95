namespace Zensavex.Application.Services;

/// <summary>Default impl of <see cref="IAppActivationNotifier"/>. Single event, no payload.</summary>
public sealed class AppActivationNotifier : IAppActivationNotifier
{
    /// <inheritdoc/>
    public event EventHandler? ActivationRequested;

    /// <inheritdoc/>
    public void Notify() => ActivationRequested?.Invoke(this, EventArgs.Empty);
}
