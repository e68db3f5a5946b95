namespace Zensavex.Domain.Dto;

/// <summary>Current webhook registration on Telegram's side; projection of <c>GetWebhookInfoResponse.Result</c>.</summary>
/// <param name="Url">Webhook URL Telegram is configured to deliver to; empty when no webhook is set.</param>
/// <param name="PendingUpdateCount">Updates Telegram has queued but not yet acknowledged.</param>
/// <param name="LastErrorMessage">Most recent delivery error Telegram surfaced; null when the last attempt succeeded.</param>
public sealed record TelegramWebhookInfo(
    string? Url,
    int PendingUpdateCount,
    string? LastErrorMessage)
{
    /// <summary>True when Telegram currently has a webhook URL registered.</summary>
    public bool HasWebhook => !string.IsNullOrWhiteSpace(Url);

    /// <summary>Host of <see cref="Url"/>, or null when no webhook is set or the URL does not parse.</summary>
    public string? Host => Uri.TryCreate(Url, UriKind.Absolute, out Uri? uri) ? uri.Host : null;
}
