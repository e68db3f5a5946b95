using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// The Telegram automation settings, kept in the <see cref="ISettingsService"/> row store.
/// The bot token goes to the <see cref="ICredentialStore"/> instead.
/// </summary>
public sealed class TelegramSettings : ITelegramSettings
{
    /// <summary>
    /// A singleton-style holder: each settings access opens its own scope, so the scoped settings
    /// service is never kept past one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly ICredentialStore _credentials;
    /// <summary>
    /// One gate serializes the token cache and every write, so a save, clear or group write never
    /// interleaves with another or with the first token read.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _token;
    /// <summary>
    /// False means the cache is unset; RestoreTokenAsync resets it so the next ReadTokenAsync goes
    /// back to the credential store.
    /// </summary>
    private bool _tokenRead;
    /// <summary>
    /// Meaningful only while _tokenRead is true; TokenBelongsToAnotherBot checks both.
    /// </summary>
    private bool _foreign;

    public TelegramSettings(IServiceScopeFactory scopes, ICredentialStore credentials)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Whether the stored token names a bot other than the saved bot id. Only known once
    /// the token has been read.
    /// </summary>
    public bool TokenBelongsToAnotherBot => _tokenRead && _foreign;

    public async Task<bool> IsAutomationOnAsync(
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        return await settings.GetBoolAsync(
            "experimental.automation", defaultValue: false, cancellationToken);
    }

    /// <summary>
    /// The configuration, missing pieces and all.
    /// </summary>
    public async Task<TelegramConfiguration> ReadAsync(
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();

        // Blank turns whitespace into null and trims, so an empty column written by ClearAsync
        // reads as unset.
        var username = Blank(await settings.GetAsync(
            "automation.telegram.botUsername", cancellationToken));

        var chat = Blank(await settings.GetAsync(
            "automation.telegram.chatId", cancellationToken));
        var title = Blank(await settings.GetAsync(
            "automation.telegram.chatTitle", cancellationToken));

        var allowed = await settings.GetAsync(
            "automation.telegram.allowedUserIds", cancellationToken);
        var language = await settings.GetAsync(
            "automation.telegram.language", cancellationToken);
        var botId = ParseBotId(await settings.GetAsync(
            "automation.telegram.botId", cancellationToken));

        // A stored id that will not parse is not a chat.
        var chatId = long.TryParse(
                chat,
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var parsed) && parsed is not 0
            ? parsed
            : (long?)null;

        return new TelegramConfiguration(
            username,
            chatId,
            chatId is null ? null : title,
            TelegramConfiguration.ParseUserIds(allowed),
            TelegramLanguages.Normalize(language),
            // The bot id only counts beside a username.
            username is null ? null : botId);
    }

    /// <summary>
    /// The token, or <c>null</c> when it is unset or belongs to a bot other than the saved
    /// bot id. A token with no saved id beside it is trusted: there is nothing to compare
    /// it against.
    /// </summary>
    public async Task<string?> ReadTokenAsync(CancellationToken cancellationToken = default)
    {
        // Read once from the credential store, then served from the cache.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The bot id is read together with the token, so a later change to the stored bot id
            // alone does not recompute _foreign until the cache is dropped.
            if (!_tokenRead)
            {
                var raw = await _credentials.GetAsync(
                    "zensavex/telegram/bot-token", cancellationToken);
                using var scope = _scopes.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                var id = ParseBotId(await settings.GetAsync(
                    "automation.telegram.botId", cancellationToken));
                _token = raw;
                _foreign = IsForeign(raw, id);
                _tokenRead = true;
            }

            // A whitespace token is cached as read but served as null, the same as no token.
            return _foreign || string.IsNullOrWhiteSpace(_token) ? null : _token;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Saves the token together with the bot's username and numeric id. When the bot
    /// changes, the saved chat, its title and the allowed users are cleared in the same write.
    /// </summary>
    public async Task SaveBotAsync(
        string token, string botUsername, CancellationToken cancellationToken = default)
    {
        // Validation happens before the gate, so a malformed token or blank username fails without
        // touching either store.
        if (!TelegramBotToken.TryGetBotId(token, out var botId))
            throw new ArgumentException("Not a Telegram bot token.", nameof(token));
        ArgumentException.ThrowIfNullOrWhiteSpace(botUsername);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var scope = _scopes.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();

            // Read before the save, so that saving the same bot back keeps its chat and
            // approvals.
            var previous = Blank(await settings.GetAsync(
                "automation.telegram.botUsername", cancellationToken));
            // Compared only when both ids exist: a missing previous id never by itself clears the
            // chat.
            var previousId = ParseBotId(await settings.GetAsync(
                "automation.telegram.botId", cancellationToken));

            // The previous token, so the failure path below can undo this call: the two
            // writes are not one transaction.
            var previousToken = _tokenRead
                ? _token
                : await _credentials.GetAsync("zensavex/telegram/bot-token", cancellationToken);

            // The token is written first; if the settings write then fails, RestoreTokenAsync
            // rolls it back so the token and bot id do not disagree.
            await _credentials.SetAsync(
                "zensavex/telegram/bot-token", token, cancellationToken);

            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["automation.telegram.botUsername"] = botUsername.Trim().TrimStart('@'),
                ["automation.telegram.botId"] = botId.ToString(CultureInfo.InvariantCulture),
            };
            // The username match ignores case and a leading '@'; for example, "@MyBot" after
            // "mybot" keeps the chat, while a different numeric id clears it even when the names
            // match.
            if (!string.Equals(previous, values["automation.telegram.botUsername"],
                    StringComparison.OrdinalIgnoreCase)
                || (previousId is { } oldId && oldId != botId))
            {
                values["automation.telegram.chatId"] = string.Empty;
                values["automation.telegram.chatTitle"] = string.Empty;
                values["automation.telegram.allowedUserIds"] = string.Empty;
            }
            try
            {
                await settings.SetManyAsync(values, cancellationToken);
            }
            catch
            {
                // Uses CancellationToken.None inside, so a cancelled save still undoes its token
                // write.
                await RestoreTokenAsync(previousToken);
                throw;
            }

            // Only once both writes have succeeded.
            _token = token;
            // The new token was parsed to produce the saved bot id, so it cannot be foreign.
            _foreign = false;
            _tokenRead = true;
        }
        finally
        {
            _gate.Release();
        }

