namespace Zensavex.App.Services;

/// <summary>
/// What the sign-out prompt must know to describe the consequence of signing out.
/// </summary>
public sealed record ZensavexSignOutPrompt(
    string ServerLabel,
    bool HasWebhooksHere,
    bool HasActiveWebhookRuns,
    bool IsMac);
