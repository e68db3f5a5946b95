using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>The account panel's side of <see cref="ZensavexServerAccountService"/>.</summary>
public interface IZensavexServerAccountService
{
    /// <summary>Raised when the view may have changed.</summary>
    event EventHandler? Changed;

    Task<ZensavexServerAccountView> GetViewAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts a sign-in in the browser. Null when it started, else the sentence why not.</summary>
    Task<string?> BeginSignInAsync(ZensavexSignInTarget target, CancellationToken cancellationToken = default);

    void CancelSignIn();

    Task<ZensavexAccountCheck> RefreshAccountAsync(CancellationToken cancellationToken = default);

    /// <summary>Registers this device's key. Null when it is set up, else the sentence why not.</summary>
    Task<string?> SetUpDeviceKeyAsync(CancellationToken cancellationToken = default);

    /// <summary>Signs out of the server; with a session id, only if that sign-in is still the one on file.</summary>
    Task<ZensavexSignOutResult> SignOutAsync(string? expectedSessionId = null, CancellationToken cancellationToken = default);
}

/// <summary>The signed-in connection the webhook triggers use.</summary>
public interface IZensavexServerConnection
{
    /// <summary>Raised when the account's standing changes.</summary>
    event EventHandler Changed;

    /// <summary>Who Zensavex is signed in as — or what keeps it from saying.</summary>
    ZensavexAccountStanding Standing { get; }

    /// <summary>Whether the signed-in server takes trigger bindings from this device.</summary>
    bool SignedInForBindings { get; }

    Task<ZensavexServerApiResponse> SendAsync(
        string method,
        string apiPath,
        string? jsonBody = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);
}
