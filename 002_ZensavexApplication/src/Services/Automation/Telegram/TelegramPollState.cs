/*
 * Immutable record of polling progress: the next offset to request, a bounded ledger of handled
 * update ids and the time of the last update. After yields a new copy for each processed update,
 * and OffsetToAsk drops the offset to zero once it is stale.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Telegram;

/// <summary>
/// Снимок ледгера опроса: следующий номер обновления и полка обработанных.
/// </summary>
public sealed record TelegramPollState(
    long BotId,
    long Offset,
    ImmutableArray<long> Handled,
    DateTimeOffset? LastUpdateAt = null)
{
    /// <summary>
    /// Сколько сохранённый номер считается годным; позже опрос
    /// спрашивает обновления с нуля.
    /// </summary>
    public static readonly TimeSpan OffsetLifetime = TimeSpan.FromHours(24);

    public const int LedgerSize = 500;

    public static TelegramPollState Start(long botId)
        => new(botId, 0, []);

    /// <summary>
    /// A default array would throw on Contains or Add, so it becomes empty instead.
    /// </summary>
    readonly ImmutableArray<long> _handled = Handled.IsDefault ? [] : Handled;

    public ImmutableArray<long> Handled
    {
        get => _handled;
        init => _handled = value.IsDefault ? [] : value;
    }

    public bool IsDone(long updateId) => Handled.Contains(updateId);

    public long OffsetToAsk(DateTimeOffset now)
        => LastUpdateAt is { } last && now - last < OffsetLifetime
            ? Offset
            : 0;

    public TelegramPollState After(long updateId, DateTimeOffset? at = null)
    {
        // Duplicates are not re-added, and new ids go to the end, so trimming drops the oldest:
        // 501 ids lose the first one.
        var handled = Handled.Contains(updateId) ? Handled : Handled.Add(updateId);
        if (handled.Length > LedgerSize)
        {
            handled = handled.RemoveRange(0, handled.Length - LedgerSize);
        }

        return this with { Offset = updateId + 1, Handled = handled, LastUpdateAt = at ?? LastUpdateAt };
    }
}
