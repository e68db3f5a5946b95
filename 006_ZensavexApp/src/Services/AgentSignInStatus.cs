using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Display state of one agent tool's sign-in, for the Agent Tools settings.
/// This is the owner-facing reading of the capability probe.
/// </summary>
/// <param name="State">Signed in, signed out, or unknown.</param>
/// <param name="Method">How the tool signs in (a recorded fact, e.g. gemini's
/// cached-credentials marker), when known.</param>
/// <param name="Providers">The number of providers signed in — only
/// opencode's auth list can say; 0 otherwise.</param>
/// <param name="SignInCommand">The tool's own sign-in command, when Zensavex can
/// start it in the SSH terminal.</param>
public sealed record AgentSignInStatus(
    AgentSignInState State,
    string? Method = null,
    int Providers = 0,
    ExternalTerminalCommand? SignInCommand = null
)
{
    /// <summary>
    /// Shared instance for a tool not yet probed: Text and Part read null, so the row shows nothing
    /// until a real state arrives. A record with positional defaults, so Method is null, Providers
    /// is 0 and no sign-in command is offered.
    /// </summary>
    public static AgentSignInStatus Unknown { get; } = new(AgentSignInState.Unknown);

    /// <summary>
    /// A state of "no" is not a problem (opencode can run against local models
    /// with no provider sign-in), so the row reads "none" rather than
    /// "not signed in".
    /// </summary>
    public bool IsOptional { get; init; }

    /// <summary>True once the probe has established the tool is signed in.</summary>
    public bool IsSignedIn => State == AgentSignInState.SignedIn;

    /// <summary>True once the probe has established the tool is not signed in.</summary>
    public bool IsSignedOut => State == AgentSignInState.SignedOut;

    /// <summary>
    /// The display text — "Signed in with Gemini", "Signed in to 2 providers",
    /// "Not signed in" — or null when the state is not yet established.
    /// </summary>
    public string? Text => State switch
    {
        AgentSignInState.SignedIn when Providers > 0 =>
            Providers == 1
                ? "Signed in to 1 provider"
                : $"Signed in to {Providers} providers",
        AgentSignInState.SignedIn => Method is null ? "Signed in" : $"Signed in with {Method}",
        AgentSignInState.SignedOut => IsOptional ? "No provider signed in" : "Not signed in",
        _ => null,
    };

    /// <summary>
    /// The same text in the row's inline form — "signed in with …" — or null
    /// when the state is not yet established.
    /// </summary>
    public string? Part => Text is { Length: > 0 } text
        ? char.ToLowerInvariant(text[0]) + text[1..]
        : null;
}