        // Raised outside the gate, so a handler that calls back into ReadTokenAsync or a save does
        // not deadlock on the non-reentrant semaphore.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The chat, written as a whole: its numeric id, its title (display only) and the users
    /// allowed in it. All three travel together because each one changes what the other
    /// two mean.
    /// </summary>
    public async Task SaveGroupAsync(
        long chatId,
        string? chatTitle,
        IReadOnlyCollection<long> allowedUserIds,
        CancellationToken cancellationToken = default)
    {
        if (chatId is 0)
            throw new ArgumentOutOfRangeException(
                nameof(chatId), "Not a chat id.");
        ArgumentNullException.ThrowIfNull(allowedUserIds);

        await WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["automation.telegram.chatId"] = chatId.ToString(CultureInfo.InvariantCulture),
            ["automation.telegram.chatTitle"] = chatTitle?.Trim() ?? string.Empty,
            ["automation.telegram.allowedUserIds"] =
                TelegramConfiguration.FormatUserIds(allowedUserIds),
        }, cancellationToken);
    }

    /// <summary>The allowed users, on their own — for a new approval on a saved chat.</summary>
    public Task SaveAllowedUsersAsync(
        IReadOnlyCollection<long> allowedUserIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(allowedUserIds);

        return WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["automation.telegram.allowedUserIds"] =
                TelegramConfiguration.FormatUserIds(allowedUserIds),
        }, cancellationToken);
    }

    /// <summary>
    /// Everything, to nothing: the token is deleted and the five columns are written empty.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // If the delete throws, the cache and columns are left as they were; if the column
            // write throws after it, the cache already reports no token.
            await _credentials.DeleteAsync("zensavex/telegram/bot-token", cancellationToken);
            // The cache with it, so the gone token is not served afterwards.
            _token = null;
            _foreign = false;
            // Marked read with a null token, so later reads return null without going back to the
            // store.
            _tokenRead = true;

            using var scope = _scopes.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetManyAsync(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["automation.telegram.botUsername"] = string.Empty,
                ["automation.telegram.botId"] = string.Empty,
                ["automation.telegram.chatId"] = string.Empty,
                ["automation.telegram.chatTitle"] = string.Empty,
                ["automation.telegram.allowedUserIds"] = string.Empty,
            }, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task WriteAsync(
        IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var scope = _scopes.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetManyAsync(values, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Puts the token back the way it was, for the <see cref="SaveBotAsync"/> that failed.
    /// Restoring to the empty case deletes the token rather than writing an empty one. A
    /// failure to undo is swallowed so the original error stays the one thrown, but the
    /// cache is dropped so the token is read again.
    /// </summary>
    private async Task RestoreTokenAsync(string? previousToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(previousToken))
                await _credentials.DeleteAsync("zensavex/telegram/bot-token",
                    CancellationToken.None);
            else
                await _credentials.SetAsync("zensavex/telegram/bot-token",
                    previousToken, CancellationToken.None);
        }
        catch (Exception)
        {
            // The cache still holds the token from before the failed save, which now may not match
            // the store; dropping it forces a fresh read.
            _tokenRead = false;
        }
    }

    private static bool IsForeign(string? token, long? botId) =>
        botId is { } id
        && !string.IsNullOrWhiteSpace(token)
        && (!TelegramBotToken.TryGetBotId(token, out var tokenId) || tokenId != id);

    private static long? ParseBotId(string? value) =>
        long.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
        && id > 0
            ? id
            : null;

    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
