namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>Whether the account file can be read, and what keeps Zensavex from reading it.</summary>
public enum ZensavexAccountAvailability
{
    /// <summary>Read (or absent, which is a signed-out account).</summary>
    Available,
    /// <summary>The file can't be opened just now; a later read may succeed.</summary>
    Unreadable,
    /// <summary>The file is damaged; signing in again replaces it.</summary>
    Corrupt,
    /// <summary>A newer Zensavex wrote the file; this one leaves it alone.</summary>
    Newer,
}

/// <summary>How a filed sign-in stands.</summary>
public enum ZensavexServerAccountState
{
    /// <summary>Signed in: the refresh token in the secret store is live.</summary>
    SignedIn,
    /// <summary>The server ended the session; kept on file to say so, until the next sign-in.</summary>
    SignedOutByServer,
}

/// <summary>Why a sign-in is parked (<see cref="ZensavexServerAccountState.SignedOutByServer"/>).</summary>
public enum ZensavexAccountParkReason
{
    /// <summary>The session was ended elsewhere (signed out from another device or the web).</summary>
    SignedOutElsewhere,
    /// <summary>The server stopped accepting this device's tokens.</summary>
    ServerDistrusted,
    /// <summary>The session ended for a reason the server didn't state.</summary>
    SessionEnded,
    /// <summary>The refresh token could not be read from this device's secret store.</summary>
    TokenUnavailable,
}

/// <summary>Why a token session ended by itself.</summary>
public enum ZensavexServerSessionEnd
{
    /// <summary>The server refused the refresh token (<c>invalid_grant</c>): the session was ended elsewhere.</summary>
    RefreshRejected,
    /// <summary>A freshly issued access token was refused: the server no longer gives this session tokens it accepts.</summary>
    TokenUnavailable,
}

/// <summary>What the account panel shows for the account.</summary>
public enum ZensavexServerAccountPhase
{
    SignedOut,
    SigningIn,
    SignedIn,
}

/// <summary>What the account asks of the human, if anything.</summary>
public enum ZensavexAccountAttention
{
    None,
    /// <summary>The server ended the sign-in: sign in again.</summary>
    SignInAgain,
    /// <summary>The server needs a newer Zensavex.</summary>
    UpdateZensavex,
    /// <summary>The account file can't be used (<see cref="ZensavexAccountAvailability"/>).</summary>
    Unavailable,
}

/// <summary>Why a server could not be bound for a sign-in.</summary>
public enum ZensavexServerBindingFailure
{
    /// <summary>Nothing answered at the address.</summary>
    Unreachable,
    /// <summary>Something answered, but not a Zensavex server.</summary>
    NotZensavexServer,
    /// <summary>The server's documents name another origin than the one asked.</summary>
    OriginMismatch,
    /// <summary>The server needs a newer Zensavex.</summary>
    AppTooOld,
    /// <summary>The server is older than this Zensavex can talk to.</summary>
    ServerTooOld,
    /// <summary>The server offers nothing this desktop can sign in with.</summary>
    Unsupported,
}

/// <summary>The outcome of one account check (<see cref="IZensavexServerAccountService.RefreshAccountAsync"/>).</summary>
public enum ZensavexAccountCheck
{
    /// <summary>The server answered and the account on file is current.</summary>
    Checked,
    /// <summary>Nothing to check (signed out, or the file can't be used).</summary>
    Skipped,
    /// <summary>The server couldn't be asked.</summary>
    Failed,
    /// <summary>The server needs a newer Zensavex.</summary>
    UpdateRequired,
    /// <summary>The server ended the session.</summary>
    SignedOutElsewhere,
}

/// <summary>Where a sign-in goes.</summary>
public abstract record ZensavexSignInTarget
{
    private ZensavexSignInTarget()
    {
    }

    /// <summary>The hosted server.</summary>
    public static ZensavexSignInTarget ZensavexCloud { get; } = new CloudTarget();

    /// <summary>The server of the account on file (a parked sign-in).</summary>
    public static ZensavexSignInTarget StoredServer { get; } = new StoredServerTarget();

    /// <summary>A server address the human typed.</summary>
    public static ZensavexSignInTarget Address(string value) => new AddressTarget(value);

    public sealed record CloudTarget : ZensavexSignInTarget;

    public sealed record StoredServerTarget : ZensavexSignInTarget;

    public sealed record AddressTarget(string Value) : ZensavexSignInTarget;
}

/// <summary>What the build allows: a custom server (experimental builds only) and the account file's name.</summary>
/// <param name="AllowCustomServer">Whether a server address other than the hosted one may be entered.</param>
/// <param name="RecordFileName">The account file's name under the data folder.</param>
public sealed record ZensavexAccountOptions(bool AllowCustomServer, string RecordFileName)
{
    /// <summary>A release build: the hosted server only.</summary>
    public static ZensavexAccountOptions Release { get; } = new(AllowCustomServer: false, "account.json");
}

/// <summary>How this app identifies itself to a Zensavex server.</summary>
/// <param name="AppVersion">The normalised app version the server's minimum-version check reads.</param>
/// <param name="AllowLoopbackHttp">Whether a plain-http loopback address is a valid server (debug builds).</param>
public sealed record ZensavexServerOptions(string AppVersion, bool AllowLoopbackHttp);
