namespace Zensavex.App.Services;

// Written from its callers (AiHarness, AiHarnessOption, the onboarding agent rows).

/// <summary>Where a harness's working/waiting status comes from.</summary>
public enum AgentStatusSource
{
    /// <summary>No status tracking.</summary>
    None,
    /// <summary>The harness's own plugin reports through the Zensavex CLI.</summary>
    Plugin,
    /// <summary>Read from the terminal (its title, bell and output).</summary>
    Terminal,
    /// <summary>Read from the terminal's signals (notifications, progress) for catalog agents.</summary>
    Signals,
}

/// <summary>An agent tool's sign-in, as the capability probe read it.</summary>
public enum AgentSignInState
{
    Unknown,
    SignedIn,
    SignedOut,
}
