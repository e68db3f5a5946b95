using System.Collections.Generic;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The targets Escape cancels before it closes the Settings pane.
/// </summary>
/// <remarks>
/// <para>
/// Several surfaces own Escape while they are open. Each registers under the pane that was on
/// screen when it registered. Escape offers itself to the handlers the pane on screen owns, from
/// the most recent registration, and falls through to the next only when one declines. A handler
/// that still owns Escape by the time it gets offered it returns true; one that does not returns
/// false.
/// </para>
/// <para>
/// Registrations are IDisposable and the lifetime belongs to the caller.
/// </para>
/// </remarks>
public sealed class SettingsEscapeHandlers
{
    private readonly List<Registration> _handlers = new();

    /// <summary>The pane on screen right now, so a handler for another pane cannot fire.</summary>
    public System.Func<SettingsPane?>? ShownPane { get; set; }

    /// <summary>How many handlers are registered.</summary>
    public int Count => _handlers.Count;

    /// <summary>
    /// Registers a handler under the pane on screen. Disposing the result removes it.
    /// </summary>
    public System.IDisposable Register(System.Func<bool> tryCancel)
    {
        System.ArgumentNullException.ThrowIfNull(tryCancel);

        // The owning pane is read once, at registration; a later change of pane does not move the
        // handler.
        var registration = new Registration(this, tryCancel, ShownPane?.Invoke());
        _handlers.Add(registration);
        return registration;
    }

    /// <summary>
    /// Offers Escape to the handlers, the newest first, until one owns it. True when something did.
    /// </summary>
    public bool TryHandle()
    {
        var page = ShownPane?.Invoke();
        // The loop walks a copy, so a handler that disposes its own or another registration while
        // being offered Escape does not disturb the walk.
        var snapshot = _handlers.ToArray();
        for (var index = snapshot.Length - 1; index >= 0; index--)
        {
            var owner = snapshot[index].Owner;
            // A registration made while no pane was on screen has a null owner and is offered
            // Escape whatever pane shows.
            if (owner is not null && owner != page)
            {
                continue;
            }

            if (snapshot[index].TryCancel())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// List.Remove drops only the first matching entry and does nothing when it is already gone.
    /// </summary>
    private void Remove(Registration registration) => _handlers.Remove(registration);

    private sealed class Registration : System.IDisposable
    {
        private readonly SettingsEscapeHandlers owner;
        private readonly System.Func<bool> tryCancel;
        private readonly SettingsPane? page;
        private bool _disposed;

        public Registration(SettingsEscapeHandlers owner, System.Func<bool> tryCancel, SettingsPane? page)
        {
            this.owner = owner;
            this.tryCancel = tryCancel;
            this.page = page;
        }

        public SettingsPane? Owner => page;

        public bool TryCancel() => tryCancel();

        public void Dispose()
        {
            // Disposing twice is harmless: the second call returns before removing anything, so a
            // duplicate entry cannot be taken out by accident.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            owner.Remove(this);
        }
    }
}
