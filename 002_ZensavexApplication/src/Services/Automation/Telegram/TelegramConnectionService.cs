using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Connecting and disconnecting Telegram: the actions the setup panel buttons run. Changed fires whenever the
/// settings, the setup inbox or the poller status change.
/// </summary>
public sealed class TelegramConnectionService : ITelegramConnectionService
{
    /// <summary>Shown when the token is not shaped like one at all: checked before any network call.</summary>
    internal const string MalformedToken =
        "This doesn't look like a bot token. Copy the whole token @BotFather gave you: digits, a colon, then letters and digits.";
    /// <summary>Shown when Telegram refuses the token: expired, revoked or with a typo.</summary>
    internal const string RejectedToken =
        "Telegram rejected this token. Check it in @BotFather (/mybots → your bot → API Token) and paste it again.";
    internal const string NoBot = "Connect a bot first.";
    internal const string NoGroup = "Choose a group first: send /start in it and press Use this group.";
    internal const string NoAllowedUsers = "Keep at least one allowed user: Zensavex ignores everyone else in the group.";
    internal const string AnotherBotsToken =
        "The bot token in the keychain belongs to another bot. Connect your bot again with its token.";

    private readonly ITelegramBotApi _api;
    private readonly ITelegramSettings _settings;
    private readonly TelegramSetupInbox _setup;
    private readonly TelegramPollerStatusBoard _status;

    public TelegramConnectionService(
        ITelegramBotApi api,
        ITelegramSettings settings,
        TelegramSetupInbox setup,
        TelegramPollerStatusBoard status)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _setup = setup ?? throw new ArgumentNullException(nameof(setup));
        _status = status ?? throw new ArgumentNullException(nameof(status));
        // The service subscribes to these sources and never unsubscribes, so it lives as long as
        // they do.
        _settings.Changed += Raise;
        _setup.Changed += Raise;
        _status.Changed += Raise;
    }

    public event EventHandler? Changed;

    public async Task<TelegramSetupView> GetViewAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await _settings.ReadAsync(cancellationToken);

        // The user ids worth offering: only people the group already listed who are not allowed yet. Nothing to
        // offer before a group is chosen.
        var unlisted = configuration.ChatId is null
            ? new List<TelegramUserCandidate>()
            : _setup.Users.Where(user => !configuration.IsAllowed(user.UserId)).ToList();

        // Once a group is chosen the question is settled: offering its own name again is noise.
        var groups = configuration.ChatId is null ? _setup.Groups : Array.Empty<TelegramGroupCandidate>();

        return new TelegramSetupView(configuration, _status.Current, groups, unlisted);
    }

    public async Task<TelegramConnectResult> ConnectAsync(string token, CancellationToken cancellationToken = default)
    {
        // A null token becomes empty so it fails the shape check below instead of throwing.
        token = token?.Trim() ?? string.Empty;

        // Nothing that is not shaped like a token may reach Telegram: the token is exactly what must never end up
        // in a URL anything records, and the Bot API writes the one it is given into a path.
        if (!TelegramBotToken.IsWellFormed(token))
        {
            return TelegramConnectResult.Refused(MalformedToken);
        }

        TelegramBot bot;
        try
        {
            // getMe is also the check that the token is real: no typo, not revoked.
            bot = await _api.GetMeAsync(token, cancellationToken);
        }
        catch (TelegramApiException error) when (error.IsTokenRejected)
        {
            return TelegramConnectResult.Refused(RejectedToken);
        }

        // A bot already wired to a webhook is refused before anything is saved: polling and a webhook cannot both
        // receive its updates, and Zensavex stops at naming its host.
        var webhook = await _api.GetWebhookInfoAsync(token, cancellationToken);
        // This check comes before the username check and before anything is saved, so a refused
        // bot leaves the stored settings untouched.
        if (webhook.HasWebhook)
        {
            return TelegramConnectResult.Refused(WebhookRefusal(webhook.Host));
        }

        // A bot without a username cannot be stored, because HasBot keys on the username, so it is
        // refused like a bad token.
        if (string.IsNullOrWhiteSpace(bot.Username))
        {
            return TelegramConnectResult.Refused(RejectedToken);
        }

        // Saving comes before clearing the setup inbox, so the inbox is emptied only once the new
        // bot is stored; groups and users offered for an earlier bot would otherwise stay listed.
        await _settings.SaveBotAsync(token, bot.Username, cancellationToken);
        _setup.Clear();

        return new TelegramConnectResult(true, bot.Username, null);
    }

    /// <summary>Always in English: the refusal is shown before any reply language applies.</summary>
    internal static string WebhookRefusal(string? host) =>
        "This bot already delivers updates to a webhook" +
        (string.IsNullOrWhiteSpace(host) ? string.Empty : $" ({host})") +
        ". Zensavex never changes a bot's webhook. Create a separate bot with @BotFather for Zensavex.";

    /// <summary>Saves a group that asked to be found (with /start) as the bot's chat; the member who asked
    /// becomes its first allowed user. Returns the refusal, or null.</summary>
    public async Task<string?> UseGroupAsync(long chatId, CancellationToken cancellationToken = default)
    {
        var configuration = await _settings.ReadAsync(cancellationToken);
        if (!configuration.HasBot)
        {
            return NoBot;
        }

        if (_setup.FindGroup(chatId) is not { } candidate)
        {
            return NoGroup;
        }

        await _settings.SaveGroupAsync(chatId, candidate.Title ?? string.Empty, [candidate.FromId], cancellationToken);
        _setup.Settle(await _settings.ReadAsync(cancellationToken));

        return null;
    }

    public async Task<string?> SetAllowedUsersAsync(IReadOnlyCollection<long> userIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(userIds);

        var configuration = await _settings.ReadAsync(cancellationToken);
        if (!configuration.HasBot)
        {
            return NoBot;
        }

        // Emptying the list is refused once a group is chosen: Zensavex would then answer nobody there.
        var distinct = userIds.Where(id => id > 0).Distinct().ToList();
        // With no group chosen yet, an empty list is still accepted, because there is nowhere
        // Zensavex could go silent.
        if (distinct.Count == 0 && configuration.ChatId is not null)
        {
            return NoAllowedUsers;
        }

        await _settings.SaveAllowedUsersAsync(distinct, cancellationToken);
        // Settle gets the settings read back after saving, so it sees the same stored list that
        // IsAllowed will use.
        _setup.Settle(await _settings.ReadAsync(cancellationToken));

        return null;
    }

    public async Task<string?> SendTestMessageAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await _settings.ReadAsync(cancellationToken);
        if (!configuration.HasBot)
        {
            return NoBot;
        }

        if (configuration.ChatId is not { } chatId)
        {
            return NoGroup;
        }

        var token = await _settings.ReadTokenAsync(cancellationToken);
        if (token is null)
        {
            // A missing token is reported as a mismatch only when the settings say the keychain
            // holds another bot's token; otherwise the bot is treated as not connected.
            return _settings.TokenBelongsToAnotherBot ? AnotherBotsToken : NoBot;
        }

        var text = TelegramTexts.TestMessage(configuration.Language);
        await _api.SendMessageAsync(token, new TelegramOutgoing(chatId, ThreadId: null, text), cancellationToken);

        return null;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Settings are cleared before the inbox so that candidates cannot be offered again for a
        // bot that is already gone.
        await _settings.ClearAsync(cancellationToken);
        _setup.Clear();
    }

    /// <summary>
    /// Every source is re-raised with this service as the sender, so listeners never see which
    /// source changed.
    /// </summary>
    private void Raise(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);
}
